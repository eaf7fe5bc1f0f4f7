using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using At.Dorsazo.WinSight.Models;

namespace At.Dorsazo.WinSight.Export;

/// <summary>
/// Masks direct account identifiers in diagnostics before export.
/// </summary>
/// <remarks>
/// Device IDs are generalized to their bus/class/vendor/product components; serial numbers and
/// instance names are removed. Windows profile paths, account SIDs, email addresses, MAC and IP
/// addresses, the local user name and the local machine name are replaced by placeholders.
/// </remarks>
public static partial class DiagnosticRedactor
{
    /// <summary>
    /// Text used when a diagnostic value is masked.
    /// </summary>
    public const string Redacted = "[redacted by WinSight]";

    /// <summary>
    /// Placeholder for a Windows user-profile directory.
    /// </summary>
    public const string UserProfilePlaceholder = "<user profile>";

    /// <summary>
    /// Placeholder for a Windows account name.
    /// </summary>
    public const string UserNamePlaceholder = "<user>";

    /// <summary>
    /// Placeholder for the local machine name.
    /// </summary>
    public const string ComputerNamePlaceholder = "<computer>";

    /// <summary>
    /// Placeholder for IPv4 and IPv6 addresses.
    /// </summary>
    public const string IpPlaceholder = "<ip address>";

    /// <summary>
    /// Placeholder for physical/link-layer addresses.
    /// </summary>
    public const string MacPlaceholder = "<mac address>";

    /// <summary>
    /// Placeholder for account-specific security identifiers.
    /// </summary>
    public const string SidPlaceholder = "<sid>";

    /// <summary>
    /// Placeholder for email addresses.
    /// </summary>
    public const string EmailPlaceholder = "<email>";

