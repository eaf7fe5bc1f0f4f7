// Stand-in for QuestPDF, written for this project: page sizes and colours by name; the drawing is handed on to PdfSharpCore.
namespace QuestPDF.Helpers;

/// <summary>A page size in points (1/72 inch).</summary>
public readonly record struct PageSize(float Width, float Height);

public static class PageSizes
{
    /// <summary>210 x 297 mm.</summary>
    public static readonly PageSize A4 = new(595.28f, 841.89f);
}

public static class Colors
{
    public static class Grey
    {
        public const string Darken1 = "#757575";
    }
}
