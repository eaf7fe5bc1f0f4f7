/*
 * Loads machine information through a SystemInfoSource: basics first on the thread pool, then
 * every extra stage in parallel. As each stage finishes, its result is merged into a fresh clone
 * that replaces Info. A one-slot semaphore serializes full loads and single-check refreshes, and a
 * shared completeness tracker records which stages succeeded and supplies the final LoadStage.
 * Health checks are computed from Info on each read, and ScanAsync wraps a full load and stamps
 * the scan time.
 */
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.ViewModels;

public sealed class HealthViewModel
{
    /// <summary>
    /// Called at the start of each load and refresh, so each gets its own source.
    /// </summary>
    private readonly Func<SystemInfoSource> _createSource;
    private readonly Func<DateTime> _now;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SystemInfoCompleteness _completeness = new();

    public HealthViewModel(Func<SystemInfoSource> createSource, Func<DateTime>? now = null)
    {
        ArgumentNullException.ThrowIfNull(createSource);
        _createSource = createSource;
        // The clock is injectable; it is read only to stamp LastScanAt.
        _now = now ?? (() => DateTime.Now);
    }

    public event Action? InfoChanged;
    public event Action? HealthChanged;

    public MachineInfo? Info { get; private set; }
    public bool IsLoading { get; private set; }
    public bool IsScanning { get; private set; }
    public SystemInfoProgress LoadStage { get; private set; }
    public bool IsComplete => _completeness.IsComplete;

    public DateTime? LastScanAt { get; private set; }
    /// <summary>
    /// Re-evaluated on every read, so callers that need a stable list should keep the result, as
    /// ScanAsync does.
    /// </summary>
    public IReadOnlyList<HealthCheckResult> Checks => SystemHealthService.Evaluate(Info);

    /// <summary>
    /// Collects system data progressively. The basic inventory is published as soon
    /// as it is available; slower stages are merged immediately
    /// when their background collection finishes.
    /// </summary>
    public async Task LoadAsync()
    {
        // Waits instead of skipping, so a load queued behind a refresh still runs afterwards.
        await _gate.WaitAsync();
        try
        {
            IsLoading = true;
            _completeness.Reset();
            var source = _createSource();
            LoadStage = SystemInfoProgress.Basics;
            InfoChanged?.Invoke();
            var basics = await Task.Run(source.CollectBasics);
            Info = basics;
            var pending = new List<SystemInfoStage>(source.Stages);
            // LoadStage shows the first stage in source order that has not finished yet.
            LoadStage = pending[0].Progress;
            InfoChanged?.Invoke();
            // All stages start at once, keyed by their task so that a finished task can be mapped
            // back to its stage.
            var running = source.Stages.ToDictionary(stage => RunStageAsync(stage, basics));
            while (running.Count > 0)
            {
                // Stages are handled in completion order, not list order.
                var completed = await Task.WhenAny(running.Keys);
                var stage = running[completed];
                running.Remove(completed);
                pending.Remove(stage);
                // The task has already completed, so awaiting only unwraps it; RunStageAsync
                // returns null instead of throwing.
                var loaded = await completed;
                _completeness.Record(stage.Progress, loaded is not null);
                if (loaded is not null && Info is not null)
                {
                    // Merges into a copy and then swaps it in, so a reader holding the old Info
                    // never sees a half-applied merge.
                    var next = Info.Clone();
                    stage.Merge(next, loaded);
                    Info = next;
                }
                if (pending.Count > 0)
                {
                    LoadStage = pending[0].Progress;
                    InfoChanged?.Invoke();
                }
            }
            // After the last stage, the tracker decides between complete and incomplete status.
            LoadStage = _completeness.Status;
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Progressive system information collection failed", exception);
            // A failure in basics or in the stage loop marks the basics as not collected.
            _completeness.Record(SystemInfoProgress.Basics, false);
            LoadStage = SystemInfoProgress.Incomplete;
        }
        finally
        {
            IsLoading = false;
            _gate.Release();
            // Raised after the gate is released, so handlers can start another load without
            // waiting on this one.
            InfoChanged?.Invoke();
        }
    }

    /// <summary>
    /// Each failing stage is logged and yields null, so one broken stage does not stop the others.
    /// </summary>
    private static async Task<MachineInfo?> RunStageAsync(SystemInfoStage stage, MachineInfo basics)
    {
        try
        {
            return await Task.Run(() =>
            {
                // Each stage works on its own clone, so later stages never
                // observe earlier ones partially applied.
                var loaded = basics.Clone();
                stage.Load(loaded);
                return loaded;
            });
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning($"System information stage '{stage.Progress}' failed: {exception.Message}");
            return null;
        }
    }

    public async Task<IReadOnlyList<HealthCheckResult>?> ScanAsync()
    {
        // Returns null when a scan is already running, which tells callers apart from an empty
        // result.
        if (IsScanning)
        {
            return null;
        }

        IsScanning = true;
        HealthChanged?.Invoke();
        try
        {
            await LoadAsync();
            // Checks are evaluated once, after the load has finished.
            var checks = Checks;
            LastScanAt = _now();
            return checks;
        }
        finally
        {
            IsScanning = false;
            HealthChanged?.Invoke();
        }
    }

    public async Task RefreshCheckAsync(HealthCheckId check)
    {
        await _gate.WaitAsync();
        try
        {
            var source = _createSource();
            // Captured inside the gate; if no info exists yet, basics are collected first on the
            // worker thread.
            var current = Info;
            IsLoading = true;
            LoadStage = HealthCheckRefresh.Progress(check);
            HealthChanged?.Invoke();
            Info = await Task.Run(() =>
            {
                // Works on a clone, so Info is replaced rather than mutated in place.
                var reloaded = (current ?? source.CollectBasics()).Clone();
                source.Reload(reloaded, check);
                return reloaded;
            });
            // After a single-check refresh, the last full scan time no longer describes Info, so
            // it is cleared.
            LastScanAt = null;
            _completeness.Record(HealthCheckRefresh.Stages(check), true);
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning($"Health check refresh '{check}' failed: {exception.Message}");
            _completeness.Record(HealthCheckRefresh.Stages(check), false);
        }
        finally
        {
            IsLoading = false;
            // Status comes from the tracker whether the refresh succeeded or not.
            LoadStage = _completeness.Status;
            _gate.Release();
            HealthChanged?.Invoke();
        }
    }
}

/// <summary>All probes needed to load and refresh one health page.</summary>
public sealed record SystemInfoSource(
    Func<MachineInfo> CollectBasics,
    IReadOnlyList<SystemInfoStage> Stages,
    Action<MachineInfo, HealthCheckId> Reload)
{
    public static SystemInfoSource Create()
    {
        // One service instance backs basics, all stages and every reload from this source.
        var service = new SystemInfoService();
        return new SystemInfoSource(
            service.CollectBasics,
            SystemInfoStage.CreateAll(service),
            (info, check) => HealthCheckRefresh.Load(service, info, check));
    }
}
