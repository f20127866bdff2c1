/*
 * Draws a semicircular gauge whose needle shows a score derived from a millisecond value: 0 ms
 * gives 1 and MaxMs or more gives 0. SetValue only stores the input. Each frame, _Process eases
 * the displayed score toward that target and requests a redraw. _Draw then sizes the gauge from
 * the control's size and paints the arc, the ticks and finally the needle on top.
 */
using Godot;
using System;

public partial class GaugeDraw : Control
{
	public double MaxMs { get; set; } = 300;

	private double _valueMs;
	private double _displayScore;
	private readonly Color _red = new("#D62839");
	private readonly Color _amber = new("#F59E0B");
	private readonly Color _green = new("#16A34A");
	private readonly Color _blue = new("#2348B8");
	private readonly Color _track = new("#E2E8F0");
	private readonly Color _needle = new("#334155");
	private readonly Color _needleShadow = new("#0000001F");

	public override void _Ready()
	{
		SetProcess(true);
	}

	public void SetValue(double valueMs)
	{
		_valueMs = Math.Max(0.0, valueMs);
	}

	public override void _Process(double delta)
	{
		var target = GetQualityScore(_valueMs);
		// Exponential easing with the step capped at 1, so a long frame (delta of 0.125 s or more)
		// lands exactly on the target instead of overshooting; at 60 fps each frame closes about
		// 13% of the gap.
		_displayScore += (target - _displayScore) * Math.Min(1.0, delta * 8.0);
		QueueRedraw();
	}

	public override void _Draw()
	{
		var size = Size;
		// Radius is the smaller of a width limit and a height limit. For example, a 400×200
		// control gives min(144, 148) = 144.
		var radius = Mathf.Min(Mathf.Max(220f, size.X) * 0.36f, size.Y * 0.74f);
		var center = new Vector2(size.X / 2f, size.Y * 0.88f);
		var thickness = Mathf.Max(8f, radius * 0.09f);

		DrawGaugeArc(center, radius, thickness);
		DrawTicks(center, radius);
		DrawNeedle(center, radius);
	}

	private double GetQualityScore(double valueMs)
	{
		// A non-positive MaxMs yields a full score, which avoids dividing by zero.
		if (MaxMs <= 0) return 1.0;
		var normalized = Clamp01(valueMs / MaxMs);
		return 1.0 - normalized;
	}

	private double Clamp01(double value)
	{
		if (value < 0.0) return 0.0;
		if (value > 1.0) return 1.0;
		return value;
	}

	private void DrawGaugeArc(Vector2 center, float radius, float thickness)
	{
		DrawArc(center, radius, Mathf.DegToRad(180), Mathf.DegToRad(360), 128, _track, thickness + 3f, true);

		const int segmentCount = 96;
		const float start = 180f;
		const float end = 360f;
		const float span = end - start;

		for (int i = 0; i < segmentCount; i++)
		{
			var a = (float)i / segmentCount;
			var b = (float)(i + 1) / segmentCount;
			var from = start + span * a;
			// The extra 0.45° overlaps neighbouring segments so no seams show between them.
			var to = start + span * b + 0.45f;
			// The color is sampled at the segment's midpoint, where t runs from 0 on the left to 1
			// on the right.
			var color = GetGradientColor((a + b) * 0.5f);
			DrawArc(center, radius, Mathf.DegToRad(from), Mathf.DegToRad(to), 4, color, thickness, true);
		}
	}

	private Color GetGradientColor(float t)
	{
		// Solid bands are joined by 0.07-wide blends centered on 0.25, 0.5 and 0.75; for example,
		// t = 0.25 gives a color halfway between red and amber.
		if (t < 0.215f) return _red;
		if (t < 0.285f) return LerpColor(_red, _amber, (t - 0.215f) / 0.07f);
		if (t < 0.465f) return _amber;
		if (t < 0.535f) return LerpColor(_amber, _green, (t - 0.465f) / 0.07f);
		if (t < 0.715f) return _green;
		if (t < 0.785f) return LerpColor(_green, _blue, (t - 0.715f) / 0.07f);
		return _blue;
	}

	private Color LerpColor(Color from, Color to, float weight)
	{
		weight = Mathf.Clamp(weight, 0f, 1f);
		return new Color(
			Mathf.Lerp(from.R, to.R, weight),
			Mathf.Lerp(from.G, to.G, weight),
			Mathf.Lerp(from.B, to.B, weight),
			Mathf.Lerp(from.A, to.A, weight)
		);
	}

	private void DrawNeedle(Vector2 center, float radius)
	{
		// A score of 0 points left (180°), 0.5 points straight up (270° in screen coordinates) and
		// 1 points right.
		var angle = Mathf.DegToRad((float)(180.0 + _displayScore * 180.0));
		var normal = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
		var to = center + normal * (radius * 0.76f);
		var from = center - normal * (radius * 0.08f);
		var shadowOffset = new Vector2(1f, 1.5f);

		// The shadows are drawn first so the needle and hub cover them.
		DrawLine(from + shadowOffset, to + shadowOffset, _needleShadow, 4.5f, true);
		DrawLine(from, to, _needle, 3f, true);
		DrawCircle(center + shadowOffset, 8f, _needleShadow);
		DrawCircle(center, 7f, _needle);
		DrawCircle(center, 3.5f, new Color("#FFFFFF"));
	}

	private void DrawTicks(Vector2 center, float radius)
	{
		// Nine ticks, 22.5° apart, sit just outside the arc; the even ticks are longer and thicker
		// and mark the quarters.
		for (var i = 0; i <= 8; i++)
		{
			var angle = Mathf.DegToRad(180f + i * 22.5f);
			var tickLength = i % 2 == 0 ? 10f : 6f;
			var thickness = i % 2 == 0 ? 1.8f : 1.2f;
			var outer = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radius + 7f);
			var inner = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radius + 7f - tickLength);
			DrawLine(inner, outer, new Color("#CBD5E1"), thickness, true);
		}
	}
}
