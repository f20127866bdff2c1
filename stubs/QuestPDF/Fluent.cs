// Stands in for QuestPDF.Fluent: Document, the page/column/row/inlined/text descriptors and the IContainer
// extension methods, only those ERVisualizerScreen calls. Each call adds an element of Layout.cs.
using System;
using System.Collections.Generic;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
	public sealed class Document : IDocumentContainer
	{
		internal readonly List<PageDescriptor> Pages = new List<PageDescriptor>();

		public static Document Create(Action<IDocumentContainer> handler)
		{
			var document = new Document();
			handler(document);
			return document;
		}

		public void GeneratePdf(string filePath) => PdfWriter.Write(Pages, filePath);
	}

	public static class DocumentContainerExtensions
	{
		public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
		{
			var page = new PageDescriptor();
			handler(page);
			((Document)container).Pages.Add(page);
		}
	}

	public sealed class PageDescriptor
	{
		internal PageSize Paper = PageSizes.A4;
		internal float MarginPoints;
		internal string Color = Colors.White;
		internal TextStyle Style = new TextStyle();
		internal readonly Slot HeaderSlot = new Slot(), ContentSlot = new Slot(), FooterSlot = new Slot();

		public void Size(PageSize size) => Paper = size;
		public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = TextStyle.Points(value, unit);
		public void PageColor(string color) => Color = color;
		public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(new TextStyle());
		public IContainer Header() => HeaderSlot;
		public IContainer Content() => ContentSlot;
		public IContainer Footer() => FooterSlot;
	}

	public sealed class ColumnDescriptor
	{
		internal float Gap;
		internal readonly List<Slot> Items = new List<Slot>();
		public void Spacing(float value) => Gap = value;
		public IContainer Item() { var slot = new Slot(); Items.Add(slot); return slot; }
	}

	public sealed class RowDescriptor
	{
		internal readonly List<(Slot Slot, float Constant, float Relative)> Items = new List<(Slot, float, float)>();
		public IContainer RelativeItem(float size = 1) { var slot = new Slot(); Items.Add((slot, 0, size)); return slot; }
		public IContainer ConstantItem(float size) { var slot = new Slot(); Items.Add((slot, size, 0)); return slot; }
	}

	public sealed class InlinedDescriptor
	{
		internal float Gap;
		internal readonly List<Slot> Items = new List<Slot>();
		public void Spacing(float value) => Gap = value;
		public IContainer Item() { var slot = new Slot(); Items.Add(slot); return slot; }
	}

	public class TextSpanDescriptor
	{
		internal string Value = "";
		internal Func<PageState, string> Dynamic;
		internal readonly TextStyle Style = new TextStyle();

		public TextSpanDescriptor FontSize(float value) { Style.Size = value; return this; }
		public TextSpanDescriptor FontColor(string value) { Style.Color = value; return this; }
		public TextSpanDescriptor SemiBold() { Style.Bold = true; return this; }
		public TextSpanDescriptor Italic() { Style.Italic = true; return this; }
	}

	public sealed class TextDescriptor
	{
		internal readonly List<TextSpanDescriptor> Spans = new List<TextSpanDescriptor>();
		public TextSpanDescriptor Span(string text) => Add(new TextSpanDescriptor { Value = text ?? "" });
		public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpanDescriptor { Dynamic = p => p.Page.ToString() });
		public TextSpanDescriptor TotalPages() => Add(new TextSpanDescriptor { Dynamic = p => p.Total.ToString() });
		private TextSpanDescriptor Add(TextSpanDescriptor span) { Spans.Add(span); return span; }
	}

	public static class ElementExtensions
	{
		/// <summary>
		/// A container that already holds an element has it replaced without a word here, whereas
		/// QuestPDF throws when a second child is given to a single-child container.
		/// </summary>
		private static Slot Put(IContainer container, Element element) { var slot = (Slot)container; slot.Child = element; return element.Inner; }

		/// <summary>
		/// These padding methods take no unit and read their value as points; QuestPDF's padding
		/// methods all take an optional Unit argument.
		/// </summary>
		public static IContainer Padding(this IContainer c, float value) => Put(c, new Pad(value, value, value, value));
		public static IContainer PaddingTop(this IContainer c, float value) => Put(c, new Pad(0, value, 0, 0));
		public static IContainer PaddingBottom(this IContainer c, float value) => Put(c, new Pad(0, 0, 0, value));
		public static IContainer PaddingLeft(this IContainer c, float value) => Put(c, new Pad(value, 0, 0, 0));
		public static IContainer PaddingRight(this IContainer c, float value) => Put(c, new Pad(0, 0, value, 0));
		public static IContainer PaddingHorizontal(this IContainer c, float value) => Put(c, new Pad(value, 0, value, 0));
		public static IContainer PaddingVertical(this IContainer c, float value, Unit unit = Unit.Point)
		{
			float points = TextStyle.Points(value, unit);
			return Put(c, new Pad(0, points, 0, points));
		}

		public static IContainer Width(this IContainer c, float value) => Put(c, new Fixed { Width = value });
		public static IContainer Height(this IContainer c, float value) => Put(c, new Fixed { Height = value });
		public static IContainer AlignCenter(this IContainer c) => Put(c, new Center());
		public static IContainer Background(this IContainer c, string color) => Put(c, new Frame { Fill = color });
		public static IContainer Border(this IContainer c, float value) => Put(c, new Frame { Left = value, Top = value, Right = value, Bottom = value });
		public static IContainer BorderBottom(this IContainer c, float value) => Put(c, new Frame { Bottom = value });

		/// <summary>Colours the border just added before it; elsewhere it changes nothing.</summary>
		public static IContainer BorderColor(this IContainer c, string color)
		{
			if (((Slot)c).Owner is Frame frame) frame.Stroke = color;
			return c;
		}

		public static void PageBreak(this IContainer c) => Put(c, new Break());
		public static void Svg(this IContainer c, string svgMarkup) => Put(c, new SvgImage(svgMarkup));

		public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
		{
			var column = new ColumnDescriptor();
			handler(column);
			Put(c, new ColumnElement(column));
		}

		public static void Row(this IContainer c, Action<RowDescriptor> handler)
		{
			var row = new RowDescriptor();
			handler(row);
			Put(c, new RowElement(row));
		}

		public static void Inlined(this IContainer c, Action<InlinedDescriptor> handler)
		{
			var inlined = new InlinedDescriptor();
			handler(inlined);
			Put(c, new InlinedElement(inlined));
		}

		public static TextSpanDescriptor Text(this IContainer c, string text)
		{
			var descriptor = new TextDescriptor();
			var span = descriptor.Span(text);
			Put(c, new TextElement(descriptor.Spans));
			return span;
		}

		public static void Text(this IContainer c, Action<TextDescriptor> handler)
		{
			var descriptor = new TextDescriptor();
			handler(descriptor);
			Put(c, new TextElement(descriptor.Spans));
		}
	}
}
