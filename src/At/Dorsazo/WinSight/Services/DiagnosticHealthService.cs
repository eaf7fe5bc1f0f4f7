/*
 * Turns a DiagnosticSnapshot into per-area health signals and one overall severity, and writes
 * snapshots as JSON with those verdicts attached. Evaluate runs six independent evaluators:
 * performance, crashes, drivers, event log, storage and services. Each returns a DiagnosticSignal,
 * and SystemHealthService.Worst folds the six severities into the overall one. Concrete evidence
 * of a problem gives Attention even when its probe was incomplete. Good needs complete evidence:
 * an Available probe state, or, for performance, all three metrics present. Anything else is
 * Unknown. ToJson reuses Evaluate, and it blanks the snapshot fields that their probe state cannot
 * back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using At.Dorsazo.WinSight.Models;

namespace At.Dorsazo.WinSight.Services;

public static class DiagnosticHealthService
{
    /// <summary>
    /// EvaluateServices reports Good only when every name here appears in the service list in the
    /// Running state, matched case-insensitively. A core service that is missing from the list
    /// gives Unknown, not Attention.
    /// </summary>
    public static IReadOnlyList<string> CoreServiceNames { get; } =
    [
        "RpcSs",
        "EventLog",
        "Winmgmt"
    ];

    /// <summary>
    /// Matched case-insensitively against each comma-separated OperationalStatus token and against
    /// Health. A single hit makes the disk Attention, which is why both short and long spellings of
    /// a state are listed.
    /// </summary>
    private static readonly string[] BadDiskStates =
    [
        "Warning", "Unhealthy", "Pred Fail", "Predictive failure", "Degraded",
        "Error", "NonRecover", "Non-recoverable error", "Stressed", "Lost Comm",
        "Lost communication", "No Contact"
    ];

    /// <summary>
    /// Checked only against Health, never against the OperationalStatus tokens.
    /// </summary>
    private static readonly string[] GoodDiskStates = ["Healthy", "Good", "OK"];
    /// <summary>
    /// Compared with &gt;=, so 14 errors in seven days on a complete log is still Good, while 15 is
    /// Attention.
    /// </summary>
    public const int ErrorAttentionThreshold = 15;

    public static DiagnosticHealthSummary Evaluate(DiagnosticSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var performance = EvaluatePerformance(snapshot.Performance);
        var crashes = EvaluateCrashes(snapshot);
        var drivers = EvaluateDrivers(snapshot);
        var events = EvaluateEventLog(snapshot);
        var storage = EvaluateStorage(snapshot.StorageHealth, snapshot.Probes.Storage);
        var services = EvaluateServices(snapshot.Services, snapshot.Probes.Services);
        // Worst picks the most severe of the six area severities.
        var overall = SystemHealthService.Worst([
            performance.Severity,
            crashes.Severity,
            drivers.Severity,
            events.Severity,
            storage.Severity,
            services.Severity
        ]);

        return new DiagnosticHealthSummary(
            overall,
            performance,
            crashes,
            drivers,
            events,
            storage,
            services);
    }

    /// <summary>
    /// Every severity other than Good and Unknown shows as "Attention".
    /// </summary>
    public static string SeverityLabel(HealthSeverity severity) => severity switch
    {
        HealthSeverity.Good => "Good",
        HealthSeverity.Unknown => "Unknown",
        _ => "Attention"
    };

    /// <summary>
    /// A zero from a partial probe does not prove absence, so Partial with 0 shows "Unknown".
    /// Partial with 3 shows "3 (incomplete)", and Available with 0 shows "0".
    /// </summary>
    public static string FormatCount(int count, ProbeState state) => state switch
    {
        ProbeState.Available => count.ToString(),
        ProbeState.Partial when count > 0 => $"{count} (incomplete)",
        _ => "Unknown"
    };

    /// <summary>Formats a percent, surfacing an unsupported metric as its own value.</summary>
    public static string FormatPercent(double? value) =>
        value is { } percent ? $"{percent:0}%" : "Unknown";

    /// <summary>Classifies a percent into the load levels.</summary>
    public static LoadLevel DescribeLoad(double? percent, double elevated, double high) =>
        percent is null ? LoadLevel.Unknown
        : percent >= high ? LoadLevel.High
        : percent >= elevated ? LoadLevel.Elevated
        : LoadLevel.Normal;

    /// <summary>
    /// Only the status "Connected", in any case, is Good, and "Unknown" is Unknown. Every other
    /// text, including an empty one, is Attention.
    /// </summary>
    public static HealthSeverity ClassifyNetwork(NetworkHealthSnapshot network) =>
        network.Status.Equals("Connected", StringComparison.OrdinalIgnoreCase)
            ? HealthSeverity.Good
            : network.Status.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                ? HealthSeverity.Unknown
                : HealthSeverity.Attention;

    /// <summary>
    /// A service that is not expected to run always passes. Otherwise only the state "Running"
    /// passes.
    /// </summary>
    public static bool IsRunningAsExpected(ServiceHealthItem service) =>
        !service.ExpectedRunning
        || service.State.Equals("Running", StringComparison.OrdinalIgnoreCase);

    public static HealthSeverity ClassifyDisk(StorageHealthItem disk)
    {
        // For example, an OperationalStatus of "OK, Degraded" splits into "OK" and "Degraded", and
        // the trimmed Health is appended. "Degraded" matches a bad state, so the disk is Attention
        // whatever its Health says.
        var states = disk.OperationalStatus.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Append(disk.Health.Trim());
        if (states.Any(state => BadDiskStates.Contains(state, StringComparer.OrdinalIgnoreCase)))
            return HealthSeverity.Attention;
        // With no bad token, a Health of "Healthy" gives Good, while an empty or unrecognized
        // Health gives Unknown.
        return GoodDiskStates.Contains(disk.Health.Trim(), StringComparer.OrdinalIgnoreCase)
            ? HealthSeverity.Good
            : HealthSeverity.Unknown;
    }

    public static DiagnosticSignal EvaluateStorage(IReadOnlyList<StorageHealthItem> disks, ProbeState state)
    {
        var classified = disks.Select(ClassifyDisk).ToList();
        var problems = classified.Count(severity => severity == HealthSeverity.Attention);
        // Problem disks win regardless of probe state and carry their count.
        if (problems > 0)
            return new DiagnosticSignal(HealthSeverity.Attention, DiagnosticSignalCode.DiskIssues, problems);
        // Good needs an Available probe, at least one disk and no disk left Unknown. An empty list
        // is Unknown.
        return state != ProbeState.Available || classified.Count == 0
            || classified.Contains(HealthSeverity.Unknown)
                ? new DiagnosticSignal(HealthSeverity.Unknown, DiagnosticSignalCode.Unknown)
                : new DiagnosticSignal(HealthSeverity.Good, DiagnosticSignalCode.NoIssues);
    }

    /// <summary>
    /// A service that is expected to run is counted only when its state is known and is not
    /// Running. "Stopped" counts, but "Unknown" does not.
    /// </summary>
    public static int CountServiceProblems(IReadOnlyList<ServiceHealthItem> services) =>
        services.Count(service => service.ExpectedRunning
            && !service.State.Equals("Running", StringComparison.OrdinalIgnoreCase)
            && !service.State.Equals("Unknown", StringComparison.OrdinalIgnoreCase));

    public static DiagnosticSignal EvaluateServices(IReadOnlyList<ServiceHealthItem> services, ProbeState state)
    {
        var problems = CountServiceProblems(services);
        if (problems > 0)
            return new DiagnosticSignal(HealthSeverity.Attention, DiagnosticSignalCode.CoreServiceIssues, problems);
        // Good also requires each core name to be present and Running, whether or not the list
        // marks it as ExpectedRunning.
        return state == ProbeState.Available && CoreServiceNames.All(name => services.Any(service =>
                service.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && service.State.Equals("Running", StringComparison.OrdinalIgnoreCase)))
            ? new DiagnosticSignal(HealthSeverity.Good, DiagnosticSignalCode.NoIssues)
            : new DiagnosticSignal(HealthSeverity.Unknown, DiagnosticSignalCode.Unknown);
    }

    public static string ToJson(DiagnosticSnapshot snapshot)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };
        // The snapshot is serialized to a mutable node so that unproven fields can be overwritten
        // before the final text is produced.
        var node = JsonSerializer.SerializeToNode(snapshot, options)!.AsObject();
        var probes = snapshot.Probes;
        NullIfUnproven(node, probes.EventLogs, snapshot.ErrorCount7Days, nameof(DiagnosticSnapshot.ErrorCount7Days), "Errors");
        NullIfUnproven(node, probes.EventLogs, snapshot.WarningCount7Days, nameof(DiagnosticSnapshot.WarningCount7Days), "Warnings");
        NullIfUnproven(node, probes.EventLogs, snapshot.CrashCount7Days, nameof(DiagnosticSnapshot.CrashCount7Days), "Crashes");
        // The evidence is the total of all daily counts, so a partial probe keeps the reliability
        // series only if some day recorded an event.
        NullIfUnproven(node, probes.EventLogs,
            snapshot.Reliability.Sum(day => day.Crashes + day.Errors + day.Warnings),
            nameof(DiagnosticSnapshot.Reliability));
        NullIfUnproven(node, probes.Drivers, snapshot.DriverIssues.Count, nameof(DiagnosticSnapshot.DriverIssues));
        NullIfUnproven(node, probes.StartupItems, snapshot.StartupItems.Count, nameof(DiagnosticSnapshot.StartupItems));
        NullIfUnproven(node, probes.Storage, snapshot.StorageHealth.Count, nameof(DiagnosticSnapshot.StorageHealth));
        NullIfUnproven(node, probes.Services, snapshot.Services.Count, nameof(DiagnosticSnapshot.Services));
        // Health is computed from the snapshot object, not from the edited node, so the nulled
        // fields do not change the verdicts.
        var health = Evaluate(snapshot);
        node["Health"] = new JsonObject
        {
            ["Overall"] = health.Overall.ToString(),
            ["Performance"] = health.Performance.Severity.ToString(),
            ["Crashes"] = health.Crashes.Severity.ToString(),
            ["Drivers"] = health.Drivers.Severity.ToString(),
            ["EventLog"] = health.EventLog.Severity.ToString(),
            ["Storage"] = health.Storage.Severity.ToString(),
            ["Services"] = health.Services.Severity.ToString()
        };
        // The same options are reused so that the added Health object is indented like the rest.
        return node.ToJsonString(options);
    }

    private static void NullIfUnproven(
        JsonObject root,
        ProbeState state,
        int evidence,
        params string[] properties)
    {
        // Available always keeps the fields, and Partial keeps them only with positive evidence.
        // For example, a Partial drivers probe with 0 issues nulls DriverIssues, while one with 2
        // issues keeps it. Any other state sets every listed property to null.
        if (state == ProbeState.Available
            || (state == ProbeState.Partial && evidence > 0)) return;
        foreach (var property in properties) root[property] = null;
    }

    private static DiagnosticSignal EvaluatePerformance(PerformanceSnapshot performance)
    {
        // A null metric compares false in these lifted comparisons, so a missing value can never
        // raise HighLoad. For example, CPU at 92 gives Attention even if the disk metric is null.
        if (performance.CpuPercent >= 90 || performance.MemoryUsedPercent >= 90
            || performance.DiskActivePercent >= 95)
            return new DiagnosticSignal(HealthSeverity.Attention, DiagnosticSignalCode.HighLoad);

        // Without High load, Good needs all three metrics. One missing metric makes the result
        // Unknown.
        return performance.CpuPercent is not null && performance.MemoryUsedPercent is not null
            && performance.DiskActivePercent is not null
                ? new DiagnosticSignal(HealthSeverity.Good, DiagnosticSignalCode.LooksNormal)
                : new DiagnosticSignal(HealthSeverity.Unknown, DiagnosticSignalCode.Unknown);
    }

    private static DiagnosticSignal EvaluateCrashes(DiagnosticSnapshot snapshot)
    {
        // Any recorded crash is Attention regardless of how complete the event-log probe was.
        if (snapshot.CrashCount7Days > 0)
            return new DiagnosticSignal(HealthSeverity.Attention, DiagnosticSignalCode.CrashesDetected, snapshot.CrashCount7Days);

        return snapshot.Probes.EventLogs != ProbeState.Available
            ? new DiagnosticSignal(HealthSeverity.Unknown, DiagnosticSignalCode.Unknown)
            : new DiagnosticSignal(HealthSeverity.Good, DiagnosticSignalCode.NoneDetected);
    }

    private static DiagnosticSignal EvaluateDrivers(DiagnosticSnapshot snapshot)
    {
        if (snapshot.DriverIssues.Count > 0)
            return new DiagnosticSignal(HealthSeverity.Attention, DiagnosticSignalCode.DriverIssues, snapshot.DriverIssues.Count);

        return snapshot.Probes.Drivers != ProbeState.Available
            ? new DiagnosticSignal(HealthSeverity.Unknown, DiagnosticSignalCode.Unknown)
            : new DiagnosticSignal(HealthSeverity.Good, DiagnosticSignalCode.NoIssues);
    }

    private static DiagnosticSignal EvaluateEventLog(DiagnosticSnapshot snapshot)
    {
        var complete = snapshot.Probes.EventLogs == ProbeState.Available;
        // An incomplete log with no errors and no warnings proves nothing, so it is Unknown.
        if (!complete && snapshot.ErrorCount7Days == 0 && snapshot.WarningCount7Days == 0)
            return new DiagnosticSignal(HealthSeverity.Unknown, DiagnosticSignalCode.Unknown);

        // An incomplete log that has some warnings but fewer errors than the threshold falls
        // through to Unknown here. For example, Partial with 0 errors and 5 warnings gives Unknown
        // with the CleanErrorLog code and the counts 0 and 5.
        var severity = snapshot.ErrorCount7Days >= ErrorAttentionThreshold ? HealthSeverity.Attention
            : complete ? HealthSeverity.Good
            : HealthSeverity.Unknown;
        // ErrorsFound is used only for Attention. Good and Unknown both carry CleanErrorLog along
        // with the raw counts.
        return new DiagnosticSignal(severity,
            severity == HealthSeverity.Attention ? DiagnosticSignalCode.ErrorsFound : DiagnosticSignalCode.CleanErrorLog,
            snapshot.ErrorCount7Days, snapshot.WarningCount7Days);
    }
}
