/*
 * Backs the repair screen. It builds groups of repair actions from the catalog under the current
 * options and filters them by a search query. It runs either one repair action or a disk-life
 * refresh at a time. Both run paths share one CancellationTokenSource field: it is set before the
 * work starts, and EndTask clears it in a finally block. Changes are announced through
 * parameterless events, after which listeners read the matching property. A focus request set by
 * RequestFocus is consumed once by TakeFocusRequest, and while pending it also clears the search
 * on the next LoadGroups.
 */
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Repair;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.ViewModels;

public sealed class RepairViewModel
{
    /// <summary>
    /// Passed as the timeout to the PowerShell runner. The primary disk query gets 120 seconds and
    /// the fallback query gets 60.
    /// </summary>
    private static readonly TimeSpan PrimaryDiskLifeTimeout = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan FallbackDiskLifeTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Invoked on every read of Options, so settings changes are seen. LoadGroups, RunAsync and
    /// StartDiskLifeRefreshAsync read it once into a local so each call works on one snapshot.
    /// </summary>
    private readonly Func<RepairOptions> _options;
    private readonly IRepairInteraction _interaction;
    /// <summary>
    /// Receives the action, AppendLine as the output sink, a callback that sets the stop-failed
    /// status, and the cancellation token. When the callback is invoked is up to the delegate.
    /// </summary>
    private readonly Func<RepairAction, Action<string>, Action, CancellationToken, Task<ProcessRunResult>> _runAction;
    /// <summary>
    /// Takes the argument string built by DiskLife.ToArguments, a timeout and a token. Its result
    /// exposes Output, Cancelled, TimedOut and ExitCode.
    /// </summary>
    private readonly Func<string, TimeSpan, CancellationToken, Task<ProcessCaptureResult>> _runPowerShell;
    private string? _focusTitle;
    private bool _focusAfterRelaunch;
    /// <summary>
    /// Non-null exactly while a task runs. IsRunning derives from this field, which is why both run
    /// paths assign it before their first await.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public RepairViewModel(
        Func<RepairOptions> options,
        IRepairInteraction interaction,
        Func<RepairAction, Action<string>, Action, CancellationToken, Task<ProcessRunResult>> runAction,
        Func<string, TimeSpan, CancellationToken, Task<ProcessCaptureResult>> runPowerShell)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(interaction);
        ArgumentNullException.ThrowIfNull(runAction);
        ArgumentNullException.ThrowIfNull(runPowerShell);
        _options = options;
        _interaction = interaction;
        _runAction = runAction;
        _runPowerShell = runPowerShell;
    }

    public ConsoleLogBuffer Console { get; } = new(ConsoleLogBuffer.DefaultMaxChars);

    public event Action? ConsolePending;
    public event Action? ConsoleCleared;
    public event Action? RunningChanged;
    public event Action? StatusChanged;
    public event Action? DiskLifeRowsChanged;
    public event Action? FilterChanged;

    public RepairOptions Options => _options();

    public bool IsRunning => _cancellation is not null;

    /// <summary>
    /// Stored as a delegate rather than text, so every invocation formats the message again through
    /// Loc.
    /// </summary>
    public Func<string>? Status { get; private set; }

    public IReadOnlyList<DiskLifeRow> DiskLifeRows { get; private set; } = Array.Empty<DiskLifeRow>();

    public IReadOnlyList<RepairGroup> Groups { get; private set; } = Array.Empty<RepairGroup>();

    public string SearchText { get; private set; } = string.Empty;

    public RepairSearchResult? SearchResult { get; private set; }

    public void LoadGroups()
    {
        var options = Options;
        var loaded = new List<RepairGroup>();
        // An action is kept only if both of its flags are allowed. For example, with
        // ShowAdminActions off and ShowRiskyActions on, an action that needs admin is dropped
        // whether or not it is risky.
        foreach (var category in RepairActionCatalog.GetCategories(options.AdvancedMode))
        {
            var items = category.Actions
                .Where(action => (options.ShowAdminActions || !action.NeedsAdmin) && (options.ShowRiskyActions || !action.IsRisky))
                .Select(action => new RepairItem(action))
                .ToList();
            // Categories left with no visible actions get no group at all.
            if (items.Count > 0)
            {
                loaded.Add(new RepairGroup(RepairTexts.CategoryKey(category.Id), items));
            }

            // The disk-life panel is added directly after the Diagnostics category, only in
            // advanced mode. It is added even when the Diagnostics group itself ended up empty, as
            // long as its refresh action is not hidden by the admin filter.
            if (options.AdvancedMode
                && category.Id == RepairCategoryId.Diagnostics
                && (options.ShowAdminActions || !RepairActionCatalog.SmartDiskLifeRefresh.NeedsAdmin))
            {
                loaded.Add(new RepairGroup("Repair_SmartPanel", [new RepairItem(RepairActionCatalog.SmartDiskLifeRefresh)], isSmartPanel: true));
            }
        }

        Groups = loaded;
        // A pending focus request clears the query, so the target item is not hidden by an old
        // search.
        if (_focusTitle is not null)
        {
            SearchText = string.Empty;
        }

        // Rebuilt groups start with default visibility, so the filter is reapplied here. Unlike
        // Search, this method raises no FilterChanged.
        ApplySearch();
    }

    public void Search(string? query)
    {
        SearchText = query ?? string.Empty;
        ApplySearch();
        FilterChanged?.Invoke();
    }

    public void ToggleGroup(RepairGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        group.IsExpanded = !group.IsExpanded;
        // The user's collapse choice is recorded only with no active query. During a search,
        // expansion follows the matches, and ApplySearch restores IsCollapsedByUser once the query
        // is cleared.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            group.IsCollapsedByUser = !group.IsExpanded;
        }

        FilterChanged?.Invoke();
    }

    public void RequestFocus(string? title, bool afterRelaunch)
    {
        _focusTitle = title;
        // The relaunch flag is kept only together with a title.
        _focusAfterRelaunch = afterRelaunch && title is not null;
    }

    public RepairFocusRequest? TakeFocusRequest()
    {
        // Read-then-clear makes the request one-shot, even when its title matches no action.
        var title = _focusTitle;
        var isAfterRelaunch = _focusAfterRelaunch;
        _focusTitle = null;
        _focusAfterRelaunch = false;
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        // This lookup ignores the current filters. It searches every advanced-mode action plus the
        // disk-life refresh by Title, ignoring case, and the first match wins.
        var action = RepairActionCatalog.GetCategories(advancedMode: true)
            .SelectMany(category => category.Actions)
            .Append(RepairActionCatalog.SmartDiskLifeRefresh)
            .FirstOrDefault(candidate => string.Equals(candidate.Title, title, StringComparison.OrdinalIgnoreCase));
        return action is null ? null : new RepairFocusRequest(action, isAfterRelaunch);
    }

    public void AppendLine(string line)
    {
        // Null becomes an empty line. ConsolePending is raised only when the buffer reports true
        // for the append.
        if (Console.AppendLine(line ?? string.Empty))
        {
            ConsolePending?.Invoke();
        }
    }

    public void ClearConsole()
    {
        Console.Clear();
        ConsoleCleared?.Invoke();
    }

    public async Task RunAsync(RepairAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        var options = Options;
        // Only dry-run and elevation stop here; any other decision falls through to the actual
        // run.
        switch (RepairRules.Decide(options.DryRun, action.NeedsAdmin, options.IsAdmin))
        {
            case RepairStartDecision.DryRun:
                AppendDryRun(action);
                return;

            case RepairStartDecision.NeedsElevation:
                AppendLine(Loc.F("Console_AdminRequired", RepairTexts.Title(action)));
                _interaction.RequestElevation(action);
                return;
        }

        // Risk confirmation comes before the busy check. A user can therefore confirm a risky
        // action and still get the busy message.
        if (options.ConfirmRisky && action.IsRisky && !_interaction.ConfirmRiskyAction(action))
        {
            AppendLine(Loc.F("Console_Cancelled", RepairTexts.Title(action)));
            AppendLine(string.Empty);
            return;
        }

        if (IsRunning)
        {
            AppendBusy();
            return;
        }

        // The source is disposed when the method leaves, after EndTask has already cleared the
        // field. A late Cancel then finds a different reference and does nothing.
        using var cancellation = new CancellationTokenSource();
        ProcessRunResult result;
        _cancellation = cancellation;
        try
        {
            RunningChanged?.Invoke();
            SetStatus(() => Loc.F("Status_Running", RepairTexts.Title(action)));
            // If the delegate throws, the finally block still ends the task and the exception
            // reaches the caller.
            result = await _runAction(action, AppendLine, () => SetStatus(() => Loc.F("Status_StopFailed", RepairTexts.Title(action))), cancellation.Token);
            // For example, a failed run with exit code 5 formats Status_Failed with the action
            // title and 5.
            SetStatus(() => result.Succeeded
                ? Loc.F("Status_Succeeded", RepairTexts.Title(action))
                : Loc.F("Status_Failed", RepairTexts.Title(action), result.ExitCode));
        }
        finally
        {
            EndTask();
        }

        // The reboot note is printed only after a successful run, and after the task has been
        // marked as ended.
        if (action.MayNeedReboot && result.Succeeded)
        {
            AppendLine(Loc.T("Console_RebootNote"));
            AppendLine(string.Empty);
        }
    }

    public async Task StartDiskLifeRefreshAsync()
    {
        var action = RepairActionCatalog.SmartDiskLifeRefresh;
        var options = Options;
        switch (RepairRules.Decide(options.DryRun, action.NeedsAdmin, options.IsAdmin))
        {
            case RepairStartDecision.DryRun:
                AppendDryRun(action);
                return;

            // Unlike RunAsync, this path writes no admin-required line before requesting
            // elevation.
            case RepairStartDecision.NeedsElevation:
                _interaction.RequestElevation(action);
                return;
        }

        // The busy check for this path lives inside RefreshDiskLifeAsync.
        await RefreshDiskLifeAsync();
    }

    public void Cancel()
    {
        var cancellation = _cancellation;
        // The confirmation dialog can take a while, so the source is captured first. The reference
        // check then ensures a task that ended or was replaced meanwhile is not cancelled.
        if (cancellation is null || !_interaction.ConfirmCancel())
        {
            return;
        }

        if (ReferenceEquals(cancellation, _cancellation))
        {
            cancellation.Cancel();
        }
    }

    private async Task RefreshDiskLifeAsync()
    {
        // Unlike RunAsync, this path also replaces the status with the another-task message.
        if (IsRunning)
        {
            SetStatus(() => Loc.T("Status_AnotherTask"));
            AppendBusy();
            return;
        }

        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        try
        {
            RunningChanged?.Invoke();
            SetStatus(() => Loc.T("Status_SmartRefreshing"));
            AppendLine(Loc.T("Smart_Started"));
            DiagnosticsLog.Info("SMART refresh started");
            AppendLine(Loc.T("Smart_PrimaryMethod"));

            // Primary query: lists physical disks and tries to read each disk's reliability
            // counter. A per-disk failure is swallowed, leaving Wear null, and an error in the
            // whole script prints an empty JSON array. The result is emitted as compact JSON.
            var primary = await _runPowerShell(
                DiskLife.ToArguments(
                    "$ProgressPreference='SilentlyContinue'; try { $rows = @(foreach ($disk in @(Storage\\Get-PhysicalDisk -ErrorAction Stop)) { $counter = $null; try { $counter = $disk | Storage\\Get-StorageReliabilityCounter -ErrorAction Stop } catch { }; [pscustomobject]@{ FriendlyName = [string]$disk.FriendlyName; MediaType = [string]$disk.MediaType; HealthStatus = [string]$disk.HealthStatus; Wear = $counter.Wear } }); Microsoft.PowerShell.Utility\\ConvertTo-Json -InputObject $rows -Compress } catch { '[]' }"),
                PrimaryDiskLifeTimeout,
                cancellation.Token);

            // A cancelled primary query stops the refresh without trying the fallback.
            if (primary.Cancelled)
            {
                ReportDiskLifeCancelled();
                return;
            }

            var rows = DiskLife.ParsePrimary(primary.Output);
            if (rows.Count > 0)
            {
                ShowDiskLifeRows(rows);
                // Any row whose Used is not "N/A" counts as wear data. With no such row the status
                // is basic; otherwise it depends on IsAdmin, so an admin with wear data sees
                // Status_SmartAdmin.
                var hasWearData = rows.Any(row => row.Used != "N/A");
                var statusKey = !hasWearData ? "Status_SmartBasic" : Options.IsAdmin ? "Status_SmartAdmin" : "Status_SmartStandardUser";
                SetStatus(() => Loc.T(statusKey));
                AppendLine(Loc.F("Smart_PrimaryCount", rows.Count));
                DiagnosticsLog.Info($"SMART primary method returned {rows.Count} disk entries (wear data: {hasWearData}).");
                AppendLine(string.Empty);
                return;
            }

            // An empty primary result, whether it timed out or found no disks, moves on to the
            // fallback. Only the console message differs.
            AppendLine(Loc.T(primary.TimedOut ? "Smart_TimedOut" : "Smart_NoDisks"));
            SetStatus(() => Loc.T("Status_SmartFallback"));
            // Fallback query: reads Model and Status of Win32_DiskDrive instances as compact JSON,
            // or an empty array on error.
            var fallback = await _runPowerShell(
                DiskLife.ToArguments(
                    "$ProgressPreference='SilentlyContinue'; try { $rows = @(CimCmdlets\\Get-CimInstance Win32_DiskDrive -ErrorAction Stop | Microsoft.PowerShell.Utility\\Select-Object Model,Status); Microsoft.PowerShell.Utility\\ConvertTo-Json -InputObject $rows -Compress } catch { '[]' }"),
                FallbackDiskLifeTimeout,
                cancellation.Token);
            if (fallback.Cancelled)
            {
                ReportDiskLifeCancelled();
                return;
            }

            var fallbackRows = DiskLife.ParseFallback(fallback.Output);
            // Fallback rows are shown even when empty, which replaces any earlier table. The
            // primary path leaves the table untouched when it finds nothing.
            ShowDiskLifeRows(fallbackRows);
            if (fallbackRows.Count > 0)
            {
                SetStatus(() => Loc.T("Status_SmartBasic"));
                AppendLine(Loc.F("Smart_FallbackCount", fallbackRows.Count));
                DiagnosticsLog.Info($"SMART fallback loaded {fallbackRows.Count} disk entries.");
            }
            else
            {
                SetStatus(() => Loc.T("Status_SmartUnavailable"));
                AppendLine(Loc.T("Smart_NoData"));
                // Both exit codes go into the log, because either query may explain the empty
                // result.
                DiagnosticsLog.Warning($"SMART refresh returned no disk rows (exit {primary.ExitCode}/{fallback.ExitCode}).");
            }

            AppendLine(string.Empty);
        }
        catch (Exception error)
        {
            SetStatus(() => Loc.T("Status_SmartFailed"));
            DiagnosticsLog.Error("SMART refresh failed", error);
            AppendLine(Loc.F("Smart_Failed", error.Message));
            AppendLine(string.Empty);
        }
        finally
        {
            EndTask();
        }
    }

    /// <summary>
    /// Clearing the field before raising RunningChanged means listeners already see IsRunning as
    /// false.
    /// </summary>
    private void EndTask()
    {
        _cancellation = null;
        RunningChanged?.Invoke();
    }

    private void SetStatus(Func<string> status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    private void ShowDiskLifeRows(IReadOnlyList<DiskLifeRow> rows)
    {
        DiskLifeRows = rows;
        DiskLifeRowsChanged?.Invoke();
    }

    private void ReportDiskLifeCancelled()
    {
        SetStatus(() => Loc.T("Status_SmartCancelled"));
        AppendLine(Loc.T("Smart_Cancelled"));
        AppendLine(string.Empty);
    }

    private void AppendBusy()
    {
        AppendLine(Loc.T("Console_Busy"));
        AppendLine(string.Empty);
    }

    private void AppendDryRun(RepairAction action)
    {
        AppendLine(Loc.F("Console_DryRun", RepairTexts.Title(action)));
        AppendLine(Loc.F("Console_What", RepairTexts.Tip(action)));
        AppendLine(Loc.F("Console_WhenToUse", RepairTexts.WhenToUse(action)));
        AppendLine(Loc.F("Console_HeadsUp", RepairTexts.HeadsUp(action)));
        AppendLine(Loc.F("Console_Command", action.CommandLine));
        AppendLine(Loc.T("Console_NoCommand"));
        AppendLine(string.Empty);
    }

    private void ApplySearch()
    {
        // Trimming makes a whitespace-only query behave as empty, matching the IsNullOrWhiteSpace
        // check in ToggleGroup.
        var query = SearchText.Trim();

        static bool Matches(string text, string value) =>
            text.Contains(value, StringComparison.OrdinalIgnoreCase);

        // An empty query shows everything again and restores each group's expansion from the
        // user's last collapse choice.
        if (query.Length == 0)
        {
            foreach (var group in Groups)
            {
                group.IsVisible = true;
                group.IsExpanded = !group.IsCollapsedByUser;
                foreach (var item in group.Items)
                {
                    item.IsVisible = true;
                }
            }

            SearchResult = null;
            return;
        }

        var total = 0;
        var groupCount = 0;
        foreach (var group in Groups)
        {
            var groupMatches = Matches(group.SearchText, query);
            foreach (var item in group.Items)
            {
                // A matching group name shows all of its items; otherwise each item is checked on
                // its own. For example, the query "disk" matching one item in a group whose name
                // lacks it leaves that group visible and expanded with one item, giving a total of
                // 1 and a group count of 1.
                item.IsVisible = groupMatches || Matches(item.SearchText, query);
            }

            var count = group.Items.Count(item => item.IsVisible);
            // Expansion is forced to follow visibility, but IsCollapsedByUser is left unchanged so
            // it can be restored once the query is cleared.
            group.IsVisible = group.IsExpanded = groupMatches || count > 0;
            total += count;
            groupCount += group.IsVisible ? 1 : 0;
        }

        SearchResult = new RepairSearchResult(total, groupCount);
    }
}
