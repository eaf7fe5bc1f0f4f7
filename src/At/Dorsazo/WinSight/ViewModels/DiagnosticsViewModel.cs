/*
 * Runs an injected diagnostics scan and keeps the state a view needs to show it: loading,
 * cancelling, failed or cancelled flags, progress, the last snapshot and which sections are
 * expanded. RefreshAsync runs one scan at a time with its own CancellationTokenSource, which
 * Cancel signals through the shared _cancellation field. Progress reports from a scan that has
 * finished or is being cancelled are dropped. Events tell the view what to redraw. Static helpers
 * give the row count for a collapsed section and pick a redacted or unredacted snapshot for
 * sharing.
 */
using At.Dorsazo.WinSight.Export;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.ViewModels;

public sealed class DiagnosticsViewModel
{
    private readonly Func<IProgress<DiagnosticProgress>, CancellationToken, Task<DiagnosticSnapshot>> _scan;
    private readonly HashSet<DiagnosticSection> _expanded = [];
    private CancellationTokenSource? _cancellation;

    public DiagnosticsViewModel(
        Func<IProgress<DiagnosticProgress>, CancellationToken, Task<DiagnosticSnapshot>> scan)
    {
        ArgumentNullException.ThrowIfNull(scan);
        _scan = scan;
    }

    public event Action? Changed;
    public event Action? LoadingChanged;
    public event Action<DiagnosticSection>? SectionChanged;

    public DiagnosticSnapshot? Snapshot { get; private set; }
    public bool IsLoading { get; private set; }
    public bool IsCancelling { get; private set; }
    public bool HasFailed { get; private set; }
    public bool WasCancelled { get; private set; }
    public int ProgressPercent { get; private set; }
    public DiagnosticStage ProgressStage { get; private set; }
    public const DiagnosticStage InitialStage = DiagnosticStage.Preparing;

    /// <summary>
    /// After a failure or cancellation no automatic scan starts, so only a forced RefreshAsync
    /// retries; otherwise it starts a scan only when no snapshot exists yet.
    /// </summary>
    public Task RefreshIfNeverScannedAsync() =>
        HasFailed || WasCancelled ? Task.CompletedTask : RefreshAsync(force: false);

    public async Task RefreshAsync(bool force)
    {
        // A running scan is never doubled, and a non-forced call reuses any existing snapshot.
        if (IsLoading || (!force && Snapshot is not null))
        {
            return;
        }

        IsLoading = true;
        HasFailed = false;
        WasCancelled = false;
        ProgressPercent = 0;
        ProgressStage = DiagnosticStage.Preparing;
        // Expanded sections survive non-forced loads and are reset only by a forced refresh.
        if (force)
        {
            _expanded.Clear();
        }
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        try
        {
            Changed?.Invoke();
            // The callback drops reports once _cancellation no longer points at this scan's source
            // or Cancel has been requested, so the percent stops moving while cancelling.
            var progress = new Progress<DiagnosticProgress>(state =>
            {
                if (_cancellation != cancellation || IsCancelling)
                {
                    return;
                }
                ProgressPercent = state.Percent;
                ProgressStage = state.Stage;
                LoadingChanged?.Invoke();
            });
            var snapshot = await _scan(progress, cancellation.Token);
            // A scan that ignores the token and returns normally still counts as cancelled; its
            // result is discarded and Snapshot keeps its previous value.
            cancellation.Token.ThrowIfCancellationRequested();
            Snapshot = snapshot;
        }
        catch (Exception exception) when (cancellation.IsCancellationRequested)
        {
            // Any exception raised after cancellation was requested counts as a cancellation
            // rather than a failure; a non-cancellation exception's message is still logged.
            WasCancelled = true;
            DiagnosticsLog.Info(
                exception is OperationCanceledException
                    ? "Advanced diagnostics scan cancelled"
                    : "Advanced diagnostics scan cancelled; it ended with: " + exception.Message);
        }
        catch (Exception exception)
        {
            HasFailed = true;
            DiagnosticsLog.Error("Advanced diagnostics scan failed", exception);
        }
        finally
        {
            // Cleared before the using block disposes the source, so a later Cancel sees null and
            // returns.
            _cancellation = null;
            IsCancelling = false;
            IsLoading = false;
            Changed?.Invoke();
        }
    }

    public void Cancel()
    {
        var cancellation = _cancellation;
        // Does nothing when no scan is running or a cancel is already pending.
        if (cancellation is null || IsCancelling)
        {
            return;
        }
        IsCancelling = true;
        LoadingChanged?.Invoke();
        cancellation.Cancel();
    }

    public bool IsExpanded(DiagnosticSection section) => _expanded.Contains(section);

    public void ToggleSection(DiagnosticSection section)
    {
        // Remove returns false when the section was not expanded, so the section is added instead.
        if (!_expanded.Remove(section))
        {
            _expanded.Add(section);
        }
        SectionChanged?.Invoke(section);
    }

    /// <summary>
    /// Errors, Warnings and Crashes show 10 rows in advanced mode and 6 otherwise, and Storage
    /// always shows 8; any other section throws.
    /// </summary>
    public static int CollapsedCount(DiagnosticSection section, bool advancedMode) => section switch
    {
        DiagnosticSection.Errors or DiagnosticSection.Warnings or DiagnosticSection.Crashes =>
            advancedMode ? 10 : 6,
        DiagnosticSection.DriverIssues => advancedMode ? 12 : 7,
        DiagnosticSection.Startup => advancedMode ? 12 : 8,
        DiagnosticSection.Storage => 8,
        _ => throw new ArgumentOutOfRangeException(nameof(section)),
    };

    /// <summary>
    /// Returns the same instance when identifiers are kept.
    /// </summary>
    public static DiagnosticSnapshot ForSharing(DiagnosticSnapshot snapshot, bool includeIdentifiers) =>
        includeIdentifiers ? snapshot : DiagnosticRedactor.Redact(snapshot);
}
