// Stands in for QuestPDF's layout engine and PDF output: a plain flow layout of the elements the fluent calls build
// (padding, fixed sizes, centring, backgrounds, borders, columns, rows, inlined flows, wrapped text, SVG scaled to
// width), split into pages between blocks, drawn with SkiaSharp's PDF document (text stays text) and Svg.Skia.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;
using Svg.Skia.TypefaceProviders;

namespace QuestPDF.Fluent
{
	/// <summary>A piece of laid-out content that is never split across pages. Draw is null for a gap, which is
	/// dropped at the top of a page.</summary>
	internal sealed record Block(float Height, Action<SKCanvas, float, float> Draw, bool PageBreak = false)
	{
		internal static Block Merge(List<Block> blocks)
		{
			var parts = blocks.Where(b => !b.PageBreak).ToList();
			return new Block(parts.Sum(b => b.Height), (canvas, x, y) =>
			{
				foreach (var part in parts) { part.Draw?.Invoke(canvas, x, y); y += part.Height; }
			});
		}
	}

	internal sealed class PageState
	{
		internal TextStyle Style;
		internal int Page = 1, Total = 1;
	}

	internal abstract class Element
	{
		/// <summary>The container a decorating element wraps; null for content elements.</summary>
		internal Slot Inner;
		protected Element(bool decorates = false) { if (decorates) Inner = new Slot { Owner = this }; }
		/// <summary>Width the element wants when it may take up to <paramref name="available"/>.</summary>
		internal virtual float Measure(float available, PageState state) => available;
		internal abstract List<Block> Layout(float width, PageState state);
	}

	internal sealed class Slot : Element, IContainer
	{
		internal Element Child, Owner;
		internal override float Measure(float available, PageState state) => Child?.Measure(available, state) ?? 0;
		internal override List<Block> Layout(float width, PageState state) => Child?.Layout(width, state) ?? new List<Block>();
	}

	internal sealed class Pad : Element
	{
		private readonly float _left, _top, _right, _bottom;
		internal Pad(float left, float top, float right, float bottom) : base(true) { _left = left; _top = top; _right = right; _bottom = bottom; }
		internal override float Measure(float available, PageState state) => Inner.Measure(available - _left - _right, state) + _left + _right;

		internal override List<Block> Layout(float width, PageState state)
		{
			var blocks = Inner.Layout(Math.Max(0, width - _left - _right), state);
			if (blocks.Count == 0) return new List<Block> { new Block(_top + _bottom, (c, x, y) => { }) };
			return blocks.Select((b, i) =>
			{
				float top = i == 0 ? _top : 0, bottom = i == blocks.Count - 1 ? _bottom : 0;
				return b.PageBreak ? b : new Block(b.Height + top + bottom, (c, x, y) => b.Draw?.Invoke(c, x + _left, y + top));
			}).ToList();
		}
	}

	internal sealed class Fixed : Element
	{
		internal float? Width, Height;
		internal Fixed() : base(true) { }
		internal override float Measure(float available, PageState state) => Width.HasValue ? Math.Min(Width.Value, available) : Inner.Measure(available, state);

		internal override List<Block> Layout(float width, PageState state)
		{
			var blocks = Inner.Layout(Width.HasValue ? Math.Min(Width.Value, width) : width, state);
			if (!Height.HasValue) return blocks;
			var merged = Block.Merge(blocks);
			return new List<Block> { new Block(Height.Value, merged.Draw) };
		}
	}

	internal sealed class Center : Element
	{
		internal Center() : base(true) { }
		internal override List<Block> Layout(float width, PageState state)
		{
			float inner = Inner.Measure(width, state), shift = (width - inner) / 2;
			return Inner.Layout(inner, state).Select(b => b.PageBreak ? b : new Block(b.Height, (c, x, y) => b.Draw?.Invoke(c, x + shift, y))).ToList();
		}
	}

	/// <summary>Background and border; the content inside is kept on one page.</summary>
	internal sealed class Frame : Element
	{
		internal string Fill, Stroke = "#000000";
		internal float Left, Top, Right, Bottom;
		internal Frame() : base(true) { }
		internal override float Measure(float available, PageState state) => Inner.Measure(available, state);

