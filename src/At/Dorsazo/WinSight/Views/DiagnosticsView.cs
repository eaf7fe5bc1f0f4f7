/*
 * Builds the whole diagnostics page in code from the view model's current snapshot and keeps parts
 * of it live without rebuilding everything. Render clears the page and calls BuildPage, which
 * stacks a header, then either a loading or "not available" card, or the full set of cards read
 * from DiagnosticSnapshot. Cards built through Section register a rebuild action, so a
 * SectionChanged event from the model replaces only that card's content. The loading card
 * registers an in-place updater that LoadingChanged drives. Copy, export, repair and the
 * advanced-mode flag go through the host; refresh, cancel and expand toggles go to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Services;
using At.Dorsazo.WinSight.ViewModels;

namespace At.Dorsazo.WinSight.Views;

public partial class DiagnosticsView : UserControl
{
    /// <summary>
    /// Source of every value shown: snapshot, loading and progress flags, expansion state per
    /// section, and the refresh, cancel and toggle actions the buttons call.
    /// </summary>
    private readonly DiagnosticsViewModel _model;
    /// <summary>
    /// Provides the copy, export and repair actions and the advanced-mode flag read through
    /// IsAdvancedMode.
    /// </summary>
    private readonly IDiagnosticsViewHost _host;
    /// <summary>
    /// One rebuild action per section registered by Section during the current build, looked up
    /// when the model raises SectionChanged; sections with no entry are ignored.
    /// </summary>
    private readonly Dictionary<DiagnosticSection, Action> _sectionRenderers = new();
    /// <summary>
    /// Refreshes the progress texts, bar and cancel button of the loading card built in the current
    /// render; null when the last render built no loading card.
    /// </summary>
    private Action? _updateLoadingCard;

    /// <summary>
    /// Subscribes to the model once per view instance; the handlers read the fields that Render
    /// resets, so they always act on the most recent build.
    /// </summary>
    internal DiagnosticsView(DiagnosticsViewModel model, IDiagnosticsViewHost host)
    {
        InitializeComponent();
        _model = model;
        _host = host;
        // Progress changes update the existing loading card in place instead of re-rendering the
        // page; nothing happens if no loading card exists.
        _model.LoadingChanged += () => _updateLoadingCard?.Invoke();
        // An expand or collapse rebuilds just the card for that section, keeping the rest of the
        // page and its scroll content untouched.
        _model.SectionChanged += section =>
        {
            if (_sectionRenderers.TryGetValue(section, out var renderer)) renderer();
        };
    }

    /// <summary>
    /// Full rebuild of the page. The renderer map and loading updater are cleared first so events
    /// cannot reach controls from the previous build, then BuildPage registers fresh ones.
    /// </summary>
    public void Render()
    {
        _sectionRenderers.Clear();
        _updateLoadingCard = null;
        Root.Children.Clear();
        BuildPage(Root);
    }

    /// <summary>
    /// Lays out the page top to bottom. Which body appears depends on three cases: loading with no
    /// snapshot shows only the loading card; no snapshot shows a "not available" card with the
    /// reason; otherwise the full report is shown, with a banner first if the last refresh failed
    /// or was cancelled.
    /// </summary>
    private void BuildPage(StackPanel stack)
    {
        // Two-column header: the title takes the star column and the action buttons sit in the
        // auto column on the right.
        var titleGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleGrid.Children.Add(Ui.H2(Loc.T("Diag_Title")));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        // Label and enabled state are read once here, so they only change when Render runs again,
        // not on LoadingChanged.
        var refresh = Ui.CreateMiniButton(Loc.T(_model.IsLoading ? "Diag_Scanning" : "Common_Refresh"));
        refresh.MinWidth = 92;
        refresh.Height = 34;
        refresh.IsEnabled = !_model.IsLoading;
        // The click handler awaits the model's refresh; the button stays disabled while IsLoading
        // was true at build time, which keeps a second refresh from starting from this control.
        refresh.Click += async (_, _) => await _model.RefreshAsync(true);
        actions.Children.Add(refresh);
        var copy = Ui.CreateMiniButton(Loc.T("Diag_CopyDetails"));
        copy.MinWidth = 100;
        copy.Height = 34;
        // Copy and export are only usable when a snapshot exists, since both produce a report from
        // it.
        copy.IsEnabled = _model.Snapshot != null;
        copy.Click += (_, _) => _host.CopyDiagnosticReport();
        actions.Children.Add(copy);

        var export = Ui.CreateMiniButton(Loc.T("Diag_ExportReport"));
        export.MinWidth = 104;
        export.Height = 34;
        export.IsEnabled = _model.Snapshot != null;
        export.Click += (_, _) => _host.ExportDiagnosticReport();
        actions.Children.Add(export);
        Grid.SetColumn(actions, 1);
        titleGrid.Children.Add(actions);
        stack.Children.Add(titleGrid);

        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("Diag_Intro"),
            Foreground = Ui.ThemeBrush("SecondaryTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });

        // Read once so every card below works from the same snapshot object.
        var snapshot = _model.Snapshot;
        // During a refresh the loading card is shown above the previous results; only when there
        // are no previous results does the page stop after it.
        if (_model.IsLoading)
        {
            stack.Children.Add(BuildDiagnosticsLoadingCard());
            // With no snapshot yet there is nothing else to draw, so the loading card is the whole
            // body.
            if (snapshot == null) return;
        }

        // Reached only when not loading and there is no snapshot.
        if (snapshot == null)
        {
            // Reason priority is failure, then cancellation, then a prompt to run a refresh; only
            // the failure text gets the log hint appended.
            var reason = _model.HasFailed ? WithLogHint(Loc.T("Diag_ScanFailed"))
                : Loc.T(_model.WasCancelled ? "Diag_ScanCancelled" : "Diag_RunRefresh");
            stack.Children.Add(Ui.Card(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = Loc.T("Diag_NotAvailable"), FontWeight = FontWeights.SemiBold, Foreground = Ui.ThemeBrush("PrimaryTextBrush") },
                    new TextBlock
                    {
                        Text = reason,
                        Margin = new Thickness(0, 7, 0, 0),
                        Foreground = Ui.ThemeBrush("SecondaryTextBrush"),
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }));
            return;
        }

        // A snapshot exists but the latest refresh did not finish, so the older snapshot below is
        // still shown with this warning above it.
        if (_model.HasFailed || _model.WasCancelled)
        {
            var statusMessage = _model.HasFailed ? WithLogHint(Loc.T("Diag_RefreshFailed"))
                : Loc.T("Diag_RefreshCancelled");
            stack.Children.Add(Ui.Card(new TextBlock
            {
                Text = statusMessage,
                Foreground = Ui.HealthBrush(HealthSeverity.Attention),
                TextWrapping = TextWrapping.Wrap
            }));
        }

        // Probe states say whether each data source was read fully; the event, driver, startup,
        // storage and service cards use them to tell "none found" apart from "could not check".
        var probes = snapshot.Probes;
        stack.Children.Add(BuildDiagnosticsHealthSummary(snapshot));

        stack.Children.Add(Ui.SectionTitle(Loc.T("Diag_PerformanceSnapshot")));
        stack.Children.Add(BuildPerformanceCards(snapshot.Performance));

        stack.Children.Add(Ui.SectionTitle(Loc.T("Diag_Reliability")));
        stack.Children.Add(BuildReliabilityCard(snapshot));

        // Errors and warnings share one responsive grid, so on a wide page they sit side by side.
        var eventGrid = new UniformGrid();
        Ui.AttachResponsiveColumns(eventGrid, 1060, narrow: 1, wide: 2);
        // Built through Section so expanding or collapsing the errors list rebuilds only this
        // card; the lambda keeps the current snapshot and re-reads expansion and mode on each
        // rebuild.
        eventGrid.Children.Add(Section(DiagnosticSection.Errors, () => BuildEventListCard(
            DiagnosticSection.Errors, Loc.T("Diag_LatestErrors"), snapshot.Errors,
            snapshot.ErrorCount7Days, probes.EventLogs, Loc.T("Diag_NoErrors"))));
        eventGrid.Children.Add(Section(DiagnosticSection.Warnings, () => BuildEventListCard(
            DiagnosticSection.Warnings, Loc.T("Diag_LatestWarnings"), snapshot.Warnings,
            snapshot.WarningCount7Days, probes.EventLogs, Loc.T("Diag_NoWarnings"))));
        stack.Children.Add(Ui.SectionTitle(Loc.T("Diag_EventLog")));
        stack.Children.Add(eventGrid);

        var issueGrid = new UniformGrid();
        Ui.AttachResponsiveColumns(issueGrid, 1060, narrow: 1, wide: 2);
        issueGrid.Children.Add(Section(DiagnosticSection.Crashes, () => BuildEventListCard(
            DiagnosticSection.Crashes, Loc.T("Diag_LatestCrashes"), snapshot.Crashes,
            snapshot.CrashCount7Days, probes.EventLogs, Loc.T("Diag_NoCrashes"))));
        // The driver card reuses the same grid as crashes and is also registered by section so its
        // toggle redraws only itself.
        issueGrid.Children.Add(Section(DiagnosticSection.DriverIssues, () => BuildDriverIssuesCard(
            snapshot.DriverIssues, probes.Drivers)));
        stack.Children.Add(Ui.SectionTitle(Loc.T("Diag_CrashDriver")));
        stack.Children.Add(issueGrid);

        stack.Children.Add(Ui.SectionTitle(Loc.T("Diag_StartupStorageNetwork")));
        // Startup and storage are wrapped twice: Section for in-place rebuilds and FullWidth for
        // stretch and spacing, applied to each newly built card.
        stack.Children.Add(Section(DiagnosticSection.Startup, () => FullWidth(
            BuildStartupCard(snapshot.StartupItems, probes.StartupItems))));
        stack.Children.Add(Section(DiagnosticSection.Storage, () => FullWidth(
            BuildStorageHealthCard(snapshot.StorageHealth, probes.Storage))));
        // Network is not built through Section, so no SectionChanged event rebuilds it; it changes
        // only on Render.
        stack.Children.Add(FullWidth(BuildNetworkHealthCard(snapshot.Network)));

        stack.Children.Add(Ui.SectionTitle(Loc.T("Diag_ImportantServices")));
        // Services are also built once per render; this card has no expand toggle and shows every
        // service.
        stack.Children.Add(FullWidth(BuildServicesCard(snapshot.Services, probes.Services)));
        stack.Children.Add(BuildDiagnosticsRepairFooter(snapshot));
    }

    /// <summary>
    /// Builds the progress card and wires its local Update function into _updateLoadingCard, so
    /// later LoadingChanged events change these controls without rebuilding the card.
    /// </summary>
    private Border BuildDiagnosticsLoadingCard()
    {
        var panel = new StackPanel();
        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Stage text takes the star column and wraps, while the percentage sits in the auto column
        // on the right.
        var stage = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.ThemeBrush("PrimaryTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        titleRow.Children.Add(stage);
        var percent = new TextBlock
        {
            Foreground = Ui.ThemeBrush("AccentBrush"),
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(percent, 1);
        titleRow.Children.Add(percent);
        panel.Children.Add(titleRow);
        // The bar range is 0 to 100 so ProgressPercent can be used as its value directly, e.g. 42
        // shows "42%" and a bar at 42.
        var bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 9,
            Margin = new Thickness(0, 10, 0, 0),
            Foreground = Ui.ThemeBrush("AccentBrush"),
            Background = Ui.ThemeBrush("InputBackgroundBrush"),
            BorderThickness = new Thickness(0)
        };
        panel.Children.Add(bar);
        var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var cancel = Ui.CreateMiniButton(Loc.T("Diag_CancelScan"));
        // Asks the model to cancel; Update then disables this button once IsCancelling turns true.
        cancel.Click += (_, _) => _model.Cancel();
        DockPanel.SetDock(cancel, Dock.Right);
        footer.Children.Add(cancel);
        footer.Children.Add(new TextBlock
        {
            Text = Loc.T("Diag_LocalScan"),
            Foreground = Ui.ThemeBrush("SecondaryTextBrush"),
            FontSize = 11.2,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(footer);

        // Reads the model's progress state on every call; while cancelling, the stage text is
        // replaced by the cancelling message.
        void Update()
        {
            stage.Text = _model.IsCancelling ? Loc.T("Diag_Cancelling") : DisplayText.Stage(_model.ProgressStage);
            percent.Text = $"{_model.ProgressPercent}%";
            bar.Value = _model.ProgressPercent;
            cancel.IsEnabled = !_model.IsCancelling;
        }

        // Called once so the card shows the current progress as soon as it is built, before any
        // LoadingChanged arrives.
        Update();
        // Replaces any updater from an earlier build; Render clears it first, so only the card
        // from the current build is updated.
        _updateLoadingCard = Update;
        var card = Ui.Card(panel);
        card.Margin = new Thickness(0, 4, 0, 10);
        return card;
    }

    /// <summary>
    /// Wraps a card in a Decorator and registers a rebuild that swaps the Decorator's child. The
    /// Decorator stays in the page while its content is rebuilt, so the card keeps its place.
    /// Registering the same section again replaces the earlier action.
    /// </summary>
    private Decorator Section(DiagnosticSection section, Func<Border> build)
    {
        var holder = new Decorator { Child = build() };
        // Calls build again on each rebuild, so expansion state and advanced mode are read fresh
        // while the captured snapshot stays the same.
        _sectionRenderers[section] = () => holder.Child = build();
        return holder;
    }

    /// <summary>
    /// Changes the given card in place and returns the same instance, so it can wrap a builder call
    /// inline.
    /// </summary>
    private static Border FullWidth(Border card)
    {
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        card.Margin = new Thickness(0, 6, 0, 6);
        return card;
    }

    /// <summary>
    /// Adds the localized log hint after the message, separated by one space.
    /// </summary>
    private static string WithLogHint(string message) => $"{message} {Loc.T("Diag_LogHint")}";

    /// <summary>
    /// Summary card: the overall severity from DiagnosticHealthService.Evaluate colors and labels
    /// the badge, and six tiles show the per-area signals from the same evaluation.
    /// </summary>
    private Border BuildDiagnosticsHealthSummary(DiagnosticSnapshot snapshot)
    {
        var summary = DiagnosticHealthService.Evaluate(snapshot);
        var statusText = DisplayText.DiagnosticSeverity(summary.Overall);
        var statusBrush = Ui.HealthBrush(summary.Overall);
        var panel = new StackPanel();
        // The badge is docked right before the title is added, so the title, as the last child,
        // fills the remaining width.
        var row = new DockPanel();
        var badge = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(12, 5, 12, 5),
            Background = Ui.ThemeBrush("NavSelectedBrush"),
            BorderBrush = statusBrush,
            BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = statusText, Foreground = statusBrush, FontWeight = FontWeights.SemiBold }
        };
        // The rounded border uses the overall severity brush for both its outline and text.
        DockPanel.SetDock(badge, Dock.Right);
        row.Children.Add(badge);
        row.Children.Add(new TextBlock
        {
            Text = Loc.T("Diag_SystemHealth"),
            FontSize = 19,
            FontWeight = FontWeights.Bold,
            Foreground = Ui.ThemeBrush("PrimaryTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(row);
        var tiles = new UniformGrid { Margin = new Thickness(0, 12, 0, 0) };
        // With six tiles, two columns give three rows and three columns give two rows.
        Ui.AttachResponsiveColumns(tiles, 1050, narrow: 2, wide: 3);
        tiles.Children.Add(DiagnosticStatusTile(Loc.T("Diag_TilePerformance"), summary.Performance));
        tiles.Children.Add(DiagnosticStatusTile(Loc.T("Diag_TileCrashes"), summary.Crashes));
        tiles.Children.Add(DiagnosticStatusTile(Loc.T("Diag_TileDrivers"), summary.Drivers));
        tiles.Children.Add(DiagnosticStatusTile(Loc.T("Diag_TileEventLog"), summary.EventLog));
        tiles.Children.Add(DiagnosticStatusTile(Loc.T("Diag_StorageHealth"), summary.Storage));
        tiles.Children.Add(DiagnosticStatusTile(Loc.T("Diag_TileCoreServices"), summary.Services));
        panel.Children.Add(tiles);
        return Ui.Card(panel);
    }

    /// <summary>
    /// One summary tile: caption in secondary color, then the signal's display text colored by its
    /// own severity.
    /// </summary>
    private Border DiagnosticStatusTile(string title, DiagnosticSignal signal)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, Foreground = Ui.ThemeBrush("SecondaryTextBrush"), FontSize = 11.5 });
        stack.Children.Add(new TextBlock
        {
            Text = DisplayText.Signal(signal),
            Foreground = Ui.HealthBrush(signal.Severity),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        var border = new Border
        {
            Background = Ui.ThemeBrush("InputBackgroundBrush"),
            BorderBrush = Ui.ThemeBrush("CardBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(13)
        };
        border.Margin = new Thickness(4);
        border.Child = stack;
        return border;
    }

    /// <summary>
    /// Four metric cards: CPU, memory, disk and process count, each with a large value and a detail
    /// line.
    /// </summary>
    private UIElement BuildPerformanceCards(PerformanceSnapshot p)
    {
        // Null values are passed through FormatPercent and DisplayText.Value, so missing readings
        // get a display value instead of a number.
        string Percent(double? value) => DisplayText.Value(DiagnosticHealthService.FormatPercent(value));
        var grid = new UniformGrid();
        Ui.AttachResponsiveColumns(grid, 1060, narrow: 2, wide: 4);
        // The CPU detail is a load level from DescribeLoad with the two thresholds given here.
        grid.Children.Add(PerformanceCard(Loc.T("Diag_Cpu"), Percent(p.CpuPercent),
            DisplayText.Load(DiagnosticHealthService.DescribeLoad(p.CpuPercent, 80, 90))));
        // The used/total GiB text is only built when both values are present; otherwise the detail
        // falls back to the unknown load wording.
        grid.Children.Add(PerformanceCard(Loc.T("Diag_Memory"), Percent(p.MemoryUsedPercent),
            p.MemoryUsedGiB.HasValue && p.MemoryTotalGiB.HasValue
                ? Loc.F("Diag_MemoryUsage", p.MemoryUsedGiB, p.MemoryTotalGiB)
                : DisplayText.Load(LoadLevel.Unknown)));
        grid.Children.Add(PerformanceCard(Loc.T("Diag_Disk"), Percent(p.DiskActivePercent),
            p.DiskReadWriteMBps.HasValue
                ? Loc.F("Diag_Throughput", p.DiskReadWriteMBps)
                : Loc.T("Diag_ThroughputUnavailable")));
        // The literal "Unknown" process name is treated as missing data, which switches to the
        // unavailable text instead of naming a process and its MiB.
        grid.Children.Add(PerformanceCard(Loc.T("Diag_Processes"), p.ProcessCount.ToString(),
            p.TopMemoryProcess == "Unknown" ? Loc.T("Diag_TopProcessUnavailable")
            : Loc.F("Diag_TopProcess", p.TopMemoryProcess, p.TopMemoryProcessMiB)));
        return grid;
    }

    private Border PerformanceCard(string title, string value, string detail)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, Foreground = Ui.ThemeBrush("SecondaryTextBrush"), FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = value, Foreground = Ui.ThemeBrush("AccentBrush"), FontSize = 26, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 5, 0, 2) });
        panel.Children.Add(new TextBlock { Text = detail, Foreground = Ui.ThemeBrush("SecondaryTextBrush"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
        return Ui.Card(panel);
    }

    /// <summary>
    /// Per-day crash, error and warning counts from the event logs. The probe state decides whether
    /// a zero day means "nothing logged" or "unknown".
    /// </summary>
    private Border BuildReliabilityCard(DiagnosticSnapshot snapshot)
    {
        var panel = new StackPanel();
        var state = snapshot.Probes.EventLogs;
        // Any state other than Available gets a notice; only Unavailable stops here, so a partial
        // read still lists the days under the notice.
        if (state != ProbeState.Available)
        {
            panel.Children.Add(ProbeNotice(ProbeSubject.EventLog, state));
            if (state == ProbeState.Unavailable) return Ui.Card(panel);
        }
        foreach (var day in snapshot.Reliability)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            // Fixed 100-pixel date column keeps the counts lined up across rows.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The date text uses the current culture's day and month names.
            grid.Children.Add(new TextBlock
            {
                Text = day.Date.ToString("ddd, dd MMM"),
                Foreground = Ui.ThemeBrush("PrimaryTextBrush"),
                FontWeight = FontWeights.SemiBold
            });
            // An all-zero day reads as "no issues" only when the event logs were read fully; with
            // a partial read the zeros may be missing data, so it shows unknown. Example: 0
            // crashes, 2 errors, 5 warnings formats Diag_DayCounts with 0, 2 and 5.
            var counts = day.Crashes == 0 && day.Errors == 0 && day.Warnings == 0
                ? Loc.T(state == ProbeState.Available ? "Diag_NoIssuesLogged" : "Common_Unknown")
                : Loc.F("Diag_DayCounts", day.Crashes, day.Errors, day.Warnings);
            // A day with at least one crash is drawn in the attention color; otherwise secondary
            // text.
            var values = new TextBlock
            {
                Text = counts,
                Foreground = day.Crashes > 0 ? Ui.HealthBrush(HealthSeverity.Attention) : Ui.ThemeBrush("SecondaryTextBrush"),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(values, 1);
            grid.Children.Add(values);
            panel.Children.Add(grid);
        }
        return Ui.Card(panel);
    }

    /// <summary>
    /// Notice line for a probe that was not fully available, in the unknown-severity color.
    /// </summary>
    private TextBlock ProbeNotice(ProbeSubject subject, ProbeState state) => new TextBlock
    {
        Text = DisplayText.ProbeNotice(subject, state),
        Foreground = Ui.HealthBrush(HealthSeverity.Unknown),
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 6)
    };

    /// <summary>
    /// Shared builder for the errors, warnings and crashes cards. Its header holds a seven-day
    /// count, a probe notice when needed, an empty message or the event rows, and an expand button
    /// when there are more events than the collapsed limit.
    /// </summary>
    private Border BuildEventListCard(DiagnosticSection section, string title,
        IReadOnlyList<DiagnosticEventItem> events, int totalCount, ProbeState state, string emptyText)
    {
        var panel = new StackPanel();
        // The count is shown when the probe succeeded or any events were counted; a zero from a
        // failed read shows unknown. Example: Partial with 0 gives unknown, Partial with 3 gives
        // "3 / 7d".
        var countText = state == ProbeState.Available || totalCount > 0
            ? $"{totalCount} / 7d"
            : Loc.T("Common_Unknown");
        panel.Children.Add(new TextBlock
        {
            Text = title + "  ·  " + countText,
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = Ui.ThemeBrush("PrimaryTextBrush"),
            Margin = new Thickness(0, 0, 0, 8)
        });
        // Events found despite a failed or partial read are still listed below the notice; only an
        // empty list returns here.
        if (state != ProbeState.Available)
        {
            panel.Children.Add(ProbeNotice(ProbeSubject.EventLog, state));
            // Without this return, an incomplete read with no events would also show the "no
            // errors" message, which would wrongly read as good news.
            if (events.Count == 0) return Ui.Card(panel);
        }
        // Reached only when the probe is Available, so an empty list really means nothing was
        // logged.
        if (events.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = emptyText,
                Foreground = Ui.HealthBrush(HealthSeverity.Good),
                TextWrapping = TextWrapping.Wrap
            });
            return Ui.Card(panel);
        }
        // The collapsed limit depends on the section and on advanced mode and comes from the view
        // model.
        var collapsedCount = DiagnosticsViewModel.CollapsedCount(section, IsAdvancedMode);
        var expanded = _model.IsExpanded(section);
        // Take is evaluated lazily in the foreach below, yielding at most collapsedCount rows.
        var visible = expanded ? events : events.Take(collapsedCount);
        foreach (var item in visible)
            panel.Children.Add(EventRow(item));
        // The toggle appears only when some events are hidden while collapsed; it stays after
        // expanding so the list can be collapsed again.
        if (events.Count > collapsedCount)
        {
            // Example: 12 events with a collapsed limit of 5 show 5 rows and "more" with 7.
            var remaining = Math.Max(0, events.Count - collapsedCount);
            var label = expanded ? Loc.T("Diag_ShowLess") : Loc.F("Diag_MoreEvents", remaining);
            panel.Children.Add(CreateDiagnosticExpandButton(label, () => _model.ToggleSection(section)));
        }
        return Ui.Card(panel);
    }

    /// <summary>
    /// Compact toggle button; the action runs on click, and here it is always a ToggleSection call
    /// whose rebuild arrives through SectionChanged.
    /// </summary>
    private Button CreateDiagnosticExpandButton(string label, Action action)
    {
        var button = Ui.CreateMiniButton(label);
        button.Margin = new Thickness(0, 8, 0, 0);
        button.Padding = new Thickness(11, 5, 11, 5);
        button.Height = 30;
        // Minimum width removed so short "show less" labels don't stretch the button.
        button.MinWidth = 0;
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// One event entry: source and event ID as the title, time and log name, then the translated
    /// message cut to a length that depends on the mode.
    /// </summary>
    private Border EventRow(DiagnosticEventItem item)
    {
        var stack = new StackPanel();
        // Title is trimmed with an ellipsis instead of wrapped, keeping each row's header on one
        // line.
        stack.Children.Add(new TextBlock
        {
            Text = Loc.F("Diag_EventRowTitle", DisplayText.Value(item.Source), item.EventId),
            Foreground = Ui.ThemeBrush("PrimaryTextBrush"),
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // "G" gives the current culture's general date and long time.
        stack.Children.Add(new TextBlock
        {
            Text = $"{item.Time:G} · {item.Log}",
            Foreground = Ui.ThemeBrush("AccentBrush"),
            FontSize = 11.2,
            Margin = new Thickness(0, 2, 0, 3)
        });
        // Advanced mode allows 260 characters of message, normal mode 150; see Shorten for the
        // exact cut.
        stack.Children.Add(new TextBlock
        {
            Text = Shorten(DisplayValues.Translate(ValueDomain.EventMessage, item.Message), IsAdvancedMode ? 260 : 150),
            Foreground = Ui.ThemeBrush("SecondaryTextBrush"),
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap
        });
        var border = new Border
        {
            Background = Ui.ThemeBrush("InputBackgroundBrush"),
            BorderBrush = Ui.ThemeBrush("CardBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(11)
        };
        border.Margin = new Thickness(0, 4, 0, 4);
        border.Child = stack;
        return border;
    }

    /// <summary>
    /// Driver problems card with the same empty and probe rules as the event cards, plus one
    /// bordered entry per device with its class, error code and error description.
    /// </summary>
    private Border BuildDriverIssuesCard(IReadOnlyList<DriverIssueItem> issues, ProbeState state)
    {
        var panel = new StackPanel();
        // A plain count when the probe succeeded or any issues were found; unknown when a failed
        // read found none.
        var countText = state == ProbeState.Available || issues.Count > 0
            ? issues.Count.ToString()
            : Loc.T("Common_Unknown");
        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("Diag_DriverIssues") + "  ·  " + countText,
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = Ui.ThemeBrush("PrimaryTextBrush"),
            Margin = new Thickness(0, 0, 0, 8)
        });
        // A notice for incomplete driver data; issues already found are still listed.
        if (state != ProbeState.Available)
        {
            panel.Children.Add(ProbeNotice(ProbeSubject.Drivers, state));
            // Stops before the "no driver issues" text, which is only true after a full read.
            if (issues.Count == 0) return Ui.Card(panel);
        }
        if (issues.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = Loc.T("Diag_NoDriverIssues"),
                Foreground = Ui.HealthBrush(HealthSeverity.Good)
            });
            return Ui.Card(panel);
        }
        // Same expand logic as the event cards, keyed by DriverIssues; IsExpanded is read again
        // for the label below.
        var collapsedCount = DiagnosticsViewModel.CollapsedCount(DiagnosticSection.DriverIssues, IsAdvancedMode);
        // Collapsed view shows at most collapsedCount entries.
        var visible = _model.IsExpanded(DiagnosticSection.DriverIssues) ? issues : issues.Take(collapsedCount);
        foreach (var item in visible)
        {
            var itemPanel = new StackPanel();
            itemPanel.Children.Add(new TextBlock
            {
                Text = DisplayValues.Translate(ValueDomain.Device, item.Name),
                Foreground = Ui.ThemeBrush("PrimaryTextBrush"),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            itemPanel.Children.Add(new TextBlock
            {
                Text = Loc.F("Diag_DriverIssueLine", DisplayValues.Translate(ValueDomain.Device, item.DeviceClass),
                    item.ErrorCode, DisplayText.DeviceError(item.ErrorCode)),
                Foreground = Ui.HealthBrush(HealthSeverity.Attention),
                FontSize = 11.5,
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            var border = new Border
            {
                Background = Ui.ThemeBrush("InputBackgroundBrush"),
                BorderBrush = Ui.ThemeBrush("CardBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(11)
            };
            border.Margin = new Thickness(0, 4, 0, 4);
            border.Child = itemPanel;
            panel.Children.Add(border);
        }
        // Toggle only when some issues are hidden while collapsed; the condition keeps remaining
        // positive.
        if (issues.Count > collapsedCount)
        {
            // Example: 9 issues with a limit of 4 gives "more" with 5.
            var remaining = issues.Count - collapsedCount;
            var label = _model.IsExpanded(DiagnosticSection.DriverIssues) ? Loc.T("Diag_ShowLess") : Loc.F("Diag_MoreDriverIssues", remaining);
            panel.Children.Add(CreateDiagnosticExpandButton(label, () => _model.ToggleSection(DiagnosticSection.DriverIssues)));
        }
        return Ui.Card(panel);
    }

    /// <summary>
    /// Startup entries card: a count badge, a probe notice when needed, one row per entry with its
    /// source badge, and in advanced mode the command line.
    /// </summary>
    private Border BuildStartupCard(IReadOnlyList<StartupItem> items, ProbeState state)
    {
        var panel = new StackPanel();
        var titleGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleGrid.Children.Add(new TextBlock
        {
            Text = Loc.T("Diag_StartupApps"),
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = Ui.ThemeBrush("PrimaryTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        // The badge reads unknown only when the probe failed and found nothing; otherwise the
        // entry count, including a reliable zero.
        var countBadge = Ui.BuildBadge(
            state != ProbeState.Available && items.Count == 0
                ? Loc.T("Common_Unknown")
                : Loc.F("Diag_EntryCount", items.Count),
            Ui.ThemeBrush("NavSelectedBrush"),
            Ui.ThemeBrush("AccentBrush"));
        countBadge.Margin = new Thickness(8, 0, 0, 0);
        countBadge.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(countBadge, 1);
        titleGrid.Children.Add(countBadge);
        panel.Children.Add(titleGrid);
        // The notice is added for any incomplete read, whether or not entries were found.
        if (state != ProbeState.Available)
            panel.Children.Add(ProbeNotice(ProbeSubject.StartupItems, state));
        // With no entries the card ends here; the good "no startup entries" text is only added
        // after a full read.
        if (items.Count == 0)
        {
            if (state == ProbeState.Available)
                panel.Children.Add(new TextBlock { Text = Loc.T("Diag_NoStartupEntries"), Foreground = Ui.HealthBrush(HealthSeverity.Good) });
            return Ui.Card(panel);
        }

        // Collapsed limit for startup rows, which changes with advanced mode.
        var collapsedCount = DiagnosticsViewModel.CollapsedCount(DiagnosticSection.Startup, IsAdvancedMode);
        var visible = _model.IsExpanded(DiagnosticSection.Startup) ? items : items.Take(collapsedCount);
        foreach (var item in visible)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var textPanel = new StackPanel();
            textPanel.Children.Add(new TextBlock { Text = item.Name, Foreground = Ui.ThemeBrush("PrimaryTextBrush"), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // The command line is only shown in advanced mode and when it has visible text, cut to
            // at most 190 characters.
            if (IsAdvancedMode && !string.IsNullOrWhiteSpace(item.Command))
                textPanel.Children.Add(new TextBlock { Text = Shorten(item.Command, 190), Foreground = Ui.ThemeBrush("SecondaryTextBrush"), FontSize = 11.2, Margin = new Thickness(0, 4, 12, 0), TextWrapping = TextWrapping.Wrap });
            row.Children.Add(textPanel);
            // The source badge sits in the auto column to the right of the name.
            var sourceBadge = Ui.BuildBadge(DisplayValues.Translate(ValueDomain.StartupSource, item.Source), Ui.ThemeBrush("NavSelectedBrush"), Ui.ThemeBrush("AccentBrush"));
            sourceBadge.Margin = new Thickness(12, 0, 0, 0);
            sourceBadge.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(sourceBadge, 1);
            row.Children.Add(sourceBadge);
            var border = new Border { Background = Ui.ThemeBrush("InputBackgroundBrush"), BorderBrush = Ui.ThemeBrush("CardBorderBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10) };
            border.Margin = new Thickness(0, 4, 0, 4);
            border.Child = row;
            panel.Children.Add(border);
        }

        if (items.Count > collapsedCount)
        {
            var remaining = items.Count - collapsedCount;
            var label = _model.IsExpanded(DiagnosticSection.Startup) ? Loc.T("Diag_ShowLess") : Loc.F("Diag_MoreStartup", remaining);
            panel.Children.Add(CreateDiagnosticExpandButton(label, () => _model.ToggleSection(DiagnosticSection.Startup)));
        }
        return Ui.Card(panel);
    }

    /// <summary>
    /// Storage card: an overall severity badge, a probe notice or empty message, then one row per
    /// disk with status, size and a health badge colored by the disk's own classification.
    /// </summary>
    private Border BuildStorageHealthCard(IReadOnlyList<StorageHealthItem> items, ProbeState state)
    {
        var panel = new StackPanel();
        // The header severity comes from EvaluateStorage on the whole list and probe state; each
        // disk row is classified separately below.
        var severity = DiagnosticHealthService.EvaluateStorage(items, state).Severity;
        var titleGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleGrid.Children.Add(new TextBlock { Text = Loc.T("Diag_StorageHealth"), FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Ui.ThemeBrush("PrimaryTextBrush"), VerticalAlignment = VerticalAlignment.Center });
        var badge = Ui.BuildBadge(DisplayText.DiagnosticSeverity(severity), Ui.ThemeBrush("NavSelectedBrush"), Ui.HealthBrush(severity));
        badge.Margin = new Thickness(8, 0, 0, 0);
        badge.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(badge, 1);
        titleGrid.Children.Add(badge);
        panel.Children.Add(titleGrid);
        // A Partial read gets the standard notice. Otherwise an empty list is described with the
        // Unavailable wording whatever the state, and an Unavailable state that still has items
        // shows no notice.
        if (state == ProbeState.Partial)
            panel.Children.Add(ProbeNotice(ProbeSubject.Storage, state));
        else if (items.Count == 0)
            panel.Children.Add(new TextBlock
            {
                Text = DisplayText.ProbeNotice(ProbeSubject.Storage, ProbeState.Unavailable),
                Foreground = Ui.ThemeBrush("SecondaryTextBrush")
            });
        // Collapsed limit for disk rows; with no items the loop and the toggle both do nothing.
        var showCount = DiagnosticsViewModel.CollapsedCount(DiagnosticSection.Storage, IsAdvancedMode);
        var visible = _model.IsExpanded(DiagnosticSection.Storage) ? items : items.Take(showCount);
        // Three columns per row: names stretch, then size, then the health badge.
        foreach (var item in visible)
        {
            var diskSeverity = DiagnosticHealthService.ClassifyDisk(item);
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var names = new StackPanel();
            names.Children.Add(new TextBlock { Text = Disk(item.Name), Foreground = Ui.ThemeBrush("PrimaryTextBrush"), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // The status is split on ", " and each part translated on its own, e.g. "A, B" becomes
            // the translations of "A" and "B" joined with ", ". The media type is translated the
            // same way.
            names.Children.Add(new TextBlock { Text = Disk(item.MediaType) + "  •  " + string.Join(", ", item.OperationalStatus.Split(", ").Select(Disk)), Foreground = Ui.ThemeBrush("SecondaryTextBrush"), FontSize = 11.4, Margin = new Thickness(0, 3, 12, 0), TextWrapping = TextWrapping.Wrap });
            row.Children.Add(names);
            // Size is rounded to a whole number, e.g. 476.9 becomes "477 GiB"; a missing size
            // shows the unavailable text.
            var size = new TextBlock
            {
                Text = item.SizeGiB is { } sizeGiB ? $"{sizeGiB:0} GiB" : Loc.T("Diag_SizeUnavailable"),
                Foreground = Ui.ThemeBrush("SecondaryTextBrush"),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(14, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(size, 1);
            row.Children.Add(size);
            // The badge shows the translated health text, colored by ClassifyDisk's result for
            // this disk.
            var health = Ui.BuildBadge(Disk(item.Health), Ui.ThemeBrush("NavSelectedBrush"), Ui.HealthBrush(diskSeverity));
            health.Margin = new Thickness(0);
            health.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(health, 2);
            row.Children.Add(health);
            var border = new Border { Background = Ui.ThemeBrush("InputBackgroundBrush"), BorderBrush = Ui.ThemeBrush("CardBorderBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10) };
            border.Margin = new Thickness(0, 4, 0, 4);
            border.Child = row;
            panel.Children.Add(border);
        }
        if (items.Count > showCount)
        {
            var remaining = items.Count - showCount;
            var label = _model.IsExpanded(DiagnosticSection.Storage) ? Loc.T("Diag_ShowLess") : Loc.F("Diag_MoreDrives", remaining);
            panel.Children.Add(CreateDiagnosticExpandButton(label, () => _model.ToggleSection(DiagnosticSection.Storage)));
        }
        return Ui.Card(panel);
    }

    /// <summary>
    /// Network card: adapter name under the title, a status badge colored by ClassifyNetwork, and
    /// four tiles for IP address, gateway, DNS and link speed. It takes no probe state and has no
    /// expand state.
    /// </summary>
    private Border BuildNetworkHealthCard(NetworkHealthSnapshot network)
    {
        var panel = new StackPanel();
        var titleGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel();
        left.Children.Add(new TextBlock { Text = Loc.T("Diag_NetworkHealth"), FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Ui.ThemeBrush("PrimaryTextBrush") });
        // Adapter and all tile values pass through the Network translation helper before display.
        left.Children.Add(new TextBlock { Text = Network(network.Adapter), FontSize = 11.5, Foreground = Ui.ThemeBrush("SecondaryTextBrush"), Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
        titleGrid.Children.Add(left);
        // Only the badge color uses the computed severity; the badge text is the translated
        // status.
        var severity = DiagnosticHealthService.ClassifyNetwork(network);
        var badge = Ui.BuildBadge(Network(network.Status), Ui.ThemeBrush("NavSelectedBrush"), Ui.HealthBrush(severity));
        badge.Margin = new Thickness(12, 0, 0, 0);
        badge.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(badge, 1);
        titleGrid.Children.Add(badge);
        panel.Children.Add(titleGrid);
        var grid = new UniformGrid();
        // Four tiles fill one row in four columns or two rows in two.
        Ui.AttachResponsiveColumns(grid, 1040, narrow: 2, wide: 4);
        grid.Children.Add(DiagnosticInfoTile(Loc.T("Field_IpAddress"), Network(network.IpAddress)));
        grid.Children.Add(DiagnosticInfoTile(Loc.T("Diag_Gateway"), Network(network.Gateway)));
        grid.Children.Add(DiagnosticInfoTile(Loc.T("Diag_Dns"), Network(network.DnsServers)));
        grid.Children.Add(DiagnosticInfoTile(Loc.T("Diag_LinkSpeed"), Network(network.LinkSpeed)));
        panel.Children.Add(grid);
        return Ui.Card(panel);
    }

    /// <summary>
    /// Label/value tile used by the network card, with the value wrapping under the label.
    /// </summary>
    private Border DiagnosticInfoTile(string label, string value)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = label, Foreground = Ui.ThemeBrush("SecondaryTextBrush"), FontSize = 11.2, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = value, Foreground = Ui.ThemeBrush("PrimaryTextBrush"), FontSize = 12.2, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap });
        var border = new Border { Background = Ui.ThemeBrush("InputBackgroundBrush"), BorderBrush = Ui.ThemeBrush("CardBorderBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12) };
        border.Margin = new Thickness(4);
        // A minimum height keeps tiles with short values at least this tall.
        border.MinHeight = 72;
        border.Child = stack;
        return border;
    }

    /// <summary>
    /// Core services card: a summary line colored by the overall service severity, then a tile for
    /// every service, with no collapsing.
    /// </summary>
    private Border BuildServicesCard(IReadOnlyList<ServiceHealthItem> services, ProbeState state)
    {
        var panel = new StackPanel();
        // Overall severity from the list and the probe state; the problem count for the summary
        // line comes from a separate call.
        var severity = DiagnosticHealthService.EvaluateServices(services, state).Severity;
        // Good and Unknown have fixed texts; every other severity shows the number of services
        // with problems.
        var summaryText = severity switch
        {
            HealthSeverity.Good => Loc.T("Diag_CoreServicesNormal"),
            HealthSeverity.Unknown => Loc.T("Diag_CoreServicesUnknown"),
            _ => Loc.F("Diag_CoreServiceProblems", DiagnosticHealthService.CountServiceProblems(services))
        };
        panel.Children.Add(new TextBlock { Text = summaryText, Foreground = Ui.HealthBrush(severity), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        var grid = new UniformGrid();
        Ui.AttachResponsiveColumns(grid, 1060, narrow: 2, wide: 4);
        // Tiles appear in the order the list gives; an empty list leaves only the summary line.
        foreach (var service in services)
        {
            // A service not running as expected gets its state and start-mode line in the
            // attention color.
            var healthy = DiagnosticHealthService.IsRunningAsExpected(service);
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = service.DisplayName, Foreground = Ui.ThemeBrush("PrimaryTextBrush"), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(new TextBlock
            {
                Text = DisplayValues.Translate(ValueDomain.ServiceState, service.State) + " · "
                    + DisplayValues.Translate(ValueDomain.ServiceStartMode, service.StartMode),
                Foreground = healthy ? Ui.ThemeBrush("SecondaryTextBrush") : Ui.HealthBrush(HealthSeverity.Attention),
                FontSize = 11.5,
                Margin = new Thickness(0, 3, 0, 0)
            });
            var tile = new Border { Background = Ui.ThemeBrush("InputBackgroundBrush"), BorderBrush = Ui.ThemeBrush("CardBorderBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(11) };
            tile.Margin = new Thickness(4);
            tile.Child = stack;
            grid.Children.Add(tile);
        }
        panel.Children.Add(grid);
        return Ui.Card(panel);
    }

    /// <summary>
    /// Closing card: repair hint, the snapshot's capture time, and a primary button that asks the
    /// host to open repair.
    /// </summary>
    private Border BuildDiagnosticsRepairFooter(DiagnosticSnapshot snapshot)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        text.Children.Add(new TextBlock { Text = Loc.T("Diag_NeedFix"), FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Ui.ThemeBrush("PrimaryTextBrush") });
        text.Children.Add(new TextBlock { Text = Loc.T("Diag_OpenRepairHint"), Foreground = Ui.ThemeBrush("SecondaryTextBrush"), FontSize = 11.8, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

        // The capture time is passed to the localized format, so its display follows that format
        // string.
        text.Children.Add(new TextBlock
        {
            Text = Loc.F("Diag_Footer", snapshot.CapturedAt),
            Foreground = Ui.ThemeBrush("SecondaryTextBrush"),
            FontSize = 10.8,
            Margin = new Thickness(0, 7, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        grid.Children.Add(text);

        var action = new Button
        {
            Content = Loc.T("Diag_OpenRepair"),
            Height = 38,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The style is applied first so the explicit margin set next is the one kept.
        Ui.ApplyPrimaryButtonStyle(action);
        action.Margin = new Thickness(0);
        action.Click += (_, _) => _host.OpenRepair();
        Grid.SetColumn(action, 1);
        grid.Children.Add(action);

        var border = Ui.Card(grid);
        border.Margin = new Thickness(0, 12, 0, 10);
        border.HorizontalAlignment = HorizontalAlignment.Stretch;
        return border;
    }

    /// <summary>
    /// Read from the host each time, so sections rebuilt after a mode change use the current mode.
    /// </summary>
    private bool IsAdvancedMode => _host.IsAdvancedMode;

    /// <summary>
    /// Translation helpers for disk and network values, used on names, statuses and addresses
    /// alike.
    /// </summary>
    private static string Disk(string value) => DisplayValues.Translate(ValueDomain.Disk, value);

    private static string Network(string value) => DisplayValues.Translate(ValueDomain.Network, value);

    /// <summary>
    /// Leaves strings up to max unchanged; longer ones keep max minus one characters plus an
    /// ellipsis, so the result is exactly max long. Example: 200 characters with max 150 gives 149
    /// characters and "…". The value must not be null, since its Length is read.
    /// </summary>
    private static string Shorten(string value, int max) => value.Length <= max ? value : value[..Math.Max(0, max - 1)] + "…";
}
