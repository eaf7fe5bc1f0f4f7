/*
 * Builds the main window and its diagnostics page. The constructor sets up view models, detects
 * administrator rights, loads UI preferences, applies the theme and wires the Basic/Advanced mode
 * toggle before showing Home. Navigation changes go through RefreshCurrentPage, which maps the Nav
 * index to a page. RefreshDiagnosticsAsync fills shared fields (snapshot, loading flag, error,
 * progress percent and stage) and redraws the Diagnostics page whenever it is selected. The Build
 * and Card helpers turn that state into progress, health-summary and performance cards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight;

public partial class MainWindow : Window
{
        private MachineInfo? _info;
        private TextBox _console;
        /// <summary>
        /// The repair view model's console, which the Repair page shows and the Save page writes out.
        /// </summary>
        private Repair.ConsoleLogBuffer _consoleLog => _repairModel.Console;
        /// <summary>
        /// Both gates start with a count of one and allow at most one, so only one caller at a time
        /// can hold each.
        /// </summary>
        private readonly SemaphoreSlim _repairGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _systemInfoGate = new SemaphoreSlim(1, 1);
        private CancellationTokenSource? _activeRepairCts;
        private Button _cancelRepairButton;
        private TextBlock _repairSearchFeedback;
        private readonly List<Button> _repairActionButtons = new();
        private readonly List<(FrameworkElement element, string normalizedText)> _repairActionTiles = new();
        private readonly List<(FrameworkElement card, Border header, RotateTransform chevron, Panel content, string title)> _repairCategories = new();
        /// <summary>
        /// These defaults are set by field initializers, which run before the constructor calls
        /// LoadUiPreferences.
        /// </summary>
        private bool _isDarkMode = true;
        private string _language = "English";
        private bool _isProMode = false;
        private DataGrid _diskLifeGrid;
        private bool _confirmRiskyActions = true;
        private bool _showAdminChecks = true;
        private bool _showRiskyActions = true;
        private string _lastExportDirectory = "";
        private TextBlock _repairStatusText;
        /// <summary>
        /// Readonly, so it is set once in the constructor and never changes while the window lives.
        /// </summary>
        private readonly bool _isAdmin;
        private bool _dryRunMode;
        private bool _systemInfoLoading;
        private bool _healthScanRunning;
        private IReadOnlyList<HealthCheckResult>? _lastHealthScanResults;
        private DateTime? _lastHealthScanAt;
        private string? _startupRepairAction;
        private readonly string _uiPrefsPath;
        private string _systemInfoLoadStage = "Starting...";
        /// <summary>
        /// Stays null until a scan in RefreshDiagnosticsAsync succeeds; once it is set, only a
        /// forced refresh runs another scan.
        /// </summary>
        private DiagnosticSnapshot? _diagnosticSnapshot;
        /// <summary>
        /// Guards RefreshDiagnosticsAsync against a second scan starting while one is in flight.
        /// </summary>
        private bool _diagnosticsLoading;
        private string? _diagnosticsError;
        /// <summary>
        /// Progress percent and stage text are written by the progress callback and read by
        /// BuildDiagnosticsLoadingCard.
        /// </summary>
        private int _diagnosticsProgressPercent;
        private string _diagnosticsProgressStage = "Preparing diagnostics...";
        /// <summary>
        /// Section expansion flags; a forced refresh sets all six back to collapsed.
        /// </summary>
        private bool _startupExpanded;
        private bool _errorsExpanded;
        private bool _warningsExpanded;
        private bool _crashesExpanded;
        private bool _driverIssuesExpanded;
        private bool _storageExpanded;

        public MainWindow()
        {
            // Must run first, because later steps read or change named controls such as
            // RestartAdminTopBarButton and ModeHintButton.
            InitializeComponent();
            CreateViewModels();
            _isAdmin = IsAdministrator();
            ParseStartupNavigationArguments();
            // Resolves to a WinSight folder under the user's roaming application data, ending in
            // ui-preferences.json; it is set before LoadUiPreferences runs.
            _uiPrefsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WinSight",
                "ui-preferences.json");
            LoadUiPreferences();
            Loaded += MainWindow_Loaded;

            // Runs after LoadUiPreferences so the theme uses the loaded _isDarkMode value rather
            // than the default.
            ApplyTheme(_isDarkMode);

            // Named controls are null-checked before use throughout this constructor.
            if (RestartAdminTopBarButton is not null)
            {
                // The relaunch button is shown only when the process lacks administrator rights.
                RestartAdminTopBarButton.Visibility = _isAdmin ? Visibility.Collapsed : Visibility.Visible;
            }

            if (ModeHintButton is not null)
            {
                ModeHintButton.ToolTip = T("Click to switch between Basic and Advanced mode");
                // Flips the mode, updates the button, saves the choice, then rebuilds the visible
                // page so mode-dependent content is redrawn.
                ModeHintButton.Click += (_, _) =>
                {
                    _isProMode = !_isProMode;
                    UpdateModeHint();
                    SaveUiPreferences();
                    RefreshCurrentPage();
                };
            }

            UpdateModeHint();
            ApplyStaticLocalization();
            ShowHome();
        }

        /// <summary>
        /// Startup navigation is restored before the health model loads, so the requested page
        /// appears without waiting for that load.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RestoreStartupNavigation();
            await _healthModel.LoadAsync();
        }

        private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshCurrentPage();
        }

        /// <summary>
        /// When already elevated, this only shows an information message; otherwise it asks to
        /// relaunch with the "advanced checks" reason and false.
        /// </summary>
        private void RestartAdminTopBarButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isAdmin)
            {
                MessageBox.Show(
                    T("WinSight is already running as Administrator."),
                    T("Administrator mode"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Not reached when elevated, because of the return above.
            PromptAdminRelaunch("advanced checks", false);
        }

        /// <summary>
        /// Nav item order must match these indices (0 Home through 6 Settings). A null Nav, no
        /// selection (-1) or any index above 6 falls back to Home.
        /// </summary>
        private void RefreshCurrentPage()
        {
            if (Nav is null || Nav.SelectedIndex < 0)
            {
                ShowHome();
                return;
            }

            switch (Nav.SelectedIndex)
            {
                case 0: ShowHome(); break;
                case 1: ShowWindowsInfo(); break;
                case 2: ShowSystemInfo(); break;
                case 3: ShowDiagnostics(); break;
                case 4: ShowRepair(); break;
                case 5: ShowSave(); break;
                case 6: ShowSettings(); break;
                default: ShowHome(); break;
            }
        }

        private void UpdateModeHint()
        {
            // The same localized label is used for the button text and the tooltip.
            var modeLabel = _isProMode ? T("Advanced") : T("Basic");

            if (ModeHintButtonText is not null)
                ModeHintButtonText.Text = modeLabel;

            if (ModeHintButtonIcon is not null)
            {
                var iconKey = _isProMode ? "star_24" : "info_24";
                // SetResourceReference sets a dynamic resource link, so the icon follows later
                // changes to the star_24 or info_24 resource.
                ModeHintButtonIcon.SetResourceReference(System.Windows.Shapes.Path.DataProperty, iconKey);
            }

            if (ModeHintButton is not null)
                ModeHintButton.ToolTip = IsGerman ? $"Modus: {modeLabel}" : $"Mode: {modeLabel}";
        }

        private void ShowDiagnostics()
        {
            // Rendering before ShowView makes the view show current state the moment it appears.
            _diagnosticsView.Render();
            ShowView(_diagnosticsView);
            // The first visit starts a scan. After a failed or cancelled scan only Refresh starts
            // another, and the model ignores this call while a scan runs.
            _ = _diagnosticsModel.RefreshIfNeverScannedAsync();
        }

        /// <summary>
        /// Returns at once if a scan is running or, when force is false, if a snapshot exists.
        /// Example: the first call with force false and no snapshot scans; a later call with force
        /// false returns; a call with force true scans again.
        /// </summary>
        private async Task RefreshDiagnosticsAsync(bool force)
        {
            if (_diagnosticsLoading || (!force && _diagnosticSnapshot is not null))
                return;

            _diagnosticsLoading = true;
            _diagnosticsError = null;
            _diagnosticsProgressPercent = 0;
            _diagnosticsProgressStage = "Preparing diagnostics...";

            // Only forced refreshes collapse the sections, so an initial scan keeps any expansion
            // state already set.
            if (force)
            {
                _startupExpanded = false;
                _errorsExpanded = false;
                _warningsExpanded = false;
                _crashesExpanded = false;
                _driverIssuesExpanded = false;
                _storageExpanded = false;
            }

            // Redraws only while Diagnostics (index 3) is selected, so the loading card appears
            // right away without switching pages.
            if (Nav?.SelectedIndex == 3)
                ShowDiagnostics();

            try
            {
                // Progress<T> created on the UI thread posts each report back to that thread's
                // context, so this callback can update fields and UI directly.
                var progress = new Progress<DiagnosticProgress>(state =>
                {
                    _diagnosticsProgressPercent = state.Percent;
                    _diagnosticsProgressStage = DisplayText.Stage(state.Stage);
                    if (Nav?.SelectedIndex == 3)
                        ShowDiagnostics();
                });

                var diagnosticsService = new AdvancedDiagnosticsService();
                // The snapshot is replaced only when capture succeeds; after an exception the
                // previous snapshot, if any, stays.
                _diagnosticSnapshot = await diagnosticsService.CaptureAsync(progress);
            }
            catch (Exception ex)
            {
                // The message is kept for display and the full exception goes to the diagnostics
                // log.
                _diagnosticsError = ex.Message;
                DiagnosticsLog.Error("Advanced diagnostics scan failed", ex);
            }
            finally
            {
                    // Cleared in finally so a failed scan does not block later refreshes; the
                    // final redraw shows either the result or the error.
                    _diagnosticsLoading = false;
                    if (Nav?.SelectedIndex == 3)
                        ShowDiagnostics();
            }
        }

        private Border BuildDiagnosticsLoadingCard()
        {
            var content = new StackPanel();

            var progressHeader = new Grid();
            // The stage text takes the remaining width and the percent label its natural width on
            // the right.
            progressHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            progressHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            progressHeader.Children.Add(new TextBlock
            {
                Text = T(_diagnosticsProgressStage),
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
                VerticalAlignment = VerticalAlignment.Center
            });

            var percent = new TextBlock
            {
                Text = $"{_diagnosticsProgressPercent}%",
                Foreground = ThemeBrush("AccentBrush", "#86E0B2"),
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(percent, 1);
            progressHeader.Children.Add(percent);
            content.Children.Add(progressHeader);

            content.Children.Add(new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = _diagnosticsProgressPercent,
                Height = 9,
                Margin = new Thickness(0, 10, 0, 0),
                Foreground = ThemeBrush("AccentBrush", "#86E0B2"),
                Background = ThemeBrush("InputBackgroundBrush", "#2B3033"),
                BorderThickness = new Thickness(0)
            });

            content.Children.Add(new TextBlock
            {
                Text = T("Scanning this PC locally. No changes are made."),
                Margin = new Thickness(0, 8, 0, 0),
                Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
                FontSize = 11.2,
                TextWrapping = TextWrapping.Wrap
            });

            var loading = Card(content);
            loading.Margin = new Thickness(0, 4, 0, 10);
            return loading;
        }

        private Border BuildDiagnosticsHealthSummary(DiagnosticSnapshot snapshot)
        {
            // CPU and memory need 90 percent or more, disk activity 95 or more. Example: CPU 92
            // with memory 40 and disk 10 marks performance as needing attention.
            var hasPerformanceAttention = snapshot.Performance.CpuPercent >= 90
                || snapshot.Performance.MemoryUsedPercent >= 90
                || snapshot.Performance.DiskActivePercent >= 95;
            // Attention if any driver issue, any crash in seven days, high load, or errors at or
            // above the service threshold; warnings never change it.
            var overall = snapshot.DriverIssues.Count > 0
                || snapshot.CrashCount7Days > 0
                || hasPerformanceAttention
                || snapshot.ErrorCount7Days >= DiagnosticHealthService.ErrorAttentionThreshold
                    ? "Attention"
                    : "Good";
            var overallBrush = overall == "Good" ? HealthBrush(HealthSeverity.Good) : HealthBrush(HealthSeverity.Attention);

            var content = new StackPanel();

            var header = new DockPanel();
            // A corner radius far larger than the badge's height rounds it into a pill.
            var badge = new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(12, 5, 12, 5),
                Background = ThemeBrush("NavSelectedBrush", "#32383B"),
                BorderBrush = overallBrush,
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = T(overall),
                    Foreground = overallBrush,
                    FontWeight = FontWeights.SemiBold
                }
            };
            // The badge is docked right before the title is added; the title, as the last child,
            // fills the remaining width.
            DockPanel.SetDock(badge, Dock.Right);
            header.Children.Add(badge);
            header.Children.Add(new TextBlock
            {
                Text = T("System Health"),
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
                VerticalAlignment = VerticalAlignment.Center
            });
            content.Children.Add(header);

            var tiles = new UniformGrid
            {
                Columns = ActualWidth <= 1050 ? 2 : 4,
                Margin = new Thickness(0, 12, 0, 0)
            };
            tiles.Children.Add(DiagnosticStatusTile("Performance", hasPerformanceAttention ? "High load detected" : "Looks normal", hasPerformanceAttention ? HealthSeverity.Attention : HealthSeverity.Good));
            tiles.Children.Add(DiagnosticStatusTile("Recent crashes", snapshot.CrashCount7Days == 0 ? "None detected" : $"{snapshot.CrashCount7Days} detected", snapshot.CrashCount7Days == 0 ? HealthSeverity.Good : HealthSeverity.Attention));
            tiles.Children.Add(DiagnosticStatusTile("Drivers", snapshot.DriverIssues.Count == 0 ? "No issues" : $"{snapshot.DriverIssues.Count} issue(s)", snapshot.DriverIssues.Count == 0 ? HealthSeverity.Good : HealthSeverity.Attention));
            // Uses the same error threshold as the overall badge; the warning count is shown but
            // does not affect severity.
            tiles.Children.Add(DiagnosticStatusTile("Event log", $"{snapshot.ErrorCount7Days} errors • {snapshot.WarningCount7Days} warnings", snapshot.ErrorCount7Days >= DiagnosticHealthService.ErrorAttentionThreshold ? HealthSeverity.Attention : HealthSeverity.Good));
            content.Children.Add(tiles);

            return Card(content);
        }

        private Border DiagnosticStatusTile(string title, string value, HealthSeverity severity)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = T(title), Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"), FontSize = 11.5 });
            // The value text, including composed strings such as a crash count, is passed through
            // T as well.
            stack.Children.Add(new TextBlock { Text = T(value), Foreground = HealthBrush(severity), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
            return new Border
            {
                Background = ThemeBrush("InputBackgroundBrush", "#2B3033"),
                BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(13),
                Margin = new Thickness(4),
                Child = stack
            };
        }

        private UIElement BuildPerformanceCards(PerformanceSnapshot p)
        {
            // This layout switches at 1060 pixels, not at the 1050 used by the health summary
            // tiles.
            var grid = new UniformGrid { Columns = ActualWidth <= 1060 ? 2 : 4 };
            grid.Children.Add(PerformanceCard("CPU", Percent(p.CpuPercent), PerformanceHint(p.CpuPercent, 80, 90)));
            // Both memory figures must be present; otherwise the hint text is shown. Example: 5.23
            // and 15.9 format as "5.2 / 15.9 GiB used".
            grid.Children.Add(PerformanceCard("Memory", Percent(p.MemoryUsedPercent), p.MemoryUsedGiB is null || p.MemoryTotalGiB is null ? "Usage unavailable" : $"{p.MemoryUsedGiB:0.0} / {p.MemoryTotalGiB:0.0} GiB used"));
            grid.Children.Add(PerformanceCard("Disk", Percent(p.DiskActivePercent), p.DiskReadWriteMBps is null ? "Throughput unavailable" : $"{p.DiskReadWriteMBps:0.0} MB/s read + write"));
            // "Unknown" marks that no top process is known; the process MiB value is formatted
            // with no decimals.
            grid.Children.Add(PerformanceCard("Processes", p.ProcessCount.ToString(), p.TopMemoryProcess == "Unknown" ? "Top memory process unavailable" : $"Top RAM: {p.TopMemoryProcess} • {p.TopMemoryProcessMiB:0} MiB"));
            return grid;
        }

        private Border PerformanceCard(string title, string value, string detail)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = T(title), Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"), FontWeight = FontWeights.SemiBold });
            // Only the title and detail go through T; the value shows as formatted.
            stack.Children.Add(new TextBlock { Text = value, Foreground = ThemeBrush("AccentBrush", "#86E0B2"), FontSize = 26, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 5, 0, 2) });
            stack.Children.Add(new TextBlock { Text = T(detail), Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
            return Card(stack);
        }
}