		internal override List<Block> Layout(float width, PageState state)
		{
			// QuestPDF's Background and Border follow content that runs onto further pages, but
			// here the content is merged into one block. A frame taller than the space left
			// therefore moves whole to a new page, or is shrunk by the writer.
			var content = Block.Merge(Inner.Layout(width, state));
			return new List<Block> { new Block(content.Height, (canvas, x, y) =>
			{
				float h = content.Height;
				if (Fill != null) FillRect(canvas, Fill, x, y, width, h);
				content.Draw(canvas, x, y);
				if (Top > 0) FillRect(canvas, Stroke, x, y, width, Top);
				if (Bottom > 0) FillRect(canvas, Stroke, x, y + h - Bottom, width, Bottom);
				if (Left > 0) FillRect(canvas, Stroke, x, y, Left, h);
				if (Right > 0) FillRect(canvas, Stroke, x + width - Right, y, Right, h);
			}) };
		}

		private static void FillRect(SKCanvas canvas, string color, float x, float y, float w, float h)
		{
			using var paint = new SKPaint { Color = SKColor.Parse(color), IsAntialias = true };
			canvas.DrawRect(x, y, w, h, paint);
		}
	}

	internal sealed class Break : Element
	{
		internal override List<Block> Layout(float width, PageState state) => new List<Block> { new Block(0, null, true) };
	}

	/// <summary>SVG markup drawn as vectors (text stays text), scaled to the available width.</summary>
	internal sealed class SvgImage : Element
	{
		private readonly string _markup;
		internal SvgImage(string markup) { _markup = markup; }

		internal override List<Block> Layout(float width, PageState state)
		{
			var svg = new SKSvg();
			svg.Settings.TypefaceProviders.Add(new SansSerifFallback());
			var picture = svg.FromSvg(_markup) ?? throw new InvalidDataException("SVG could not be read.");
			var bounds = picture.CullRect;
			float scale = bounds.Width > 0 ? width / bounds.Width : 1;
			return new List<Block> { new Block(bounds.Height * scale, (canvas, x, y) =>
			{
				GC.KeepAlive(svg);
				canvas.Save();
				canvas.Translate(x, y);
				canvas.Scale(scale);
				canvas.Translate(-bounds.Left, -bounds.Top);
				canvas.DrawPicture(picture);
				canvas.Restore();
			}) };
		}
	}

	/// <summary>A family the system lacks (such as Arial) falls back to the system's sans-serif face.</summary>
	internal sealed class SansSerifFallback : ITypefaceProvider
	{
		public SKTypeface FromFamilyName(string family, SKFontStyleWeight weight, SKFontStyleWidth width, SKFontStyleSlant slant) => SKTypeface.FromFamilyName("sans-serif", weight, width, slant);
	}

	internal sealed class ColumnElement : Element
	{
		private readonly ColumnDescriptor _column;
		internal ColumnElement(ColumnDescriptor column) { _column = column; }
		internal override float Measure(float available, PageState state) => _column.Items.Select(i => i.Measure(available, state)).DefaultIfEmpty(0).Max();

		internal override List<Block> Layout(float width, PageState state)
		{
			var blocks = new List<Block>();
			foreach (var item in _column.Items)
			{
				var itemBlocks = item.Layout(width, state);
				if (blocks.Count > 0 && itemBlocks.Count > 0 && _column.Gap > 0 && !blocks[^1].PageBreak && !itemBlocks[0].PageBreak)
					blocks.Add(new Block(_column.Gap, null));
				blocks.AddRange(itemBlocks);
			}
			return blocks;
		}
	}

	internal sealed class RowElement : Element
	{
		private readonly RowDescriptor _row;
		internal RowElement(RowDescriptor row) { _row = row; }
		internal override float Measure(float available, PageState state) => _row.Items.Any(i => i.Relative > 0) ? available : _row.Items.Sum(i => i.Constant);

