// Stand-in for QuestPDF, written for this project: the fluent calls that build a document; GeneratePdf lays it out and hands the pages to PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> pages = new();

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(new DocumentContainer(document.pages));
        return document;
    }

    public void GeneratePdf(string filePath)
    {
        using var file = File.Create(filePath);
        GeneratePdf(file);
    }

    /// <summary>Writes the PDF to <paramref name="stream"/> and leaves it open.</summary>
    public void GeneratePdf(Stream stream)
    {
        if (Settings.License == null)
            throw new InvalidOperationException("Set QuestPDF.Settings.License before generating a document.");
        FontFiles.Install();
        using var pdf = new PdfDocument();
        foreach (var page in pages)
            Render(pdf, page);
        pdf.Save(stream, false);
    }

    /// <summary>Adds pages until the content is all placed; header and footer go on every page.</summary>
    private static void Render(PdfDocument pdf, PageDescriptor page)
    {
        Element? content = page.ContentSlot;
        while (content != null)
        {
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
            pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
            using var gfx = XGraphics.FromPdfPage(pdfPage);
            var c = new RenderContext(gfx, page.Style);
            double m = page.PageMargin, width = page.PageSize.Width - 2 * m, bottom = page.PageSize.Height - m;

            var headerHeight = page.HeaderSlot.FullHeight(c, width);
            page.HeaderSlot.Draw(c, m, m, width, headerHeight);
            var footerHeight = page.FooterSlot.FullHeight(c, width);
            page.FooterSlot.Draw(c, m, bottom - footerHeight, width, footerHeight);

            var space = bottom - footerHeight - (m + headerHeight);
            var fit = content.Measure(c, width, space);
            // A block that cannot place anything even on an empty page makes this stub throw
            // InvalidOperationException, while QuestPDF reports that case with its own
            // DocumentLayoutException.
            if (fit.Rest == content)
                throw new InvalidOperationException("The document content does not fit on an empty page.");
            content.Draw(c, m, m + headerHeight, width, fit.Height);
            content = fit.Rest;
        }
    }

    private sealed class DocumentContainer(List<PageDescriptor> pages) : IDocumentContainer
    {
        public List<PageDescriptor> Pages { get; } = pages;
    }

    internal static void AddPage(IDocumentContainer container, PageDescriptor page) =>
        ((DocumentContainer)container).Pages.Add(page);
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float PageMargin { get; private set; }
    internal TextStyle Style { get; private set; } = new();
    internal Slot HeaderSlot { get; } = new();
    internal Slot ContentSlot { get; } = new();
    internal Slot FooterSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;

    public void Margin(float value) => PageMargin = value;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);

    public IContainer Header() => HeaderSlot;

    public IContainer Content() => ContentSlot;

    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    internal List<Element> Items { get; } = new();

    public IContainer Item()
    {
        var slot = new Slot();
        Items.Add(slot);
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal TableElement Table { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Table.Columns));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

    public IContainer Cell() => TableCellDescriptor.Add(Table.Cells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<float> columns;

    internal TableColumnsDefinitionDescriptor(List<float> columns) => this.columns = columns;

    public void RelativeColumn(float size = 1) => columns.Add(size);
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> cells;

    internal TableCellDescriptor(List<Slot> cells) => this.cells = cells;

    public IContainer Cell() => Add(cells);

    internal static IContainer Add(List<Slot> cells)
    {
        var slot = new Slot();
        cells.Add(slot);
        return slot;
    }
}

public sealed class TextDescriptor
{
    internal TextBlock Block { get; } = new();

    public TextSpanDescriptor Span(string? text)
    {
        var span = new TextSpan(text ?? "");
        Block.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly TextSpan span;

    internal TextSpanDescriptor(TextSpan span) => this.span = span;

    public TextSpanDescriptor FontSize(float size) => Set(span.Style with { Size = size });

    /// <summary>
    /// SemiBold picks the bold face here, since this stub's style knows only bold or regular, while
    /// QuestPDF sets weight 600, which is lighter than bold.
    /// </summary>
    public TextSpanDescriptor SemiBold() => Set(span.Style with { Bold = true });

    public TextSpanDescriptor FontColor(string color) => Set(span.Style with { Color = color });

    private TextSpanDescriptor Set(TextStyle style)
    {
        span.Style = style;
        return this;
    }
}

public static class DocumentExtensions
{
    public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        Document.AddPage(container, page);
    }
}

public static class ContainerExtensions
{
    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Put(container, new ColumnElement(column.Items));
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Put(container, table.Table);
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var descriptor = new TextDescriptor();
        Put(container, descriptor.Block);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Put(container, descriptor.Block);
    }

    public static IContainer PaddingTop(this IContainer container, float value) => Wrap(container, new Box { PadTop = value });

    public static IContainer PaddingVertical(this IContainer container, float value) =>
        Wrap(container, new Box { PadTop = value, PadBottom = value });

    public static IContainer PaddingHorizontal(this IContainer container, float value) =>
        Wrap(container, new Box { PadLeft = value, PadRight = value });

    public static IContainer AlignRight(this IContainer container) => Wrap(container, new Box { AlignRight = true });

    public static IContainer Border(this IContainer container, float value) =>
        Wrap(container, new Box { BorderLeft = value, BorderTop = value, BorderRight = value, BorderBottom = value });

    public static IContainer BorderBottom(this IContainer container, float value) => Wrap(container, new Box { BorderBottom = value });

    public static IContainer Background(this IContainer container, string color) => Wrap(container, new Box { Background = color });

    /// <summary>Colours the border set just before it, as in <c>.Border(1).BorderColor(...)</c>.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        // This stub throws unless the container is the box that a Border or BorderBottom call just
        // returned, while QuestPDF accepts BorderColor on any container.
        if (container is not Box box)
            throw new InvalidOperationException("BorderColor must follow Border or BorderBottom.");
        box.BorderColor = color;
        return box;
    }

    private static IContainer Wrap(IContainer container, Box box)
    {
        Put(container, box);
        return box;
    }

    private static void Put(IContainer container, Element element) => ((Slot)container).Put(element);
}
