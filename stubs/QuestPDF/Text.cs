// Stand-in for QuestPDF, written for this project: text spans wrapped into lines at the available width and drawn through PdfSharpCore.
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

internal sealed class TextSpan(string text)
{
    public string Text { get; } = text;
    public TextStyle Style { get; set; } = new();
}

/// <summary>
/// A paragraph of spans. Lines break at spaces (a word wider than the line breaks between
/// letters) and at "\n"; a block that does not fit breaks between lines onto the next page.
/// </summary>
internal sealed partial class TextBlock : Element
{
    private int firstLine;

    public List<TextSpan> Spans { get; } = new();

    private sealed record Run(string Text, XFont Font, XBrush Brush, double X, double Width);

    private sealed class Line
    {
        public List<Run> Runs { get; } = new();
        public double Width, Height, Ascent;

        public void Grow(XFont font)
        {
            Height = Math.Max(Height, font.GetHeight());
            Ascent = Math.Max(Ascent, font.Size * font.CellAscent / font.FontFamily.GetEmHeight(font.Style));
        }
    }

    [GeneratedRegex(@"\n|[^\S\n]+|\S+")]
    private static partial Regex Tokens();

    private List<Line> Wrap(RenderContext c, double width)
    {
        var lines = new List<Line> { new() };
        foreach (var span in Spans)
        {
            var style = span.Style.Over(c.Default);
            var font = c.Font(style);
            var brush = new XSolidBrush(RenderContext.Color(style.Color!));
            lines[^1].Grow(font);
            foreach (Match token in Tokens().Matches(span.Text.Replace("\r\n", "\n")))
            {
                var text = token.Value;
                if (text == "\n")
                {
                    lines.Add(new Line());
                    lines[^1].Grow(font);
                    continue;
                }
                var w = c.Gfx.MeasureString(text, font).Width;
                if (char.IsWhiteSpace(text[0]))
                {
                    if (lines[^1].Runs.Count > 0)
                        Add(lines[^1], text, font, brush, w);
                    continue;
                }
                if (lines[^1].Runs.Count > 0 && lines[^1].Width + w > width + Eps)
                    lines.Add(new Line());
                // A word wider than a whole line is cut into pieces that each fill a line.
                while (w > width - lines[^1].Width + Eps && text.Length > 1)
                {
                    var n = 1;
                    while (n < text.Length && c.Gfx.MeasureString(text[..(n + 1)], font).Width <= width - lines[^1].Width + Eps)
                        n++;
                    Add(lines[^1], text[..n], font, brush, c.Gfx.MeasureString(text[..n], font).Width);
                    lines.Add(new Line());
                    text = text[n..];
                    w = c.Gfx.MeasureString(text, font).Width;
                }
                Add(lines[^1], text, font, brush, w);
            }
        }
        foreach (var line in lines)
        {
            // Spaces at the end of a line take no room.
            while (line.Runs.Count > 0 && string.IsNullOrWhiteSpace(line.Runs[^1].Text))
                line.Runs.RemoveAt(line.Runs.Count - 1);
            line.Width = line.Runs.Count > 0 ? line.Runs[^1].X + line.Runs[^1].Width : 0;
        }
        return lines;
    }

    private static void Add(Line line, string text, XFont font, XBrush brush, double width)
    {
        line.Grow(font);
        var last = line.Runs.Count > 0 ? line.Runs[^1] : null;
        if (last != null && last.Font == font && ((XSolidBrush)last.Brush).Color == ((XSolidBrush)brush).Color)
            line.Runs[^1] = last with { Text = last.Text + text, Width = last.Width + width };
        else
            line.Runs.Add(new Run(text, font, brush, line.Width, width));
        line.Width += width;
    }

    public override Fit Measure(RenderContext c, double width, double space)
    {
        var lines = Wrap(c, width);
        double used = 0;
        var n = firstLine;
        while (n < lines.Count && used + lines[n].Height <= space + Eps)
            used += lines[n++].Height;
        if (n == lines.Count)
            return new Fit(used, null);
        return n == firstLine ? new Fit(0, this) : new Fit(used, new TextBlock(this, n));
    }

    public override void Draw(RenderContext c, double x, double y, double width, double height)
    {
        var lines = Wrap(c, width);
        double used = 0;
        for (var n = firstLine; n < lines.Count && used + lines[n].Height <= height + Eps; n++)
        {
            // Each run is drawn from the left edge plus its own offset, because this stub has no
            // text alignment, while QuestPDF's text descriptor also offers centred, right and
            // justified text.
            foreach (var run in lines[n].Runs)
                c.Gfx.DrawString(run.Text, run.Font, run.Brush, x + run.X, y + used + lines[n].Ascent, XStringFormats.BaseLineLeft);
            used += lines[n].Height;
        }
    }

    public override double NaturalWidth(RenderContext c, double width) =>
        Wrap(c, width).Skip(firstLine).Select(l => l.Width).DefaultIfEmpty(0).Max();

    public TextBlock()
    {
    }

    private TextBlock(TextBlock from, int firstLine)
    {
        Spans.AddRange(from.Spans);
        this.firstLine = firstLine;
    }
}