		internal override List<Block> Layout(float width, PageState state)
		{
			float relative = _row.Items.Sum(i => i.Relative);
			float free = Math.Max(0, width - _row.Items.Sum(i => i.Constant));
			var cells = new List<(float X, Block Block)>();
			float x0 = 0;
			foreach (var item in _row.Items)
			{
				float w = item.Relative > 0 ? free * item.Relative / relative : item.Constant;
				cells.Add((x0, Block.Merge(item.Slot.Layout(w, state))));
				x0 += w;
			}
			// The whole row becomes a single block, so its cells never continue onto the next page
			// as they can in QuestPDF's Row.
			return new List<Block> { new Block(cells.Select(c => c.Block.Height).DefaultIfEmpty(0).Max(), (canvas, x, y) =>
			{
				foreach (var cell in cells) cell.Block.Draw(canvas, x + cell.X, y);
			}) };
		}
	}

	/// <summary>Items left to right, wrapped into lines; each line is one block.</summary>
	internal sealed class InlinedElement : Element
	{
		private readonly InlinedDescriptor _inlined;
		internal InlinedElement(InlinedDescriptor inlined) { _inlined = inlined; }

		internal override List<Block> Layout(float width, PageState state)
		{
			var blocks = new List<Block>();
			var line = new List<(float X, Block Block)>();
			float x0 = 0;
			void EndLine()
			{
				if (line.Count == 0) return;
				var items = line.ToList();
				if (blocks.Count > 0) blocks.Add(new Block(_inlined.Gap, null));
				blocks.Add(new Block(items.Max(i => i.Block.Height), (canvas, x, y) => { foreach (var i in items) i.Block.Draw(canvas, x + i.X, y); }));
				line.Clear();
				x0 = 0;
			}
			foreach (var item in _inlined.Items)
			{
				float w = item.Measure(width, state);
				if (line.Count > 0 && x0 + w > width + 0.01f) EndLine();
				line.Add((x0, Block.Merge(item.Layout(w, state))));
				x0 += w + _inlined.Gap;
			}
			EndLine();
			return blocks;
		}
	}

	/// <summary>Spans of styled text wrapped at spaces; one block per line.</summary>
	internal sealed class TextElement : Element
	{
		private static readonly Dictionary<(bool, bool), SKTypeface> Typefaces = new Dictionary<(bool, bool), SKTypeface>();
		private static readonly TextStyle Base = new TextStyle { Size = 12, Color = "#000000", Bold = false, Italic = false };
		private readonly List<TextSpanDescriptor> _spans;
		internal TextElement(List<TextSpanDescriptor> spans) { _spans = spans; }

		private IEnumerable<(string Word, SKFont Font, SKColor Color)> Words(PageState state)
		{
			foreach (var span in _spans)
			{
				var style = span.Style.Over(state.Style).Over(Base);
				var font = new SKFont(Typeface(style.Bold.Value, style.Italic.Value), style.Size.Value);
				var color = SKColor.Parse(style.Color);
				string text = span.Dynamic?.Invoke(state) ?? span.Value;
				foreach (Match match in Regex.Matches(text, @"\n|[^ \n]+ *| +")) yield return (match.Value, font, color);
				if (text.Length == 0) yield return ("", font, color);
			}
		}

