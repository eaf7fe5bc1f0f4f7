using System.Globalization;
using System.Resources;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.Localization;

// The catalog holds English and German. Resolution is per call, against the
// currently selected language.
public static class Loc
{
    private static readonly CultureInfo GermanCulture = CultureInfo.GetCultureInfo("de");

    public static UiLanguage Language { get; set; } = UiLanguage.English;

    internal static ResourceManager Resources { get; } =
        new("At.Dorsazo.WinSight.Localization.Strings", typeof(Loc).Assembly);

    /// <summary>
    /// English reads the invariant culture, so it is served from the neutral resources.
    /// </summary>
    internal static CultureInfo CultureOf(UiLanguage language) =>
        language == UiLanguage.German ? GermanCulture : CultureInfo.InvariantCulture;

    public static string T(string key) => Get(key, Language);

    /// <summary>
    /// The arguments are formatted with the thread's current culture, not the selected language.
    /// Formatting always runs, so a text with literal braces needs arguments that fit it.
    /// </summary>
    public static string F(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);

    // English text regardless of the selected language, so an export written from a
    // German UI still carries the English wording.
    public static string English(string key, params object?[] args)
    {
        var format = Get(key, UiLanguage.English);
        // With no arguments the text is returned as is, so literal braces in it cannot cause a
        // FormatException.
        return args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args);
    }

    // One place resolves a key, so the EN/DE parity test proves exactly what the shell
    // and every view serve — a second path would let a drift between them slip past.
    public static string Get(string key, UiLanguage language)
    {
        var text = Resources.GetString(key, CultureOf(language));
        // A missing key shows the key itself rather than an empty cell, and the gap is logged.
        if (text is null)
        {
            DiagnosticsLog.Warning($"Missing UI string '{key}'.");
            return key;
        }
        return text;
    }

    // The preference is a persisted string that may be missing or hand-edited; unknown
    // values mean English.
    public static UiLanguage FromPreference(string? value) =>
        value?.Trim().StartsWith("Deutsch", StringComparison.OrdinalIgnoreCase) == true
            ? UiLanguage.German
            : UiLanguage.English;

    /// <summary>
    /// Writes "Deutsch", which FromPreference matches by prefix.
    /// </summary>
    public static string ToPreference(UiLanguage language) =>
        language == UiLanguage.German ? "Deutsch" : "English";
}
