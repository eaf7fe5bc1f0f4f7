using System.Globalization;

namespace At.Dorsazo.WinSight.Export;

/// <summary>
/// ISO-8601 date formats for export metadata and report rows. Export helpers use
/// invariant formatting for stability.
/// </summary>
public static class ReportDates
{
    public const string DateFormat = "yyyy-MM-dd";
    public const string DateAndTimeFormat = "yyyy-MM-dd HH:mm:ss";

    private const string LegacyDateFormat = "dd-MM-yyyy";
    private const string LegacyDateAndTimeFormat = "dd.MM.yyyy HH:mm:ss";

    /// <summary>
    /// Invariant culture keeps digits and separators fixed on any machine; a null date prints as
    /// Unknown.
    /// </summary>
    public static string Date(DateTime? value) =>
        value?.ToString(DateFormat, CultureInfo.InvariantCulture) ?? "Unknown";

    public static string DateAndTime(DateTime? value) =>
        value?.ToString(DateAndTimeFormat, CultureInfo.InvariantCulture) ?? "Unknown";

    public static string Driver(string version, string date) => version + " (" + date + ")";

    /// <summary>
    /// Upgrades values stored in the legacy date format. Already-upgraded or non-date
    /// values are returned unchanged.
    /// </summary>
    internal static string UpgradeDate(string value)
    {
        // The exact parse fails on ISO values, Unknown or other text, so a second upgrade changes
        // nothing.
        if (!TryParse(value, LegacyDateFormat, out var parsed))
            return value;
        return Date(parsed);
    }

    internal static string UpgradeDateAndTime(string value)
    {
        if (!TryParse(value, LegacyDateAndTimeFormat, out var parsed))
            return value;
        return DateAndTime(parsed);
    }

    /// <summary>
    /// Upgrades driver values stored as <c>{version} (dd-MM-yyyy)</c>.
    /// </summary>
    internal static string UpgradeDriver(string value)
    {
        // The last " (" is used, so a version containing that sequence stays whole. Because the
        // final ')' must come after that '(', the date range is never negative.
        var split = value.LastIndexOf(" (", StringComparison.Ordinal);
        if (split < 0 || !value.EndsWith(')'))
            return value;

        var version = value[..split];
        var datePart = value[(split + 2)..^1];
        return Driver(version, UpgradeDate(datePart));
    }

    /// <summary>
    /// DateTimeStyles.None rejects surrounding whitespace, so padded values are returned unchanged.
    /// </summary>
    private static bool TryParse(string value, string format, out DateTime date) =>
        DateTime.TryParseExact(
            value,
            format,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out date);
}
