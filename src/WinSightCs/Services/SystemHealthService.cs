/*
 * Turns one MachineInfo snapshot into six plain-language checks: storage, update age, pending
 * restart, activation, critical events and firewall. Evaluate calls one evaluator per check. Each
 * evaluator falls back to the shared Unknown helper when its input is missing or unreadable.
 * OverallSeverity then reduces any list of results to a single worst-case severity. All members
 * are static and share no state.
 */
using System.Globalization;
using WinSightCs.Models;
using At.Dorsazo.WinSight.Services;

namespace WinSightCs.Services;

/// <summary>
/// Key identifies the check, and TargetPage is the page key that the recommendation points to, such
/// as "home", "system", "repair" or "windows".
/// </summary>
public sealed record HealthCheckResult(
    string Key,
    string Title,
    HealthSeverity Severity,
    string Summary,
    string Recommendation,
    string TargetPage);

/// <summary>
/// Builds a plain-English health report from data WinSight already collects.
/// This deliberately avoids opaque scores: each item is a concrete signal with a clear next step.
/// </summary>
public static class SystemHealthService
{
    /// <summary>
    /// Returns six results with the same keys in the same order whether or not info is null. When
    /// info is null, every placeholder points to "home". When info is present, each evaluator's own
    /// Unknown result keeps its check-specific page.
    /// </summary>
    public static IReadOnlyList<HealthCheckResult> Evaluate(MachineInfo? info)
    {
        if (info is null)
        {
            return new[]
            {
                Unknown("storage", "Storage", "Storage information is still loading.", "home"),
                Unknown("updates", "Windows Update", "Update history is still loading.", "home"),
                Unknown("reboot", "Pending restart", "Restart status is still loading.", "home"),
                Unknown("activation", "Activation", "Activation status is still loading.", "home"),
                Unknown("events", "Critical events", "Event history is still loading.", "home"),
                Unknown("firewall", "Windows Firewall", "Firewall status is still loading.", "home"),
            };
        }

        return new[]
        {
            EvaluateStorage(info),
            EvaluateUpdates(info),
            EvaluatePendingReboot(info),
            EvaluateActivation(info),
            EvaluateCriticalEvents(info),
            EvaluateFirewall(info),
        };
    }

    /// <summary>
    /// Ranks ActionNeeded above Attention above Unknown above Good. One Attention among Unknowns
    /// therefore yields Attention, while a single Unknown among Goods yields Unknown. An empty
    /// sequence yields Good. ToList stops the source from being enumerated up to three times.
    /// </summary>
    public static HealthSeverity OverallSeverity(IEnumerable<HealthCheckResult> checks)
    {
        var list = checks.ToList();
        if (list.Any(check => check.Severity == HealthSeverity.ActionNeeded))
            return HealthSeverity.ActionNeeded;
        if (list.Any(check => check.Severity == HealthSeverity.Attention))
            return HealthSeverity.Attention;
        if (list.Any(check => check.Severity == HealthSeverity.Unknown))
            return HealthSeverity.Unknown;
        return HealthSeverity.Good;
    }

