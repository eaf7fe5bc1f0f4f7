/*
 * Builds the code-only WPF content for the health section, the Home page and the Windows Info page
 * of the main window. BuildHealthOverview runs SystemHealthService over the shared _info snapshot
 * and renders a header card with a scan button plus one card per check from BuildHealthCheckCard.
 * Each card's buttons either re-run one check through _healthModel or jump to another page through
 * OpenHealthTarget. ShowDiagnosticScanResultsPopup shows a modal borderless window of severity
 * counts and recommendations. Small severity switches supply the text, labels and theme-aware
 * colors. ShowHome and ShowWindowsInfo read _info into cards, add extra fields in pro mode and
 * pass the panel to SetPageContent.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Services;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfMessageBox = System.Windows.MessageBox;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfSize = System.Windows.Size;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;

namespace At.Dorsazo.WinSight;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every call evaluates _info again and builds a new tree, so the cards reflect whatever
    /// snapshot _info holds at that moment, including a partial one while loading.
    /// </summary>
    private UIElement BuildHealthOverview()
    {
        var panel = new StackPanel();
        var results = SystemHealthService.Evaluate(_info);
        var overall = SystemHealthService.OverallSeverity(results);

        // The star column takes all width the auto column leaves, so the text wraps beside a
        // button that keeps its natural size.
        var header = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = T("PC Health"),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4")
        });
        // While system info is still loading, the subtitle shows the current load stage in the
        // secondary color instead of a verdict drawn from incomplete data.
        text.Children.Add(new TextBlock
        {
            Text = _systemInfoLoading
                ? T(_systemInfoLoadStage)
                : T(OverallHealthText(overall)),
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = _systemInfoLoading ? ThemeBrush("SecondaryTextBrush", "#D4DDD8") : HealthBrush(overall),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        text.Children.Add(new TextBlock
        {
            Text = T("The full scan is read-only and never runs repair actions automatically."),
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap
        });

        // The label checks the running scan before loading, so a scan in progress wins. The button
        // is disabled in both states, so a second scan cannot start and no scan starts before info
        // is ready.
        var scanButton = new WpfButton
        {
            Content = _healthScanRunning
                ? T("Diagnostic scan running...")
                : _systemInfoLoading
                    ? T("System info loading...")
                    : T("Run full diagnostic scan"),
            IsEnabled = !_healthScanRunning && !_systemInfoLoading,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(12, 0, 0, 0)
        };
        // The settings after the style call take the final values. The initializer's margin of 12
        // is replaced here by 16.
        ApplyPrimaryButtonStyle(scanButton);
        scanButton.Margin = new Thickness(16, 0, 0, 0);
        scanButton.MinWidth = 208;
        scanButton.MinHeight = 46;
        scanButton.Padding = new Thickness(20, 10, 20, 10);
        scanButton.FontSize = 13.5;
        scanButton.FontWeight = FontWeights.SemiBold;
        scanButton.VerticalAlignment = WpfVerticalAlignment.Center;
        // Label and enabled state are fixed when the button is built. They change only when this
        // panel is built again, not while the awaited scan runs.
        scanButton.Click += async (_, _) => await RunFullDiagnosticScanAsync();

        Grid.SetColumn(text, 0);
        Grid.SetColumn(scanButton, 1);
        header.Children.Add(text);
        header.Children.Add(scanButton);
        panel.Children.Add(Card(header));

        // Breakpoint example: an ActualWidth of 1040 gives one column and 1041 gives two. The
        // width is read once, so resizing does not reflow the grid until it is rebuilt. Before the
        // first layout ActualWidth is 0, which gives one column.
        var grid = new UniformGrid
        {
            Columns = ActualWidth <= 1040 ? 1 : 2,
            Margin = new Thickness(0, 4, 0, 0)
        };

        // Cards follow the order in which Evaluate returned the results.
        foreach (var check in results)
        {
            grid.Children.Add(BuildHealthCheckCard(check));
        }

        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// The card holds the check title with a colored severity pill, the summary and action buttons.
    /// Title and summary are localized through DisplayText.
    /// </summary>
    private UIElement BuildHealthCheckCard(HealthCheckResult check)
    {
        var content = new StackPanel();
        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(new TextBlock
        {
            Text = DisplayText.HealthTitle(check.Id),
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
            VerticalAlignment = WpfVerticalAlignment.Center
        });

        // The pill background is the severity color at alpha 32 of 255, about 12.5 percent, so the
        // tint follows the theme. A radius of 999 exceeds half of any realistic height, which
        // rounds the ends fully.
        var badge = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(32, HealthColor(check.Severity).R, HealthColor(check.Severity).G, HealthColor(check.Severity).B)),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 3, 8, 3),
            Child = new TextBlock
            {
                Text = T(HealthLabel(check.Severity)),
                Foreground = HealthBrush(check.Severity),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            }
        };
        Grid.SetColumn(badge, 1);
        titleRow.Children.Add(badge);
        content.Children.Add(titleRow);

        content.Children.Add(new TextBlock
        {
            Text = DisplayText.Health(check.Summary),
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            TextWrapping = TextWrapping.Wrap
        });

        var actions = new StackPanel
        {
            Orientation = WpfOrientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0)
        };

        var refresh = CreateMiniButton("Refresh");
        refresh.Margin = new Thickness(0);
        refresh.MinWidth = 78;
        refresh.Height = 34;
        refresh.Padding = new Thickness(12, 6, 12, 6);
        refresh.FontSize = 12.5;
        refresh.FontWeight = FontWeights.SemiBold;
        // Uses the same gating as the scan button, so a single refresh cannot overlap loading or a
        // full scan.
        refresh.IsEnabled = !_systemInfoLoading && !_healthScanRunning;
        // The handler captures check.Id, not the result object, so the refresh targets the area
        // even after the results are replaced.
        refresh.Click += async (_, _) => await _healthModel.RefreshCheckAsync(check.Id);
        actions.Children.Add(refresh);

        // The link appears only when the check points away from Home and is not Good. Attention,
        // ActionNeeded and Unknown results all get it.
        if (check.TargetPage != AppPage.Home && check.Severity != HealthSeverity.Good)
        {
            var open = CreateMiniButton("Open details");
            open.Margin = new Thickness(10, 0, 0, 0);
            open.MinWidth = 96;
            open.Height = 34;
            open.Padding = new Thickness(12, 6, 12, 6);
            open.FontSize = 12.5;
            open.FontWeight = FontWeights.SemiBold;
            open.Click += (_, _) => OpenHealthTarget(check);
            actions.Children.Add(open);
        }

        content.Children.Add(actions);
        return Card(content);
    }

    /// <summary>
    /// ShowDialog blocks until the window closes. The close button, the Got it button and Escape
    /// each close it.
    /// </summary>
    private void ShowDiagnosticScanResultsPopup(IReadOnlyList<HealthCheckResult> results)
    {
        // WPF requires WindowStyle.None when AllowsTransparency is true. With a transparent
        // background, the rounded Border and its shadow form the visible shape. The height follows
        // the content up to 720, and past that the inner ScrollViewer scrolls.
        var popup = new Window
        {
            Owner = this,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            Width = 620,
            MaxHeight = 720,
            SizeToContent = SizeToContent.Height,
            Title = T("Diagnostic scan result")
        };

        var container = new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = ThemeBrush("CardBackgroundBrush", "#252A2D"),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 0,
                Opacity = 0.35
            }
        };

        var panel = new StackPanel();

        var header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = T("Diagnostic scan result"),
            FontSize = 19,
            FontWeight = FontWeights.Bold,
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
            VerticalAlignment = WpfVerticalAlignment.Center
        });

        var closeButton = new WpfButton
        {
            Width = 30,
            Height = 30,
            Padding = new Thickness(0),
            Margin = new Thickness(10, 0, 0, 0),
            Content = CreateVectorIcon("close_24", 12, ThemeBrush("SecondaryTextBrush", "#D4DDD8"))
        };
        closeButton.Click += (_, _) => popup.Close();
        Grid.SetColumn(closeButton, 1);
        header.Children.Add(closeButton);
        panel.Children.Add(header);

        // Four counting passes feed the summary line. Example: with four Good, one Attention and
        // one Unknown result it reads "4 passed • 1 attention • 0 action needed • 1 unknown".
        var passedCount = results.Count(result => result.Severity == HealthSeverity.Good);
        var attentionCount = results.Count(result => result.Severity == HealthSeverity.Attention);
        var actionCount = results.Count(result => result.Severity == HealthSeverity.ActionNeeded);
        var unknownCount = results.Count(result => result.Severity == HealthSeverity.Unknown);

        var summaryBorder = new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(10),
            Background = ThemeBrush("InputBackgroundBrush", "#252A2D"),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1)
        };

        var summaryText = new StackPanel();
        summaryText.Children.Add(new TextBlock
        {
            Text = $"{passedCount} {T("passed")}  •  {attentionCount} {T("attention")}  •  {actionCount} {T("action needed")}  •  {unknownCount} {T("unknown")}",
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        // The completion line appears only once the model has a scan time. HH formats it in
        // 24-hour time, for example 14:05:09.
        if (_healthModel.LastScanAt.HasValue)
        {
            summaryText.Children.Add(new TextBlock
            {
                Text = $"{T("Completed")}: {_healthModel.LastScanAt:HH:mm:ss}",
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
                FontSize = 11.5
            });
        }

        summaryBorder.Child = summaryText;
        panel.Children.Add(summaryBorder);

        // The list keeps the results order with Attention and ActionNeeded mixed, not grouped by
        // severity. Unknown and Good results are left out.
        var recommendations = results
            .Where(result => result.Severity is HealthSeverity.ActionNeeded or HealthSeverity.Attention)
            .ToList();

        if (recommendations.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = T("No immediate next steps are recommended."),
                Margin = new Thickness(0, 14, 0, 0),
                Foreground = HealthBrush(HealthSeverity.Good),
                FontWeight = FontWeights.SemiBold
            });
        }
        else
        {
            panel.Children.Add(new TextBlock
            {
                Text = T("Recommended next steps"),
                Margin = new Thickness(0, 16, 0, 6),
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4")
            });

            foreach (var recommendation in recommendations)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = $"{DisplayText.HealthTitle(recommendation.Id)}: {DisplayText.Health(recommendation.Recommendation)}",
                    Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = WpfVerticalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 4)
                });
            }
        }

        var footer = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        var gotItButton = new WpfButton
        {
            Content = T("Got it"),
            MinWidth = 96,
            MinHeight = 36,
            HorizontalAlignment = WpfHorizontalAlignment.Right
        };
        gotItButton.Click += (_, _) => popup.Close();
        DockPanel.SetDock(gotItButton, Dock.Right);
        footer.Children.Add(gotItButton);
        panel.Children.Add(footer);

        // Scrolling happens inside the rounded container, so the border and shadow stay fixed
        // while long recommendation lists scroll.
        container.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = panel
        };
        popup.Content = container;
        // PreviewKeyDown tunnels from the window down, so Escape closes the popup even while a
        // child such as a button has focus.
        popup.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                popup.Close();
            }
        };
        // Owner is set to this main window, so the popup centers over it and stays above it while
        // modal.
        popup.ShowDialog();
    }

    /// <summary>
    /// Maps the target page to a Nav index and does nothing if Nav does not exist yet. The indices
    /// assume Nav items in the order 0 Home, 1 Windows, 2 System, 4 Repair, so reordering the
    /// navigation means updating these numbers.
    /// </summary>
    private void OpenHealthTarget(HealthCheckResult check)
    {
        if (Nav == null)
        {
            return;
        }

        switch (check.TargetPage)
        {
            case AppPage.Windows:
                Nav.SelectedIndex = 1;
                break;
            case AppPage.System:
                Nav.SelectedIndex = 2;
                break;
            case AppPage.Repair:
                // The repair page receives an action title to focus; checks other than updates and
                // events clear it to null so a focus from an earlier visit does not linger.
                _repairModel.RequestFocus(Repair.RepairRules.HealthFocusTitle(check.Id), afterRelaunch: false);
                // The focus request is made before the selection changes, so it is already
                // recorded when the repair page is selected.
                Nav.SelectedIndex = 4;
                break;
            // Home, and any page not listed above, falls back to index 0.
            default:
                Nav.SelectedIndex = 0;
                break;
        }
    }

    /// <summary>
    /// Unknown, and any value without its own arm, falls to the "still being determined" text.
    /// </summary>
    private static string OverallHealthText(HealthSeverity severity) => severity switch
    {
        HealthSeverity.Good => "Overall health looks good.",
        HealthSeverity.Attention => "Some items need attention.",
        HealthSeverity.ActionNeeded => "One or more items need action.",
        _ => "Health status is still being determined."
    };

    private static string HealthLabel(HealthSeverity severity) => severity switch
    {
        HealthSeverity.Good => "Good",
        HealthSeverity.Attention => "Attention",
        HealthSeverity.ActionNeeded => "Action needed",
        _ => "Unknown"
    };

    /// <summary>
    /// Returns a new brush on every call, so each element gets its own instance.
    /// </summary>
    private Brush HealthBrush(HealthSeverity severity)
    {
        return new SolidColorBrush(HealthColor(severity));
    }

    /// <summary>
    /// Dark mode uses lighter tints and light mode darker shades, keeping severity text readable on
    /// either background. Each call parses the hex string again.
    /// </summary>
    private Color HealthColor(HealthSeverity severity) => severity switch
    {
        HealthSeverity.Good => (Color)ColorConverter.ConvertFromString(_isDarkMode ? "#86EFAC" : "#15803D"),
        HealthSeverity.Attention => (Color)ColorConverter.ConvertFromString(_isDarkMode ? "#FCD34D" : "#B45309"),
        HealthSeverity.ActionNeeded => (Color)ColorConverter.ConvertFromString(_isDarkMode ? "#FCA5A5" : "#B91C1C"),
        _ => (Color)ColorConverter.ConvertFromString(_isDarkMode ? "#D4DDD8" : "#64748B")
    };

    /// <summary>
    /// Rebuilds the Home page from _info on each call. The health section is the HealthOverviewView
    /// over _healthModel, not BuildHealthOverview.
    /// </summary>
    private void ShowHome()
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(H2("Home"));
        panel.Children.Add(new TextBlock
        {
            Text = "A quick health view of storage, updates, restart state, activation, critical Windows events and firewall status.",
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new Views.HealthOverviewView(_healthModel, this));

        panel.Children.Add(SectionTitle("System Overview"));
        // Uses the same 1040-pixel breakpoint as the health grid, read once at build time.
        var overview = new UniformGrid { Columns = ActualWidth <= 1040 ? 1 : 2 };
        overview.Children.Add(Card(Field("Activation", ActivationLine())));
        // Uses OsBuild when present and BuildLab only when OsBuild is null.
        overview.Children.Add(Card(Field("Windows Build", _info?.OsBuild ?? _info?.BuildLab)));
        overview.Children.Add(Card(Field("System Drive", DiskCSummary())));
        overview.Children.Add(Card(Field("Last Windows Update", DisplayText.Date(_info?.LastWindowsUpdate))));
        overview.Children.Add(Card(Field("Uptime", _info?.Uptime ?? "Unknown")));
        // Each part falls back on its own. A missing percentage with state "Charging" yields
        // "Unknown% - Charging", and a null _info yields "Unknown% - Unknown".
        overview.Children.Add(Card(Field("Battery", (_info?.BatteryPercentage ?? "Unknown") + "% - " + (_info?.BatteryState ?? "Unknown"))));
        panel.Children.Add(overview);

        // Computed before the pro-mode branch. The OEM key card appears only when pro mode is on
        // and this flag is true.
        var hasOemForHome = !IsUnavailableValue(_info?.OemKey);
        panel.Children.Add(SectionTitle("Product & Licensing"));
        panel.Children.Add(Card(Field("Product Name", _info?.ProductName)));
        // SensitiveField gets both the masked and the full key. How it chooses between them is
        // decided inside that helper.
        panel.Children.Add(Card(SensitiveField("Installed Key (may be generic)", _info?.ProductKeyMasked, _info?.ProductKey)));
        if (_isProMode)
        {
            if (hasOemForHome)
            {
                panel.Children.Add(Card(SensitiveField("OEM Key (BIOS)", _info?.OemKeyMasked, _info?.OemKey)));
            }
            panel.Children.Add(Card(Field("Product ID", _info?.ProductId)));
        }

        SetPageContent(panel);
    }

    /// <summary>
    /// Lists basic Windows identity fields from _info. Pro mode appends four licensing and version
    /// fields.
    /// </summary>
    private void ShowWindowsInfo()
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(H2("Windows Info"));
        panel.Children.Add(Card(Field("Current User", _info?.UserName)));
        panel.Children.Add(Card(Field("Edition ID", _info?.EditionId)));
        panel.Children.Add(Card(Field("Install Date", DisplayText.Date(_info?.InstallDate))));
        panel.Children.Add(Card(Field("OS Architecture", _info?.OsArch)));
        panel.Children.Add(Card(Field("Computer Name", _info?.ComputerName)));
        panel.Children.Add(Card(Field("Windows Directory", _info?.WindowsDir)));
        panel.Children.Add(Card(Field("System Root", _info?.SystemRoot)));
        if (_isProMode)
        {
            panel.Children.Add(Card(Field("License Channel", _info?.LicenseChannel)));
            panel.Children.Add(Card(Field("Device ID", _info?.DeviceGuid)));
            panel.Children.Add(Card(Field("Version", _info?.DisplayVersion)));
            panel.Children.Add(Card(Field("ProductKey Channel", _info?.ProductKeyChannel)));
        }
        // Hands the finished panel to SetPageContent to display, as ShowHome does.
        SetPageContent(panel);
    }
}
