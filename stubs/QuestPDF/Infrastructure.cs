// Stands in for QuestPDF's QuestPDF.Settings, QuestPDF.Infrastructure and QuestPDF.Helpers types: only the members
// ERVisualizerScreen uses. Colours are hex strings, sizes are points.
using System;

namespace QuestPDF
{
	public static class Settings
	{
		public static Infrastructure.LicenseType? License { get; set; }
	}
}

namespace QuestPDF.Infrastructure
{
	public enum LicenseType { Community }

	/// <summary>
	/// Only points and centimetres exist here, while QuestPDF's Unit also has others such as
	/// Millimetre and Inch.
	/// </summary>
	public enum Unit { Point, Centimetre }

	public interface IContainer { }

	public interface IDocumentContainer { }

	/// <summary>Text style; unset values fall back to the page's default style.</summary>
	public sealed class TextStyle
	{
		internal float? Size;
		internal string Color;
		internal bool? Bold, Italic;

		/// <summary>
		/// Only size and colour can be set here, while QuestPDF offers many more text style
		/// options, such as bold and italic.
		/// </summary>
		public TextStyle FontSize(float value) { var s = Copy(); s.Size = value; return s; }
		public TextStyle FontColor(string value) { var s = Copy(); s.Color = value; return s; }

		private TextStyle Copy() => (TextStyle)MemberwiseClone();
		internal TextStyle Over(TextStyle b) => new TextStyle { Size = Size ?? b.Size, Color = Color ?? b.Color, Bold = Bold ?? b.Bold, Italic = Italic ?? b.Italic };
		internal static float Points(float value, Unit unit) => unit == Unit.Centimetre ? value * 72f / 2.54f : value;
	}
}

namespace QuestPDF.Helpers
{
	public sealed class PageSize
	{
		public float Width { get; }
		public float Height { get; }
		public PageSize(float width, float height) { Width = width; Height = height; }
		public PageSize Landscape() => new PageSize(Math.Max(Width, Height), Math.Min(Width, Height));
	}

	public static class PageSizes
	{
		public static PageSize A4 => new PageSize(595.4f, 842f);
	}

	public static class Colors
	{
		public const string White = "#FFFFFF";
		public static class Blue
		{
			public const string Darken3 = "#1565C0";
			public const string Darken2 = "#1976D2";
			public const string Lighten4 = "#BBDEFB";
		}
		public static class Grey
		{
			public const string Lighten3 = "#EEEEEE";
			public const string Medium = "#9E9E9E";
		}
	}
}