    private static HealthCheckResult EvaluateStorage(MachineInfo info)
    {
        // Prefers the disk whose Id is "C:" (case-insensitive) and otherwise takes the first
        // listed disk. The result is null only when Disks is empty.
        var drive = info.Disks.FirstOrDefault(d => string.Equals(d.Id, "C:", StringComparison.OrdinalIgnoreCase))
            ?? info.Disks.FirstOrDefault();
        // The TotalGB guard keeps the percentage below from dividing by zero or going negative.
        if (drive is null || drive.TotalGB <= 0)
            return Unknown("storage", "Storage", "System drive space is not available yet.", "system");

        // For example, 30 GB free of 500 GB gives 6.
        var freePercent = drive.FreeGB / drive.TotalGB * 100.0;
        var summary = $"{drive.FreeGB:0.#} GB free of {drive.TotalGB:0.#} GB ({freePercent:0}% free)";

        // Under 10 GB free is always ActionNeeded. The percentage rule catches large drives: 15 GB
        // free of 1000 GB is 1.5% and under 20 GB, so it is also ActionNeeded.
        if (drive.FreeGB < 10 || (freePercent < 2 && drive.FreeGB < 20))
            return new HealthCheckResult(
                "storage",
                "Storage",
                HealthSeverity.ActionNeeded,
                summary,
                $"Free up space on the system drive soon so Windows updates and repairs keep enough working space. ({drive.UsedGB:0.#}/{drive.TotalGB:0.#} GB used • {drive.FreeGB:0.#} GB free)",
                "system");

        // For example, 60 GB free of 1000 GB is 6% and under 100 GB, so it needs Attention. 150 GB
        // free of 2000 GB is 7.5% but has at least 100 GB free, so it is Good.
        if (drive.FreeGB < 25 || (freePercent < 10 && drive.FreeGB < 100))
            return new HealthCheckResult(
                "storage",
                "Storage",
                HealthSeverity.Attention,
                summary,
                $"Free space is getting low. ({drive.UsedGB:0.#}/{drive.TotalGB:0.#} GB used • {drive.FreeGB:0.#} GB free)",
                "system");

        return new HealthCheckResult(
            "storage",
            "Storage",
            HealthSeverity.Good,
            summary,
            "No storage-space action is currently recommended.",
            "system");
    }

    private static HealthCheckResult EvaluateUpdates(MachineInfo info)
    {
        // A missing, "Unknown" or unparseable date gives Unknown, still pointing at the repair
        // page.
        if (!TryParseUpdateDate(info.LastWindowsUpdate, out var lastUpdate))
            return Unknown("updates", "Windows Update", "The last successful update date is not available.", "repair");

        // Counts whole calendar days from the update's date to today. A date in the future clamps
        // to 0 and reads as "updated today".
        var days = Math.Max(0, (DateTime.Today - lastUpdate.Date).Days);
        var summary = days == 0
            ? "Windows was updated today."
            : $"Last installed update: {days} day{(days == 1 ? string.Empty : "s")} ago";

        // 91 or more days is ActionNeeded, 46 to 90 days is Attention, and 45 or fewer is Good.
        if (days > 90)
            return new HealthCheckResult("updates", "Windows Update", HealthSeverity.ActionNeeded, summary,
                "Check Windows Update and resolve update failures before they accumulate.", "repair");
        if (days > 45)
            return new HealthCheckResult("updates", "Windows Update", HealthSeverity.Attention, summary,
                "Check for Windows updates when convenient.", "repair");
        return new HealthCheckResult("updates", "Windows Update", HealthSeverity.Good, summary,
            "Update history looks recent.", "repair");
    }

    private static HealthCheckResult EvaluatePendingReboot(MachineInfo info)
    {
        // PendingReboot is a nullable flag, so null means the signal could not be read.
        if (info.PendingReboot is null)
            return Unknown("reboot", "Pending restart", "Restart status is not available.", "home");
        if (!info.PendingReboot.Value)
            return new HealthCheckResult("reboot", "Pending restart", HealthSeverity.Good,
                "No pending restart detected.", "No restart is currently required by the checked Windows servicing signals.",
                "home");
        // A pending restart only rises to Attention, never ActionNeeded.
        return new HealthCheckResult("reboot", "Pending restart", HealthSeverity.Attention,
            "Windows reports that a restart is pending.",
            "Restart Windows when convenient so servicing and updates can finish cleanly.", "home");
    }