    private static readonly HashSet<string> SharedProfiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Public", "Default", "Default User", "All Users"
    };

    /// <summary>
    /// Redacts a diagnostic snapshot using the current local user and machine identity.
    /// </summary>
    /// <param name="snapshot">The snapshot to redact.</param>
    /// <returns>A recursively redacted copy of <paramref name="snapshot"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="snapshot"/> is <see langword="null"/>.</exception>
    public static DiagnosticSnapshot Redact(DiagnosticSnapshot snapshot)
        => Redact(snapshot, Environment.UserName, Environment.MachineName, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    /// <summary>
    /// Redacts a diagnostic snapshot using an explicit identity scope.
    /// </summary>
    /// <param name="snapshot">The snapshot to redact.</param>
    /// <param name="userName">The local user name to replace where it appears as a bounded word.</param>
    /// <param name="machineName">The local machine name to replace where it appears as a bounded word.</param>
    /// <param name="userProfilePath">The user-profile path to replace before replacing ordinary identifiers.</param>
    /// <returns>A recursively redacted copy of <paramref name="snapshot"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="snapshot"/> is <see langword="null"/>.</exception>
    public static DiagnosticSnapshot Redact(DiagnosticSnapshot snapshot, string userName, string machineName, string userProfilePath)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        string Scrub(string text) => ScrubIdentifiers(text, userName, machineName, userProfilePath);

        // Network fields are always replaced, whatever they hold; Reliability and Services pass
        // through unchanged.
        return snapshot with
        {
            CapturedAt = snapshot.CapturedAt,
            Performance = snapshot.Performance with { TopMemoryProcess = Scrub(snapshot.Performance.TopMemoryProcess) },
            Errors = [.. snapshot.Errors.Select(item => item with { Source = Scrub(item.Source), Message = Scrub(item.Message) })],
            Warnings = [.. snapshot.Warnings.Select(item => item with { Source = Scrub(item.Source), Message = Scrub(item.Message) })],
            Crashes = [.. snapshot.Crashes.Select(item => item with { Source = Scrub(item.Source), Message = Scrub(item.Message) })],
            DriverIssues = [.. snapshot.DriverIssues.Select(d => d with { Name = Scrub(d.Name), DeviceId = ReduceDeviceId(d.DeviceId) })],
            Reliability = snapshot.Reliability,
            StartupItems = [.. snapshot.StartupItems.Select(s => s with { Name = Scrub(s.Name), Command = Scrub(s.Command) })],
            StorageHealth = [.. snapshot.StorageHealth.Select(d => d with { Name = Scrub(d.Name) })],
            Network = snapshot.Network with { IpAddress = Redacted, Gateway = Redacted, DnsServers = Redacted },
            Services = snapshot.Services,
            ErrorCount7Days = snapshot.ErrorCount7Days,
            WarningCount7Days = snapshot.WarningCount7Days,
            CrashCount7Days = snapshot.CrashCount7Days
        };
    }

    /// <summary>
    /// Masks direct local identifiers within a diagnostic text fragment while retaining component context.
    /// </summary>
    /// <param name="text">The diagnostic text to process.</param>
    /// <param name="userName">The exact local user name to replace.</param>
    /// <param name="machineName">The exact local machine name to replace.</param>
    /// <param name="userProfilePath">The exact user-profile path to replace.</param>
    /// <returns>The text with supported identifiers masked. Unsupported formats are left unchanged.</returns>
    public static string ScrubIdentifiers(string text, string userName, string machineName, string userProfilePath)
    {
        // Null becomes an empty string.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;

        // Trailing separators are trimmed so "C:\Users\bob\" still matches
        // "C:\Users\bob\Documents" and the separator after the placeholder survives.
        string profileRoot = userProfilePath?.TrimEnd('\\', '/');
        if (!string.IsNullOrWhiteSpace(profileRoot))
        {
            // Runs before OtherProfilePattern so the user's own profile becomes one placeholder
            // and not a Users root plus "<user>". The lookahead stops a partial match: with
            // profile "C:\Users\Bob", neither "C:\Users\Bobby" nor "C:\Users\Bob Smith\Desktop" is
            // touched.
            text = Regex.Replace(
                text,
                Regex.Escape(profileRoot) + @"(?![\p{L}\p{N}]|(?: [\p{L}\p{N}.'-]+)+[\\/])",
                UserProfilePlaceholder,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        text = OtherProfilePattern().Replace(text, m => IsSharedProfile(m.Groups["name"].Value)
            ? m.Value
            : m.Groups["root"].Value + UserNamePlaceholder);
        text = EmailPattern().Replace(text, EmailPlaceholder);
        text = AccountSidPattern().Replace(text, SidPlaceholder);
        text = DeviceInstancePathPattern().Replace(text, m => ReduceDeviceId(m.Value));
        text = DeviceInterfacePathPattern().Replace(text, m => ReduceDeviceId(m.Value));
        // MAC addresses are masked before the IPv6 candidate pattern runs, because that pattern
        // also matches colon-separated hex pairs.
        text = MacPattern().Replace(text, MacPlaceholder);
        text = Ipv6CandidatePattern().Replace(text, ReplaceIpv6);
        text = Ipv4Pattern().Replace(text, ReplaceIpv4);
        // User and machine names go last, after every placeholder is in place; ReplaceWord skips
        // matches touching '<' or '>', so a name such as "user" does not rewrite "<user>" itself.
        text = ReplaceWord(text, userName, UserNamePlaceholder);
        return ReplaceWord(text, machineName, ComputerNamePlaceholder);
    }

    /// <summary>
    /// Reduces a device instance path to its bus, device class and vendor/product identifiers.
    /// </summary>
    /// <param name="deviceId">The raw device instance or device class ID.</param>
    /// <returns>An export-safe component string. A value with no exportable prefix returns <see cref="Redacted"/>.</returns>
    public static string ReduceDeviceId(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return string.Empty;

        // Both '\' and '#' split, so instance and interface paths give the bus first and IDs
        // second. Later segments are dropped, e.g. "USB\VID_046D&PID_C52B\5&2A3B" gives
        // "USB\VID_046D&PID_C52B".
        string[] segments = deviceId.Split('\\', '#');
        string bus = segments[0].ToUpperInvariant();

        // Anything without a plain bus token is fully redacted rather than passed through.
        if (!BusPattern().IsMatch(bus)) return Redacted;
        if (segments.Length < 2) return bus;

        var identifiers = HardwareIdPattern().Matches(segments[1])
            .Select(match => match.Value.ToUpperInvariant())
            .ToList();

        return identifiers.Count == 0 ? bus : bus + @"\" + string.Join("&", identifiers);
    }

    private static string ReplaceWord(string text, string value, string replacement)
        => string.IsNullOrWhiteSpace(value)
            ? text
            : Regex.Replace(
                text,
                @"(?<![\p{L}\p{N}<])" + Regex.Escape(value) + @"(?![\p{L}\p{N}>])",
                replacement,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The zone suffix after '%' is dropped only for parsing; the whole match is replaced. The
    /// candidate pattern is loose, so text like "12:30:45" matches but fails parsing and is kept.
    /// "::" and "::1" are kept.
    /// </summary>
    private static string ReplaceIpv6(Match match)
        => IPAddress.TryParse(match.Value.Split('%')[0], out IPAddress? address)
            && address.AddressFamily == AddressFamily.InterNetworkV6
            && !address.Equals(IPAddress.IPv6Any)
            && !address.Equals(IPAddress.IPv6Loopback)
                ? IpPlaceholder
                : match.Value;

    private static string ReplaceIpv4(Match match) => match.Value is "0.0.0.0" or "127.0.0.1" || VersionLabelPattern().IsMatch(match.Result("$`"))
        ? match.Value
        : IpPlaceholder;

    /// <summary>
    /// A captured multi-word name is shared when its first word is, e.g. "Public Documents".
    /// </summary>
    private static bool IsSharedProfile(string name) => SharedProfiles.Contains(name) || SharedProfiles.Contains(name.Split(' ')[0]);
    /// <summary>
    /// The name may be quoted, end at a separator, or span up to three further capitalized words
    /// when followed by end of text, closing punctuation, " (" or " - ".
    /// </summary>
    [GeneratedRegex(@"(?<root>(?:\b[A-Z]:|HarddiskVolume\d+)[\\/]+Users[\\/]+)(?<name>(?<=""[A-Z]:[\\/]+Users[\\/]+)[^\\/:*?""<>|\r\n]+(?="")|(?<='[A-Z]:[\\/]+Users[\\/]+)[^\\/:*?""<>|\r\n']+(?=')|[^\\/:*?""<>|\r\n]+(?=[\\/])|[^\\/:*?""<>|\r\n\s,;'()\[\]]+(?:(?<!\.)(?:[ ](?:(?-i:\p{Lu})\.|(?-i:\p{Lu})(?:[\p{L}\p{M}\p{N}-]|'(?=\p{L}))*)){1,3}(?=[ \t]*(?:$|[\r\n""',;)\]<>|]|\.(?!\w))|[ \t]+(?:\(|[-–—][ \t])))?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OtherProfilePattern();

    [GeneratedRegex(@"[\p{L}\p{N}._%+-]+@(?:[\p{L}\p{N}-]+\.)+\p{L}{2,}")]
    private static partial Regex EmailPattern();

    /// <summary>
    /// Only these authority prefixes are masked; well-known SIDs such as S-1-5-18 are kept.
    /// </summary>
    [GeneratedRegex(@"\bS-1-(?:5-21|12-1)(?:-\d+)+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AccountSidPattern();

    /// <summary>
    /// This pattern is case-sensitive, unlike the interface pattern; a trailing '.' or ':' is left
    /// out so sentence punctuation stays.
    /// </summary>
    [GeneratedRegex(@"\b(?:USB|USBSTOR|USBPRINT|BTH|BTHENUM|BTHLE|BTHLEDEVICE|BTHHFENUM|HID|PCI|SWD|SCSI|STORAGE|HDAUDIO|ACPI|DISPLAY)\\[^\s""',;()]+(?<![.:])")]
    private static partial Regex DeviceInstancePathPattern();

    [GeneratedRegex(@"\b(?:USB|USBSTOR|USBPRINT|BTH|BTHENUM|BTHLE|BTHLEDEVICE|BTHHFENUM|HID|SCSI|STORAGE|DISPLAY)#[^\\\s""',;()]+(?<![.:])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DeviceInterfacePathPattern();
    [GeneratedRegex("^[A-Z0-9_]{1,20}$")]
    private static partial Regex BusPattern();

    [GeneratedRegex(@"(?<![A-Za-z0-9])(?:(?:VID|PID|DEV)_[0-9A-F]{4}|VEN_[A-Z0-9]{3,4}|(?:VID|PID)&(?:[0-9A-F]{8}|[0-9A-F]{4}))(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HardwareIdPattern();

    /// <summary>
    /// One separator is used throughout, and the outer lookarounds reject runs longer than six
    /// pairs.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9A-Fa-f]|(?<![0-9A-Za-z])[0-9A-Fa-f]{2}[:-])[0-9A-Fa-f]{2}(?<separator>[:-])(?:[0-9A-Fa-f]{2}\k<separator>){4}[0-9A-Fa-f]{2}(?![0-9A-Fa-f]|[:-][0-9A-Fa-f]{2})")]
    private static partial Regex MacPattern();

    [GeneratedRegex(@"(?<![\w.]|(?<!\w)[0-9A-Fa-f]{1,4}:)(?:[0-9A-Fa-f]{0,4}:){2,7}(?:(?:\d{1,3}\.){3}\d{1,3}|[0-9A-Fa-f]{1,4})?(?:%\w+)?(?!\w|:[0-9A-Fa-f])")]
    private static partial Regex Ipv6CandidatePattern();

    /// <summary>
    /// Each octet is limited to 0–255, and the boundaries reject longer dotted runs, so "1.2.3.4.5"
    /// is left whole.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.])(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)(?!\d|\.\d)")]
    private static partial Regex Ipv4Pattern();
    [GeneratedRegex(@"(?:\bv|version|\bver\.)[""']?\s*[:=]?\s*[""']?\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VersionLabelPattern();
}
