/*
 * Turns collected machine facts into six health check results: storage, updates, pending reboot,
 * activation, critical events and firewall. Each result carries a severity, a summary and a
 * recommendation, both as text codes with arguments, and the app page to open. Evaluate is the
 * entry point: a null info yields six Unknown "loading" results that point to Home. Otherwise each
 * evaluator reads its own fact and falls back to an Unknown result when that fact is missing.
 * OverallSeverity then folds any set of results into the single worst severity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using At.Dorsazo.WinSight.Export;
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Models;

namespace At.Dorsazo.WinSight.Services;

/// <summary>
/// Keeps a text code together with its format arguments exactly as passed, so the wording can be
/// resolved later through localization.
/// </summary>
public sealed record HealthText(HealthTextCode Code, params object[] Args);

public sealed record HealthCheckResult(
    HealthCheckId Id,
    HealthSeverity Severity,
    HealthText Summary,
    HealthText Recommendation,
    AppPage TargetPage);

/// <summary>
/// Evaluates the health checks from collected machine facts. A fact that is
/// unavailable is reported as unknown rather than good.
/// </summary>
public static class SystemHealthService
{
    /// <summary>
    /// Resolves the drive from SystemDrive.Current; the internal overload below lets a caller
    /// supply the drive string directly.
    /// </summary>
    public static IReadOnlyList<HealthCheckResult> Evaluate(MachineInfo? info) => Evaluate(info, SystemDrive.Current);

    /// <summary>
    /// Both branches return results in the same fixed order, so a consumer can rely on position as
    /// well as Id.
    /// </summary>
    internal static IReadOnlyList<HealthCheckResult> Evaluate(MachineInfo? info, string systemDrive)
    {
        if (info == null)
        {
            return new[]
            {
                Unknown(HealthCheckId.Storage, HealthTextCode.StorageLoading, AppPage.Home),
                Unknown(HealthCheckId.Updates, HealthTextCode.UpdatesLoading, AppPage.Home),
                Unknown(HealthCheckId.Reboot, HealthTextCode.RebootLoading, AppPage.Home),
                Unknown(HealthCheckId.Activation, HealthTextCode.ActivationLoading, AppPage.Home),
                Unknown(HealthCheckId.Events, HealthTextCode.EventsLoading, AppPage.Home),
                Unknown(HealthCheckId.Firewall, HealthTextCode.FirewallLoading, AppPage.Home)
            };
        }

        return new[]
        {
            EvaluateStorage(info, SystemDrive.Resolve(systemDrive)),
            EvaluateUpdates(info),
            EvaluatePendingReboot(info),
            EvaluateActivation(info),
            EvaluateCriticalEvents(info),
            EvaluateFirewall(info)
        };
    }

    /// <summary>
    /// An empty sequence yields Good.
    /// </summary>
    public static HealthSeverity OverallSeverity(IEnumerable<HealthCheckResult> checks) =>
        Worst(checks.Select(check => check.Severity));

    /// <summary>
    /// Ranks ActionNeeded over Attention over Unknown over Good, so one missing fact never hides a
    /// real problem. For example, {Good, Unknown, Attention} gives Attention. ToList enumerates the
    /// input only once.
    /// </summary>
    public static HealthSeverity Worst(IEnumerable<HealthSeverity> severities)
    {
        var values = severities.ToList();
        if (values.Contains(HealthSeverity.ActionNeeded)) return HealthSeverity.ActionNeeded;
        if (values.Contains(HealthSeverity.Attention)) return HealthSeverity.Attention;
        if (values.Contains(HealthSeverity.Unknown)) return HealthSeverity.Unknown;
        return HealthSeverity.Good;
    }

    private static HealthCheckResult EvaluateStorage(MachineInfo info, string systemDriveId)
    {
        var disk = MachineSummaryFormatter.FindSystemDisk(info, systemDriveId);
        // Rejecting a TotalGB of zero or less keeps the percentage below from dividing by zero.
        if (disk == null || disk.TotalGB <= 0)
            return Unknown(HealthCheckId.Storage, HealthTextCode.SystemDriveUnavailable, AppPage.System);

        // The percentage feeds both severity bands and the summary text, which takes free, total
        // and percent as its arguments.
        var freePercent = disk.FreeGB / disk.TotalGB * 100;
        var summary = Text(HealthTextCode.StorageFree, disk.FreeGB, disk.TotalGB, freePercent);

        HealthCheckResult Result(HealthSeverity severity, HealthText recommendation) =>
            new(HealthCheckId.Storage, severity, summary, recommendation, AppPage.System);

        // Friendly/safety band: under 10 GB free, or under 2% free while less
        // than 20 GB remains.
        if (disk.FreeGB < 10 || (freePercent < 2 && disk.FreeGB < 20))
        {
            return Result(HealthSeverity.ActionNeeded,
                Text(HealthTextCode.StorageFreeUpSoon, disk.UsedGB, disk.TotalGB, disk.FreeGB));
        }

        // Routine attention band: under 25 GB free, or under 10% free while
        // less than 100 GB remains.
        if (disk.FreeGB < 25 || (freePercent < 10 && disk.FreeGB < 100))
        {
            return Result(HealthSeverity.Attention,
                Text(HealthTextCode.StorageGettingLow, disk.UsedGB, disk.TotalGB, disk.FreeGB));
        }

        return Result(HealthSeverity.Good, Text(HealthTextCode.StorageNoAction));
    }

    private static HealthCheckResult EvaluateUpdates(MachineInfo info)
    {
        if (info.LastWindowsUpdate is not DateTime lastUpdate)
            return Unknown(HealthCheckId.Updates, HealthTextCode.UpdateDateUnavailable, AppPage.Repair);

        // Compares calendar dates only, so the time of day is ignored. A last-update date in the
        // future is clamped to 0 and reads as "today".
        var days = Math.Max(0, (DateTime.Today - lastUpdate.Date).Days);
        var summary = days switch
        {
            0 => Text(HealthTextCode.UpdatedToday),
            1 => Text(HealthTextCode.UpdatedYesterday, days),
            _ => Text(HealthTextCode.UpdatedDaysAgo, days)
        };

        HealthCheckResult Result(HealthSeverity severity, HealthTextCode recommendation) =>
            new(HealthCheckId.Updates, severity, summary, Text(recommendation),
                AppPage.Repair);

        // Both thresholds are strict. Exactly 90 days gives Attention and 91 gives ActionNeeded;
        // 45 days is still Good.
        if (days > 90) return Result(HealthSeverity.ActionNeeded, HealthTextCode.UpdatesResolveFailures);
        if (days > 45) return Result(HealthSeverity.Attention, HealthTextCode.UpdatesCheckWhenConvenient);
        return Result(HealthSeverity.Good, HealthTextCode.UpdatesRecent);
    }

    private static HealthCheckResult EvaluatePendingReboot(MachineInfo info)
    {
        if (info.PendingReboot == null)
            return Unknown(HealthCheckId.Reboot, HealthTextCode.RebootStatusUnavailable, AppPage.Home);

        // PendingReboot is nullable, so it is compared with true explicitly after the null case
        // has been handled above.
        return info.PendingReboot == true
            ? Check(HealthCheckId.Reboot, HealthSeverity.Attention, HealthTextCode.RebootPending,
                HealthTextCode.RebootWhenConvenient, AppPage.Home)
            : Check(HealthCheckId.Reboot, HealthSeverity.Good, HealthTextCode.RebootNone,
                HealthTextCode.RebootNotRequired, AppPage.Home);
    }

    private static HealthCheckResult EvaluateActivation(MachineInfo info)
    {
        // A literal "Unknown" (in any case) is treated the same as a missing value.
        if (string.IsNullOrWhiteSpace(info.Activation) ||
            info.Activation.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return Unknown(HealthCheckId.Activation, HealthTextCode.ActivationUnavailable, AppPage.Windows);
        }

        if (info.Activation.Equals("Activated", StringComparison.OrdinalIgnoreCase))
        {
            return Check(HealthCheckId.Activation, HealthSeverity.Good, HealthTextCode.WindowsActivated,
                HealthTextCode.NoActivationAction, AppPage.Windows);
        }

        // Any state other than Activated counts as ActionNeeded. The raw state is passed wrapped
        // in a DisplayValue tagged with the activation domain.
        return new HealthCheckResult(
            HealthCheckId.Activation,
            HealthSeverity.ActionNeeded,
            Text(HealthTextCode.ActivationState, new DisplayValue(ValueDomain.Activation, info.Activation)),
            Text(HealthTextCode.ReviewActivation),
            AppPage.Windows);
    }

    private static HealthCheckResult EvaluateCriticalEvents(MachineInfo info)
    {
        if (info.CriticalEventCount7Days == null)
            return Unknown(HealthCheckId.Events, HealthTextCode.EventsUnavailable, AppPage.Repair);

        // Counts map to bands as follows: 3 or more gives ActionNeeded, 1 to 2 gives Attention,
        // and anything else, including negative values, gives Good.
        var count = info.CriticalEventCount7Days.Value;
        if (count >= 3)
        {
            return new HealthCheckResult(
                HealthCheckId.Events,
                HealthSeverity.ActionNeeded,
                Text(HealthTextCode.CriticalEvents, count),
                Text(HealthTextCode.ReviewRecurringFailures),
                AppPage.Repair);
        }

        if (count > 0)
        {
            // Only a count of exactly 1 uses the singular text; 2 falls back to the plural.
            var code = count == 1 ? HealthTextCode.CriticalEvent : HealthTextCode.CriticalEvents;
            return new HealthCheckResult(
                HealthCheckId.Events,
                HealthSeverity.Attention,
                Text(code, count),
                Text(HealthTextCode.ReviewEventIfProblems),
                AppPage.Repair);
        }

        return Check(HealthCheckId.Events, HealthSeverity.Good, HealthTextCode.NoCriticalEvents,
            HealthTextCode.NoEventAction, AppPage.Repair);
    }

    private static HealthCheckResult EvaluateFirewall(MachineInfo info)
    {
        if (info.FirewallEnabled == null)
            return Unknown(HealthCheckId.Firewall, HealthTextCode.FirewallUnavailable, AppPage.Home);

        // A disabled firewall is rated Attention, not ActionNeeded.
        return info.FirewallEnabled == false
            ? Check(HealthCheckId.Firewall, HealthSeverity.Attention, HealthTextCode.FirewallDisabled,
                HealthTextCode.ReviewFirewall, AppPage.Home)
            : Check(HealthCheckId.Firewall, HealthSeverity.Good, HealthTextCode.FirewallEnabled,
                HealthTextCode.FirewallNoAction, AppPage.Home);
    }

    private static HealthText Text(HealthTextCode code, params object[] args) => new(code, args);

    /// <summary>
    /// Builds a result whose summary and recommendation carry no arguments.
    /// </summary>
    private static HealthCheckResult Check(HealthCheckId id, HealthSeverity severity, HealthTextCode summary,
        HealthTextCode recommendation, AppPage targetPage) =>
        new(id, severity, Text(summary), Text(recommendation), targetPage);

    /// <summary>
    /// Every Unknown result pairs its summary with the same refresh recommendation. The target page
    /// defaults to Home.
    /// </summary>
    private static HealthCheckResult Unknown(HealthCheckId id, HealthTextCode summary,
        AppPage targetPage = AppPage.Home) =>
        Check(id, HealthSeverity.Unknown, summary, HealthTextCode.RefreshIfUnavailable, targetPage);
}