    private static HealthCheckResult EvaluateActivation(MachineInfo info)
    {
        // The literal text "Unknown" is treated the same as a blank value.
        if (string.IsNullOrWhiteSpace(info.Activation) || info.Activation.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
            return Unknown("activation", "Activation", "Windows activation status is not available.", "windows");
        if (info.Activation.Equals("Activated", StringComparison.OrdinalIgnoreCase))
            return new HealthCheckResult("activation", "Activation", HealthSeverity.Good,
                "Windows is activated.", "No activation action is required.", "windows");
        // Any other non-empty status text is shown verbatim as the summary and marked
        // ActionNeeded.
        return new HealthCheckResult("activation", "Activation", HealthSeverity.ActionNeeded, info.Activation,
            "Open Windows information and review the activation/licensing details.", "windows");
    }

    private static HealthCheckResult EvaluateCriticalEvents(MachineInfo info)
    {
        if (info.CriticalEventCount7Days is null)
            return Unknown("events", "Critical events", "Recent critical System events are not available.", "repair");
        var count = info.CriticalEventCount7Days.Value;
        // Three or more events is ActionNeeded and one or two is Attention. Zero, or any negative
        // count, falls through to Good.
        if (count >= 3)
            return new HealthCheckResult(
                "events",
                "Critical events",
                HealthSeverity.ActionNeeded,
                $"{count} critical System events in the last 7 days.",
                "Review diagnostics and the Windows event details for recurring failures.",
                "repair");
        if (count > 0)
            return new HealthCheckResult(
                "events",
                "Critical events",
                HealthSeverity.Attention,
                $"{count} critical System event{(count == 1 ? string.Empty : "s")} in the last 7 days.",
                "Review the event if you noticed crashes, unexpected restarts or hardware problems.",
                "repair");
        return new HealthCheckResult("events", "Critical events", HealthSeverity.Good,
            "No critical System events found in the last 7 days.",
            "No event-log action is currently recommended.", "repair");
    }

    private static HealthCheckResult EvaluateFirewall(MachineInfo info)
    {
        if (info.FirewallEnabled is null)
            return Unknown("firewall", "Windows Firewall", "Firewall status is not available.", "home");
        // A disabled firewall is only Attention, since the recommendation allows for a third-party
        // firewall.
        if (!info.FirewallEnabled.Value)
            return new HealthCheckResult("firewall", "Windows Firewall", HealthSeverity.Attention,
                "Windows Firewall is disabled for one or more profiles.",
                "Review your firewall configuration, especially if no third-party firewall is installed.", "home");
        return new HealthCheckResult("firewall", "Windows Firewall", HealthSeverity.Good,
            "Windows Firewall is enabled for all checked profiles.", "No firewall action is currently recommended.",
            "home");
    }

    /// <summary>
    /// Every unknown result carries the same refresh recommendation. TargetPage defaults to "home".
    /// </summary>
    private static HealthCheckResult Unknown(string key, string title, string summary, string targetPage = "home")
        => new(key, title, HealthSeverity.Unknown, summary, "Refresh this check if the value remains unavailable.", targetPage);

    private static bool TryParseUpdateDate(string? value, out DateTime date)
    {
        // The out parameter must be assigned before the early return.
        date = default;
        if (string.IsNullOrWhiteSpace(value) || value.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
            return false;

        // The dash and dot forms are day-first and the slash forms are month-first. So
        // "01-02-2024" parses as 1 February, while "03/04/2024" parses as 4 March.
        string[] formats =
        {
            "dd-MM-yyyy",
            "dd.MM.yyyy",
            "yyyy-MM-dd",
            "M/d/yyyy",
            "MM/dd/yyyy",
        };

        // The exact invariant-culture formats are tried first, on the trimmed value. Only if none
        // matches does a current-culture parse of the raw value run, so results from that fallback
        // can differ between machines. If both fail, date stays at its default and false is
        // returned.
        return DateTime.TryParseExact(
                   value.Trim(), formats, CultureInfo.InvariantCulture,
                   DateTimeStyles.AllowWhiteSpaces, out date)
               || DateTime.TryParse(
                   value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out date);
    }
}
