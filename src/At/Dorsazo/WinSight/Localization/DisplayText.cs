/*
 * Turns model values into localized, user-facing strings. Small key builders form resource keys by
 * appending an enum member's name to a fixed prefix. The public methods pass those keys to Loc.T
 * for a plain lookup, or to Loc.F when values must be formatted in. Free-text values from
 * collected machine data go through DisplayValues.Translate with a ValueDomain, and missing values
 * fall back to the "Common_Unknown" entry.
 */
using System.Globalization;
using At.Dorsazo.WinSight.Export;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Repair;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.Localization;

/// <summary>
/// Pairs a raw string with the domain it must be translated in; Health unwraps these arguments
/// before formatting.
/// </summary>
public sealed record DisplayValue(ValueDomain Domain, string Raw);

public static class DisplayText
{
    /// <summary>
    /// Keys come from enum member names, so a HealthCheckId member named Foo looks up
    /// "HealthTitle_Foo"; renaming a member changes which resource is read.
    /// </summary>
    internal static string HealthTitleKey(HealthCheckId id) => $"HealthTitle_{id}";

    internal static string HealthLabelKey(HealthSeverity severity) => $"HealthLabel_{severity}";

    internal static string HealthOverallKey(HealthSeverity severity) => $"HealthOverall_{severity}";

    internal static string HealthTextKey(HealthTextCode code) => $"HealthText_{code}";

    internal static string SignalKey(DiagnosticSignalCode code) => $"Signal_{code}";

    internal static string LoadKey(LoadLevel level) => $"Load_{level}";

    internal static string StageKey(DiagnosticStage stage) => $"DiagnosticStage_{stage}";

    internal static string SystemInfoKey(SystemInfoProgress progress) => $"SystemInfoProgress_{progress}";

    internal static string ProbeKey(ProbeSubject subject, ProbeState state) =>
        $"Probe_{subject}_{state}";

    internal static string ReportErrorKey(ReportLoadError error) => $"ReportError_{error}";

    public static string ReportError(ReportLoadError error) => Loc.T(ReportErrorKey(error));

    public static string HealthTitle(HealthCheckId id) => Loc.T(HealthTitleKey(id));

    public static string HealthLabel(HealthSeverity severity) => Loc.T(HealthLabelKey(severity));

    public static string HealthOverall(HealthSeverity severity) => Loc.T(HealthOverallKey(severity));

    /// <summary>
    /// ActionNeeded is shown with the Attention label here; every other severity keeps its own
    /// label.
    /// </summary>
    public static string DiagnosticSeverity(HealthSeverity severity) =>
        HealthLabel(severity == HealthSeverity.ActionNeeded
            ? HealthSeverity.Attention
            : severity);

    /// <summary>
    /// Each DisplayValue argument is translated in its own domain, and every other argument reaches
    /// Loc.F unchanged.
    /// </summary>
    public static string Health(HealthText text) => Loc.F(
        HealthTextKey(text.Code),
        text.Args.Select(argument => argument is DisplayValue value
            ? DisplayValues.Translate(value)
            : argument).ToArray());

    /// <summary>
    /// Unlike Health, signal arguments are passed through without translation.
    /// </summary>
    public static string Signal(DiagnosticSignal signal) => Loc.F(SignalKey(signal.Code), signal.Args);

    public static string Load(LoadLevel level) => Loc.T(LoadKey(level));

    public static string Stage(DiagnosticStage stage) => Loc.T(StageKey(stage));

    public static string SystemInfo(SystemInfoProgress progress) => Loc.T(SystemInfoKey(progress));

    public static string ProbeNotice(ProbeSubject subject, ProbeState state) =>
        Loc.T(ProbeKey(subject, state));

    public static string DeviceError(int code)
    {
        // Codes outside the known set share one generic entry with the number formatted in, so
        // only known codes need a "DeviceError_{code}" resource.
        if (!AdvancedDiagnosticsService.KnownDeviceErrorCodes.Contains(code))
            return Loc.F("DeviceError_Other", code);
        return Loc.T($"DeviceError_{code}");
    }

    /// <summary>
    /// Null, empty or whitespace input shows as unknown; anything else is translated in the
    /// catch-all domain.
    /// </summary>
    public static string Value(string? value) => string.IsNullOrWhiteSpace(value)
        ? Loc.T("Common_Unknown")
        : DisplayValues.Translate(ValueDomain.Any, value);

    /// <summary>
    /// "d" is the culture's short date pattern and "G" (below) adds the time; a null value shows as
    /// unknown.
    /// </summary>
    public static string Date(DateTime? value) => value?.ToString(
        "d", CultureInfo.CurrentCulture) ?? Loc.T("Common_Unknown");

    public static string DateAndTime(DateTime? value) => value?.ToString(
        "G", CultureInfo.CurrentCulture) ?? Loc.T("Common_Unknown");

    public static string Cpu(MachineInfo info) => Value(MachineSummaryFormatter.Cpu(info));

    public static string Ram(MachineInfo info) => Value(MachineSummaryFormatter.Ram(info));

    public static string SystemDisk(MachineInfo info, string systemDrive)
    {
        // With no matching disk the text is unknown; otherwise total then free GB fill the summary
        // pattern.
        var disk = MachineSummaryFormatter.FindSystemDisk(info, systemDrive);
        return disk == null
            ? Loc.T("Common_Unknown")
            : Loc.F("Summary_Disk", disk.TotalGB, disk.FreeGB);
    }

    public static string Activation(string? activation, string? description, string? keySuffix)
    {
        // A null activation is translated as the literal "Unknown" before the description is
        // attached; the key suffix is added only when it is not blank.
        var text = MachineSummaryFormatter.WithDescription(
            DisplayValues.Translate(ValueDomain.Activation, activation ?? "Unknown"),
            description);
        return string.IsNullOrWhiteSpace(keySuffix)
            ? text
            : Loc.F("Summary_ActivationSuffix", text, keySuffix);
    }

    public static string Battery(string? percent, string? state, bool includeState = true)
    {
        var translatedState = state == null
            ? null
            : DisplayValues.Translate(ValueDomain.Battery, state);
        var formatted = BatteryFormatter.Format(percent, state, false);
        // The formatter's English no-battery text is matched exactly and swapped for the localized
        // entry, so this check depends on that exact string.
        if (formatted == "No battery detected") return Loc.T("Summary_NoBattery");
        return !includeState || string.IsNullOrWhiteSpace(translatedState)
            ? formatted
            : formatted + " - " + translatedState;
    }

    public static DiskLifeRow DiskLife(DiskLifeRow row) => new(
        row.Disk == "Disk" ? Loc.T("Column_Disk") : row.Disk,
        DisplayValues.Translate(ValueDomain.Disk, row.Used),
        DiskLifeStatus(row.Life));

    private static string DiskLifeStatus(string life)
    {
        // For "87% (Healthy)", the match is at index 2, "87%" is kept and "Healthy" is translated
        // in the Health domain, giving "87% (…)". Any other shape is translated whole in the Disk
        // domain.
        var prefixIndex = life.IndexOf("% (", StringComparison.Ordinal);
        return prefixIndex >= 0 && life.EndsWith(')')
            ? life[..(prefixIndex + 1)] + " (" + DisplayValues.Translate(
                ValueDomain.Health, life[(prefixIndex + 3)..^1]) + ")"
            : DisplayValues.Translate(ValueDomain.Disk, life);
    }
}
