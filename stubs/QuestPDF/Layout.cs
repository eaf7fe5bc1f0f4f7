// Stand-in for QuestPDF, written for this project: the layout elements (boxes, columns, tables) that measure, break across pages and draw through PdfSharpCore.
using System.Globalization;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

/// <summary>
/// What part of an element fits: the height it takes and what is left for the next page (null when
/// all of it fits). <c>Rest</c> being the element itself means nothing of it fits.
/// </summary>
internal readonly record struct Fit(double Height, Element? Rest);

/// <summary>One page's drawing surface plus the page's default text style and a font cache.</summary>
internal sealed class RenderContext(XGraphics gfx, TextStyle defaults)
{
    private static readonly TextStyle Base = new() { Size = 12, Bold = false, Color = "#000000" };
    private readonly Dictionary<(double, bool), XFont> fonts = new();

    public XGraphics Gfx { get; } = gfx;
    public TextStyle Default { get; } = defaults.Over(Base);

    public XFont Font(TextStyle style)
    {
        var key = ((double)style.Size!.Value, style.Bold == true);
        if (!fonts.TryGetValue(key, out var font))
        {
            font = new XFont(FontFiles.Family, key.Item1, key.Item2 ? XFontStyle.Bold : XFontStyle.Regular,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
            fonts[key] = font;
        }
        return font;
    }

    /// <summary>Reads "#RRGGBB" or "#AARRGGBB".</summary>
    public static XColor Color(string hex)
    {
        var v = uint.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (hex.TrimStart('#').Length <= 6)
            v |= 0xFF000000;
        return XColor.FromArgb((int)(v >> 24), (int)(v >> 16) & 0xFF, (int)(v >> 8) & 0xFF, (int)v & 0xFF);
    }
}

internal abstract class Element
{
    public const double Eps = 0.01;

    /// <summary>How much of this element fits into <paramref name="space"/> at this width.</summary>
    public abstract Fit Measure(RenderContext c, double width, double space);

    /// <summary>
    /// Draws the part that fits into a box of this height (the same part <see cref="Measure"/>
    /// reports for that space); boxes with a background or border fill the whole height.
    /// </summary>
    public abstract void Draw(RenderContext c, double x, double y, double width, double height);

    /// <summary>The width the element needs when it may take up to <paramref name="width"/>.</summary>
    public virtual double NaturalWidth(RenderContext c, double width) => width;

    public double FullHeight(RenderContext c, double width) => Measure(c, width, double.PositiveInfinity).Height;
}

/// <summary>An <see cref="IContainer"/> holding at most one element; empty, it takes no room.</summary>
internal class Slot : Element, IContainer
{
    public Element? Child { get; set; }

    public void Put(Element element)
    {
        if (Child != null)
            throw new InvalidOperationException("This container already holds an element.");
        Child = element;
    }

    public override Fit Measure(RenderContext c, double width, double space)
    {
        if (Child == null)
            return new Fit(0, null);
        var fit = Child.Measure(c, width, space);
        return fit.Rest == Child ? new Fit(0, this) : fit;
    }

    public override void Draw(RenderContext c, double x, double y, double width, double height) =>
        Child?.Draw(c, x, y, width, height);

    public override double NaturalWidth(RenderContext c, double width) => Child?.NaturalWidth(c, width) ?? 0;
}

/// <summary>Padding, border, background and right alignment around one child.</summary>
internal sealed class Box : Slot
{
    public double PadLeft, PadTop, PadRight, PadBottom;
    public double BorderLeft, BorderTop, BorderRight, BorderBottom;
    public string BorderColor = "#000000";
    public string? Background;
    public bool AlignRight;

    private double PadX => PadLeft + PadRight;
    private double PadY => PadTop + PadBottom;

    public override Fit Measure(RenderContext c, double width, double space)
    {
        var inner = Child?.Measure(c, width - PadX, space - PadY) ?? new Fit(0, null);
        if ((Child != null && inner.Rest == Child) || inner.Height + PadY > space + Eps)
            return new Fit(0, this);
        if (inner.Rest == null)
            return new Fit(inner.Height + PadY, null);
        var rest = (Box)MemberwiseClone();
        rest.Child = inner.Rest;
        return new Fit(inner.Height + PadY, rest);
    }

    public override void Draw(RenderContext c, double x, double y, double width, double height)
    {
        if (Background != null)
            c.Gfx.DrawRectangle(new XSolidBrush(RenderContext.Color(Background)), x, y, width, height);
        if (Child != null)
        {
            double cx = x + PadLeft, cw = width - PadX;
            if (AlignRight)
            {
                var natural = Math.Min(cw, Child.NaturalWidth(c, cw));
                cx += cw - natural;
                cw = natural;
            }
            Child.Draw(c, cx, y + PadTop, cw, height - PadY);
        }
        // Borders sit centred on the box's edges, so neighbouring cells share one line.
        var color = RenderContext.Color(BorderColor);
        Line(c, color, BorderTop, x, y, x + width, y);
        Line(c, color, BorderBottom, x, y + height, x + width, y + height);
        Line(c, color, BorderLeft, x, y, x, y + height);
        Line(c, color, BorderRight, x + width, y, x + width, y + height);
    }

    public override double NaturalWidth(RenderContext c, double width) =>
        AlignRight ? width : base.NaturalWidth(c, width - PadX) + PadX;

