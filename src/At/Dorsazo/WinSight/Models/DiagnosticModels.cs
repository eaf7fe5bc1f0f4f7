/*
 * Immutable record types that carry diagnostic data: a per-area probe status, progress updates, a
 * performance sample whose nullable fields may be absent, and single event-log and driver-issue
 * entries.
 */
namespace At.Dorsazo.WinSight.Models;

/// <summary>
/// Properties are init-only, so each is set in an object initializer; any property left out keeps
/// the default ProbeState value.
/// </summary>
public sealed record DiagnosticProbeStatus
{
    public ProbeState EventLogs { get; init; }
    public ProbeState Drivers { get; init; }
    public ProbeState StartupItems { get; init; }
    public ProbeState Storage { get; init; }
    public ProbeState Network { get; init; }
    public ProbeState Services { get; init; }
}

public sealed record DiagnosticProgress(int Percent, DiagnosticStage Stage);

public sealed record PerformanceSnapshot(
    double? CpuPercent,
    double? MemoryUsedPercent,
    double? MemoryUsedGiB,
    double? MemoryTotalGiB,
    double? DiskActivePercent,
    double? DiskReadWriteMBps,
    int ProcessCount,
    string? TopMemoryProcess,
    double? TopMemoryProcessMiB);

/// <summary>
/// IsCritical is false unless a caller passes it.
/// </summary>
public sealed record DiagnosticEventItem(DateTime Time, string Level, string Log, string? Source, int EventId, string? Message, bool IsCritical = false);

public sealed record DriverIssueItem(string Name, string? DeviceClass, int ErrorCode, string ErrorText, string Status, string? DeviceId);
