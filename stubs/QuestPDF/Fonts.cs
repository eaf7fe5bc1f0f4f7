// Stand-in for QuestPDF, written for this project: picks the font files that PdfSharpCore, which draws the pages, embeds.
using PdfSharpCore.Fonts;

namespace QuestPDF.Drawing;

/// <summary>
/// Gives PdfSharpCore one regular and one bold TrueType file: the first pair found among a few
/// well-known places (Windows fonts folder, Debian's fonts-dejavu-core and fonts-liberation, macOS).
/// </summary>
internal sealed class FontFiles : IFontResolver
{
    internal const string Family = "Report Sans";
    private static readonly object Gate = new();
    private readonly string regular;
    private readonly string bold;

    private FontFiles(string regular, string bold)
    {
        this.regular = regular;
        this.bold = bold;
    }

    public string DefaultFontName => Family;

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
        new(isBold ? bold : regular);

    public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);

    /// <summary>Makes this the resolver PdfSharpCore uses, once per process.</summary>
    internal static void Install()
    {
        lock (Gate)
        {
            if (GlobalFontSettings.FontResolver is FontFiles)
                return;
            foreach (var (r, b) in Candidates())
            {
                if (File.Exists(r) && File.Exists(b))
                {
                    GlobalFontSettings.FontResolver = new FontFiles(r, b);
                    return;
                }
            }
            throw new FileNotFoundException(
                "No TrueType font for the PDF report was found: install fonts-dejavu-core (Debian) or check the Windows fonts folder.");
        }
    }

    private static IEnumerable<(string Regular, string Bold)> Candidates()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (string.IsNullOrEmpty(windows) && Environment.GetEnvironmentVariable("WINDIR") is { Length: > 0 } winDir)
            windows = Path.Combine(winDir, "Fonts");
        if (!string.IsNullOrEmpty(windows))
        {
            yield return (Path.Combine(windows, "arial.ttf"), Path.Combine(windows, "arialbd.ttf"));
            yield return (Path.Combine(windows, "segoeui.ttf"), Path.Combine(windows, "segoeuib.ttf"));
            yield return (Path.Combine(windows, "calibri.ttf"), Path.Combine(windows, "calibrib.ttf"));
        }
        yield return ("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf");
        yield return ("/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf");
        yield return ("/System/Library/Fonts/Supplemental/Arial.ttf", "/System/Library/Fonts/Supplemental/Arial Bold.ttf");
        yield return ("/Library/Fonts/Arial.ttf", "/Library/Fonts/Arial Bold.ttf");
    }
}
