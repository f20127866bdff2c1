/*
 * Builds, entirely in code, a card that shows a millisecond reading, a status pill, a gauge
 * drawing, a three-line fading log and a start/stop button. Setup creates every child node, so it
 * must run before the other public methods, which use those fields directly. SetMetric turns one
 * untranslated status key into the label text, the colors and the gauge value. AddLogLine keeps
 * the newest entries in two parallel lists, and RefreshLogFade copies them onto fixed label slots.
 * A button press is only forwarded through ToggleRequested, and the owner reports the new state
 * back through SetRunning and SetButtonDisabled.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class GaugeCard : PanelContainer
{
	private Label _lblTitle;
	private Label _lblValue;
	private Label _lblStatus;
	private Button _btnToggle;
	private GaugeDraw _gaugeDraw;
	private VBoxContainer _logBox;
	private PanelContainer _logPanel;
	private bool _isRunning;

	// Textos del botón para cada estado
	private string _startText;
	/// <summary>
	/// Both texts are translated once in Setup, so SetRunning swaps cached strings instead of
	/// calling Tr each time.
	/// </summary>
	private string _stopText;

	// Log con persistencia visible (fade de líneas antiguas)
	private readonly List<Label> _logLines = new List<Label>();
	/// <summary>
	/// These run parallel to _logTexts: index i in both lists describes the same entry, and they
	/// are always added to and trimmed together.
	/// </summary>
	private readonly List<string> _logTexts = new List<string>();
	private readonly List<bool> _logErrors = new List<bool>();
	/// <summary>
	/// This also sets how many label slots Setup creates, but RefreshLogFade has only three alpha
	/// levels, so any extra older lines would all get 0.28.
	/// </summary>
	private const int MaxLogLines = 3;

	/// <summary>
	/// Raised on every press; the card does not change its own button text, so the listener is
	/// expected to call SetRunning.
	/// </summary>
	public event Action ToggleRequested;

	/// <summary>
	/// maxMs is handed to the gauge as its MaxMs; the title and initial status are translation keys
	/// passed through Tr.
	/// </summary>
	public void Setup(string titleKey, double maxMs, string initialStatusKey)
	{
		// Guardar textos originales
		_startText = Tr("KEY_START");
		_stopText = Tr("KEY_STOP");

		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		CustomMinimumSize = new Vector2(0, 0);
		AddThemeStyleboxOverride("panel", CreateCardStyle());

		var content = new VBoxContainer();
		content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		content.AddThemeConstantOverride("separation", 10);
		AddChild(content);

		var topRow = new HBoxContainer();
		topRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		topRow.AddThemeConstantOverride("separation", 8);
		content.AddChild(topRow);

		_lblTitle = new Label();
		_lblTitle.Text = Tr(titleKey);
		_lblTitle.HorizontalAlignment = HorizontalAlignment.Left;
		_lblTitle.VerticalAlignment = VerticalAlignment.Center;
		_lblTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_lblTitle.AddThemeFontSizeOverride("font_size", 16);
		_lblTitle.AddThemeColorOverride("font_color", new Color("#1F2937"));
		topRow.AddChild(_lblTitle);

		_lblStatus = new Label();
		_lblStatus.Text = Tr(initialStatusKey);
		_lblStatus.HorizontalAlignment = HorizontalAlignment.Center;
		_lblStatus.VerticalAlignment = VerticalAlignment.Center;
		// A fixed minimum size keeps the pill from resizing as status texts of different lengths
		// come and go.
		_lblStatus.CustomMinimumSize = new Vector2(104, 30);
		_lblStatus.AddThemeFontSizeOverride("font_size", 12);
		_lblStatus.AddThemeColorOverride("font_color", new Color("#64748B"));
		_lblStatus.AddThemeStyleboxOverride("normal", CreatePillStyle("#F8FAFC", "#E2E8F0"));
		topRow.AddChild(_lblStatus);

		_lblValue = new Label();
		// Placeholder shown until the first SetMetric call.
		_lblValue.Text = "-- ms";
		_lblValue.HorizontalAlignment = HorizontalAlignment.Left;
		_lblValue.AddThemeFontSizeOverride("font_size", 30);
		_lblValue.AddThemeColorOverride("font_color", new Color("#64748B"));
		content.AddChild(_lblValue);

		_gaugeDraw = new GaugeDraw();
		_gaugeDraw.MaxMs = maxMs;
		_gaugeDraw.CustomMinimumSize = new Vector2(0, 118);
		_gaugeDraw.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		content.AddChild(_gaugeDraw);

		// Panel de log con borde sutil
		_logPanel = new PanelContainer();
		_logPanel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_logPanel.AddThemeStyleboxOverride("panel", CreateLogPanelStyle());
		content.AddChild(_logPanel);

		_logBox = new VBoxContainer();
		_logBox.CustomMinimumSize = new Vector2(0, 46);
		_logBox.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_logBox.AddThemeConstantOverride("separation", 2);
		_logPanel.AddChild(_logBox);

		// Crear slots fijos (vacíos inicialmente)
		for (int i = 0; i < MaxLogLines; i++)
		{
			var lbl = new Label();
			lbl.Text = "";
			lbl.HorizontalAlignment = HorizontalAlignment.Left;
			lbl.CustomMinimumSize = new Vector2(0, 14);
			lbl.AddThemeFontSizeOverride("font_size", 11);
			lbl.AddThemeColorOverride("font_color", new Color("#64748B"));
			_logBox.AddChild(lbl);
			_logLines.Add(lbl);
		}
		// With both lists empty, offset is 3, so every slot gets dataIdx below zero and starts
		// blank and fully transparent.
		RefreshLogFade();

		_btnToggle = new Button();
		_btnToggle.Text = _startText;
		_btnToggle.CustomMinimumSize = new Vector2(0, 44);
		_btnToggle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_btnToggle.AddThemeStyleboxOverride("normal", CreateButtonStyle("#2348B8", "#2348B8"));
		_btnToggle.AddThemeStyleboxOverride("hover", CreateButtonStyle("#1F40A8", "#1F40A8"));
		_btnToggle.AddThemeStyleboxOverride("pressed", CreateButtonStyle("#19368F", "#19368F"));
		_btnToggle.AddThemeStyleboxOverride("focus", CreateButtonStyle("#2348B8", "#19368F"));
		_btnToggle.AddThemeStyleboxOverride("disabled", CreateButtonStyle("#F1F5F9", "#E2E8F0"));
		_btnToggle.AddThemeColorOverride("font_color", new Color("#FFFFFF"));
		_btnToggle.AddThemeColorOverride("font_hover_color", new Color("#FFFFFF"));
		_btnToggle.AddThemeColorOverride("font_pressed_color", new Color("#FFFFFF"));
		_btnToggle.AddThemeColorOverride("font_focus_color", new Color("#FFFFFF"));
		_btnToggle.AddThemeColorOverride("font_disabled_color", new Color("#94A3B8"));
		_btnToggle.AddThemeFontSizeOverride("font_size", 15);
		// The null-conditional call lets the button work with no subscriber attached.
		_btnToggle.Pressed += () => ToggleRequested?.Invoke();
		content.AddChild(_btnToggle);
	}

	public void SetMetric(double valueMs, string statusKey)
	{
		// Math.Round on a double rounds halves to even, so 12.5 shows "12 ms" and 13.5 shows "14
		// ms".
		_lblValue.Text = $"{Math.Round(valueMs)} ms";
		_lblStatus.Text = Tr(statusKey);
		// The same raw key drives the font colors and the pill fill and border; an unknown key
		// falls back to slate grey everywhere.
		var statusColor = GetStatusColor(statusKey);
		_lblValue.AddThemeColorOverride("font_color", statusColor);
		_lblStatus.AddThemeColorOverride("font_color", statusColor);
		// A fresh StyleBoxFlat is built on each call, replacing the previous override.
		_lblStatus.AddThemeStyleboxOverride("normal", CreatePillStyle(GetStatusBackgroundColor(statusKey), GetStatusBorderColor(statusKey)));
		_gaugeDraw.SetValue(valueMs);
	}

	public void AddLogLine(string text, bool isError)
	{
		// Calls made before Setup, or after the log box is freed, return here and the entry is
		// dropped rather than queued.
		if (_logBox == null || !IsInstanceValid(_logBox)) return;

		_logTexts.Add(text);
		_logErrors.Add(isError);

		// Solo últimas MaxLogLines (auto-cleanup)
		while (_logTexts.Count > MaxLogLines)
		{
			// The oldest entry sits at index 0; with one add per call this loop runs at most once.
			_logTexts.RemoveAt(0);
			_logErrors.RemoveAt(0);
		}

		RefreshLogFade();
	}

	/// <summary>
	/// Recalcula fade y reasigna textos sobre los labels fijos.
	/// Las más recientes son siempre visibles con su color; las antiguas tienen alpha progresivo.
	/// </summary>
	private void RefreshLogFade()
	{
		// Colocar desde el fondo (más reciente a color completo)
		int offset = MaxLogLines - _logTexts.Count;

		// offset pushes the newest entry into the bottom slot. Example: with 2 entries offset is
		// 1, so slot 0 is blank, slot 1 shows entry 0 at 0.62 and slot 2 shows entry 1 at 1.0.
		for (int i = 0; i < MaxLogLines; i++)
		{
			var lbl = _logLines[i];
			if (lbl == null || !IsInstanceValid(lbl)) continue;

			int dataIdx = i - offset;
			if (dataIdx < 0)
			{
				lbl.Text = "";
				// A cleared slot keeps its 14 px minimum height, so the log panel does not change
				// height as entries arrive.
				lbl.Modulate = new Color(1f, 1f, 1f, 0f);
				continue;
			}

			lbl.Text = _logTexts[dataIdx];
			// Set on every refresh because a slot shows a different entry each time the log shifts
			// up.
			lbl.AddThemeColorOverride("font_color", _logErrors[dataIdx] ? new Color("#D62839") : new Color("#64748B"));

			// Fade: última=1.0, penúltima=0.62, antepenúltima=0.28
			float alpha = dataIdx switch
			{
				_ when dataIdx == _logTexts.Count - 1 => 1.0f,
				_ when dataIdx == _logTexts.Count - 2 => 0.62f,
				_ => 0.28f
			};
			// Modulate multiplies the whole label, so error red fades with age the same way grey
			// does.
			lbl.Modulate = new Color(1f, 1f, 1f, alpha);
		}
	}

	public void SetRunning(bool running)
	{
		_isRunning = running;
		_btnToggle.Text = running ? _stopText : _startText;
	}

	public void SetButtonDisabled(bool disabled)
	{
		_btnToggle.Disabled = disabled;
	}

	/// <summary>
	/// Matching on the untranslated key keeps the colors correct in any language.
	/// </summary>
	private Color GetStatusColor(string statusKey)
	{
		return statusKey switch
		{
			"KEY_PERFORMANCE_EXCELLENT" => new Color("#1E78F0"),
			"KEY_PERFORMANCE_GOOD" => new Color("#16A34A"),
			"KEY_PERFORMANCE_REGULAR" => new Color("#F59E0B"),
			"KEY_PERFORMANCE_BAD" => new Color("#D62839"),
			_ => new Color("#64748B"),
		};
	}

	/// <summary>
	/// Returns hex strings because CreatePillStyle takes strings; the cases match GetStatusColor
	/// and GetStatusBorderColor key for key.
	/// </summary>
	private string GetStatusBackgroundColor(string statusKey)
	{
		return statusKey switch
		{
			"KEY_PERFORMANCE_EXCELLENT" => "#EFF6FF",
			"KEY_PERFORMANCE_GOOD" => "#F0FDF4",
			"KEY_PERFORMANCE_REGULAR" => "#FFFBEB",
			"KEY_PERFORMANCE_BAD" => "#FEF2F2",
			_ => "#F8FAFC",
		};
	}

	private string GetStatusBorderColor(string statusKey)
	{
		return statusKey switch
		{
			"KEY_PERFORMANCE_EXCELLENT" => "#BFD7FF",
			"KEY_PERFORMANCE_GOOD" => "#BBF7D0",
			"KEY_PERFORMANCE_REGULAR" => "#FDE68A",
			"KEY_PERFORMANCE_BAD" => "#FECACA",
			_ => "#E2E8F0",
		};
	}

	private StyleBoxFlat CreateCardStyle()
	{
		var style = new StyleBoxFlat
		{
			BgColor = new Color("#FFFFFF"),
			BorderColor = new Color("#DDE3EA"),
		};
		style.SetBorderWidthAll(1);
		style.SetCornerRadiusAll(12);
		// An eight-digit hex string in Godot is RGBA, so this is a very faint black shadow, drawn
		// 3 px below the card.
		style.ShadowColor = new Color("#0000000F");
		style.ShadowSize = 8;
		style.ShadowOffset = new Vector2(0, 3);
		style.SetContentMargin(Side.Left, 14);
		style.SetContentMargin(Side.Right, 14);
		style.SetContentMargin(Side.Top, 14);
		style.SetContentMargin(Side.Bottom, 14);
		return style;
	}

	private StyleBoxFlat CreateLogPanelStyle()
	{
		var style = new StyleBoxFlat
		{
			BgColor = new Color("#F8FAFC"),
			BorderColor = new Color("#E2E8F0"),
		};
		style.SetBorderWidthAll(1);
		style.SetCornerRadiusAll(10);
		style.SetContentMargin(Side.Left, 10);
		style.SetContentMargin(Side.Right, 10);
		style.SetContentMargin(Side.Top, 7);
		style.SetContentMargin(Side.Bottom, 7);
		return style;
	}

	private StyleBoxFlat CreatePillStyle(string bgColor, string borderColor)
	{
		var style = new StyleBoxFlat
		{
			BgColor = new Color(bgColor),
			BorderColor = new Color(borderColor),
		};
		style.SetBorderWidthAll(1);
		style.SetCornerRadiusAll(8);
		style.SetContentMargin(Side.Left, 10);
		style.SetContentMargin(Side.Right, 10);
		style.SetContentMargin(Side.Top, 5);
		style.SetContentMargin(Side.Bottom, 5);
		return style;
	}

	/// <summary>
	/// Every button state uses the same border width, corner radius and margins, so hover and press
	/// change only colors and the button never shifts size.
	/// </summary>
	private StyleBoxFlat CreateButtonStyle(string bgColor, string borderColor)
	{
		var style = new StyleBoxFlat
		{
			BgColor = new Color(bgColor),
			BorderColor = new Color(borderColor),
		};
		style.SetBorderWidthAll(1);
		style.SetCornerRadiusAll(10);
		style.SetContentMargin(Side.Left, 14);
		style.SetContentMargin(Side.Right, 14);
		style.SetContentMargin(Side.Top, 10);
		style.SetContentMargin(Side.Bottom, 10);
		return style;
	}
}