    private static void Line(RenderContext c, XColor color, double w, double x1, double y1, double x2, double y2)
    {
        if (w > 0)
            c.Gfx.DrawLine(new XPen(color, w), x1, y1, x2, y2);
    }
}

/// <summary>Items stacked top to bottom; breaks between items, or inside one that can break.</summary>
internal sealed class ColumnElement(List<Element> items) : Element
{
    public List<Element> Items { get; } = items;

    public override Fit Measure(RenderContext c, double width, double space)
    {
        double used = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var fit = Items[i].Measure(c, width, space - used);
            if (fit.Rest == Items[i])
                return i == 0 ? new Fit(0, this) : new Fit(used, new ColumnElement(Items.Skip(i).ToList()));
            used += fit.Height;
            if (fit.Rest != null)
                return new Fit(used, new ColumnElement(Items.Skip(i + 1).Prepend(fit.Rest).ToList()));
        }
        return new Fit(used, null);
    }

    public override void Draw(RenderContext c, double x, double y, double width, double height)
    {
        double used = 0;
        foreach (var item in Items)
        {
            var fit = item.Measure(c, width, height - used);
            if (fit.Rest == item)
                return;
            item.Draw(c, x, y + used, width, fit.Height);
            used += fit.Height;
            if (fit.Rest != null)
                return;
        }
    }
}

/// <summary>
/// Cells filled left to right into relative columns; a row is as tall as its tallest cell. Header
/// rows repeat on every page. Rows move whole to the next page; a row that does not fit where a
/// page's part of the table starts is split inside its cells.
/// </summary>
internal sealed class TableElement : Element
{
    public List<float> Columns { get; } = new();
    public List<Slot> HeaderCells { get; } = new();
    public List<Slot> Cells { get; } = new();
    private int start;
    private Element?[]? carry; // what is left of row `start`, when it was split on the page before

    private int RowCount(List<Slot> cells) => (cells.Count + Columns.Count - 1) / Columns.Count;

    private double[] Widths(double width)
    {
        var total = Columns.Sum();
        return Columns.Select(col => width * col / total).ToArray();
    }

    private Element?[] Row(List<Slot> cells, int row, bool body) =>
        body && row == start && carry != null
            ? carry
            : Enumerable.Range(row * Columns.Count, Columns.Count).Select(i => i < cells.Count ? cells[i] : null).ToArray();

    private static double RowHeight(RenderContext c, Element?[] row, double[] widths) =>
        row.Select((cell, i) => cell?.FullHeight(c, widths[i]) ?? 0).DefaultIfEmpty(0).Max();

    private double HeaderHeight(RenderContext c, double[] widths) =>
        Enumerable.Range(0, RowCount(HeaderCells)).Sum(r => RowHeight(c, Row(HeaderCells, r, false), widths));

    public override Fit Measure(RenderContext c, double width, double space)
    {
        if (Columns.Count == 0)
            return new Fit(0, null);
        var widths = Widths(width);
        var used = HeaderHeight(c, widths);
        var rows = RowCount(Cells);
        var r = start;
        for (; r < rows; r++)
        {
            var h = RowHeight(c, Row(Cells, r, true), widths);
            if (used + h <= space + Eps)
            {
                used += h;
                continue;
            }
            if (r > start)
                break;
            // The first row here does not fit: place what fits of each cell, carry the rest on.
            var cells = Row(Cells, r, true);
            var rest = new Element?[cells.Length];
            var progress = false;
            for (var i = 0; i < cells.Length; i++)
            {
                var fit = cells[i]?.Measure(c, widths[i], space - used) ?? new Fit(0, null);
                progress |= fit.Rest != cells[i];
                rest[i] = fit.Rest;
            }
            if (!progress)
                return new Fit(0, this);
            return new Fit(space, new TableElement(this, r, rest));
        }
        if (used > space + Eps)
            return new Fit(0, this);
        return new Fit(used, r < rows ? new TableElement(this, r, null) : null);
    }

    public override void Draw(RenderContext c, double x, double y, double width, double height)
    {
        if (Columns.Count == 0)
            return;
        var widths = Widths(width);
        double used = 0;
        for (var r = 0; r < RowCount(HeaderCells); r++)
            used += DrawRow(c, Row(HeaderCells, r, false), widths, x, y + used, null);
        for (var r = start; r < RowCount(Cells); r++)
        {
            var cells = Row(Cells, r, true);
            var h = RowHeight(c, cells, widths);
            if (used + h > height + Eps)
            {
                if (r == start)
                    DrawRow(c, cells, widths, x, y + used, height - used);
                return;
            }
            used += DrawRow(c, cells, widths, x, y + used, h);
        }
    }

    private static double DrawRow(RenderContext c, Element?[] cells, double[] widths, double x, double y, double? height)
    {
        var h = height ?? RowHeight(c, cells, widths);
        for (var i = 0; i < cells.Length; i++)
        {
            cells[i]?.Draw(c, x, y, widths[i], h);
            x += widths[i];
        }
        return h;
    }

    public TableElement()
    {
    }

    private TableElement(TableElement from, int start, Element?[]? carry)
    {
        Columns.AddRange(from.Columns);
        HeaderCells.AddRange(from.HeaderCells);
        Cells.AddRange(from.Cells);
        this.start = start;
        this.carry = carry;
    }
}
