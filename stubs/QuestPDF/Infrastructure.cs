// Stand-in for QuestPDF, written for this project: the settings and base types the report writers use; the drawing is handed on to PdfSharpCore.
namespace QuestPDF
{
    using QuestPDF.Infrastructure;

    public static class Settings
    {
        /// <summary>Must be set before a document is generated, as the callers expect.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community,
    }

    /// <summary>A place that holds one element; the fluent methods fill it.</summary>
    public interface IContainer
    {
    }

    /// <summary>What <c>Document.Create</c> hands to its caller to add pages.</summary>
    public interface IDocumentContainer
    {
    }

    /// <summary>Text size, weight and colour; an unset value falls back to the page's default style.</summary>
    public sealed record TextStyle
    {
        internal float? Size { get; init; }
        internal bool? Bold { get; init; }
        internal string? Color { get; init; }

        public TextStyle FontSize(float size) => this with { Size = size };

        internal TextStyle Over(TextStyle fallback) => new()
        {
            Size = Size ?? fallback.Size,
            Bold = Bold ?? fallback.Bold,
            Color = Color ?? fallback.Color,
        };
    }
}