		private static SKTypeface Typeface(bool bold, bool italic)
		{
			lock (Typefaces)
			{
				if (!Typefaces.TryGetValue((bold, italic), out var face))
				{
					// Bold text gets the semi-bold weight here, while QuestPDF's bold style asks
					// for the bold weight. Every span uses the system sans-serif face.
					face = SKTypeface.FromFamilyName("sans-serif", bold ? SKFontStyleWeight.SemiBold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
					Typefaces[(bold, italic)] = face;
				}
				return face;
			}
		}

		internal override float Measure(float available, PageState state) => Math.Min(available, Words(state).Sum(w => w.Font.MeasureText(w.Word)));

		internal override List<Block> Layout(float width, PageState state)
		{
			var blocks = new List<Block>();
			var line = new List<(float X, string Word, SKFont Font, SKColor Color)>();
			float x0 = 0;
			void EndLine(SKFont lastFont)
			{
				float ascent = line.Select(w => -w.Font.Metrics.Ascent).DefaultIfEmpty(-lastFont.Metrics.Ascent).Max();
				float descent = line.Select(w => w.Font.Metrics.Descent).DefaultIfEmpty(lastFont.Metrics.Descent).Max();
				var words = line.ToList();
				blocks.Add(new Block(ascent + descent, (canvas, x, y) =>
				{
					foreach (var w in words)
					{
						using var paint = new SKPaint { Color = w.Color, IsAntialias = true };
						canvas.DrawText(w.Word, x + w.X, y + ascent, SKTextAlign.Left, w.Font, paint);
					}
				}));
				line.Clear();
				x0 = 0;
			}
			SKFont font = null;
			foreach (var (word, wordFont, color) in Words(state))
			{
				font = wordFont;
				if (word == "\n") { EndLine(font); continue; }
				if (line.Count > 0 && x0 + wordFont.MeasureText(word.TrimEnd()) > width + 0.01f) EndLine(font);
				line.Add((x0, word, wordFont, color));
				x0 += wordFont.MeasureText(word);
			}
			if (line.Count > 0 || blocks.Count == 0) EndLine(font ?? new SKFont(Typeface(false, false), 12));
			return blocks;
		}
	}

	internal static class PdfWriter
	{
		private sealed record PageLayout(PageDescriptor Page, PageState State, Block Header, float FooterHeight, List<(Block Block, float Y, float Scale)> Blocks);

		/// <summary>Lays out every page first, so the footer knows the total page count, then draws them.</summary>
		internal static void Write(List<PageDescriptor> pages, string filePath)
		{
			var laidOut = new List<PageLayout>();
			foreach (var page in pages)
			{
				var state = new PageState { Style = page.Style };
				float width = page.Paper.Width - 2 * page.MarginPoints;
				var header = Block.Merge(page.HeaderSlot.Layout(width, state));
				float footerHeight = Block.Merge(page.FooterSlot.Layout(width, state)).Height;
				float available = page.Paper.Height - 2 * page.MarginPoints - header.Height - footerHeight;
				var current = new List<(Block, float, float)>();
				float y = 0;
				foreach (var block in page.ContentSlot.Layout(width, state))
				{
					// A block taller than a page is shrunk into what is left of the page, or into a new page when
					// less than half is left.
					bool tooTall = block.Height > available;
					if ((block.PageBreak || (tooTall ? available - y < available / 2 : y + block.Height > available)) && y > 0)
					{
						laidOut.Add(new PageLayout(page, state, header, footerHeight, current));
						current = new List<(Block, float, float)>();
						y = 0;
					}
					if (block.PageBreak || (block.Draw == null && y == 0)) continue;
					// QuestPDF never shrinks content like this. Content that cannot fit on a page
					// makes it throw a layout exception instead.
					float scale = tooTall ? (available - y) / block.Height : 1;
					current.Add((block, y, scale));
					y += block.Height * scale;
				}
				laidOut.Add(new PageLayout(page, state, header, footerHeight, current));
			}

			using var stream = File.Create(filePath);
			using var document = SKDocument.CreatePdf(stream);
			for (int n = 0; n < laidOut.Count; n++)
			{
				var (page, state, header, footerHeight, blocks) = laidOut[n];
				float margin = page.MarginPoints, width = page.Paper.Width - 2 * margin;
				var canvas = document.BeginPage(page.Paper.Width, page.Paper.Height);
				canvas.Clear(SKColor.Parse(page.Color));
				header.Draw(canvas, margin, margin);
				foreach (var (block, y, scale) in blocks)
				{
					if (block.Draw == null) continue;
					canvas.Save();
					canvas.Translate(margin, margin + header.Height + y);
					canvas.Scale(scale);
					block.Draw(canvas, 0, 0);
					canvas.Restore();
				}
				state.Page = n + 1;
				state.Total = laidOut.Count;
				Block.Merge(page.FooterSlot.Layout(width, state)).Draw(canvas, margin, page.Paper.Height - margin - footerHeight);
				document.EndPage();
			}
			document.Close();
		}
	}
}
