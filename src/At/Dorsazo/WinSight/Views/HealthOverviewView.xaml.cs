/*
 * Builds the health overview page in code from a `HealthViewModel` snapshot. It adds a header card
 * with the overall or loading status, an optional incomplete-load warning, a read-only note and a
 * scan button, then a grid with one card per check. Each button calls the model's async scan or
 * refresh methods, or hands work to the host: scan results go to `ShowScanResults`, and detail
 * pages open through `OpenHealthTarget`. Controls reflect the model's state at construction, and
 * nothing in this class rebuilds them later.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Services;
using At.Dorsazo.WinSight.ViewModels;

namespace At.Dorsazo.WinSight.Views;

public partial class HealthOverviewView : UserControl
{
    private readonly HealthViewModel _model;
    /// <summary>
    /// Receives scan results and detail-page requests, so the view itself never navigates.
    /// </summary>
    private readonly IHealthViewHost _host;

    internal HealthOverviewView(HealthViewModel model, IHealthViewHost host)
    {
        InitializeComponent();
        _model = model;
        _host = host;
        // `Root` is a XAML-named panel, so this call must come after `InitializeComponent`.
        BuildOverview(Root);
    }

    private void BuildOverview(StackPanel root)
    {
        IReadOnlyList<HealthCheckResult> checks = _model.Checks;
        // Combines all checks into one severity, used for the header's status text and colour when
        // not loading.
        HealthSeverity overall = SystemHealthService.OverallSeverity(checks);

        // Page-header card with localized status + one read-only re-scan.
        Grid headerGrid = new() { Margin = new Thickness(0, 0, 0, 4) };
        // The star column gives the text all remaining width, and the auto column is sized to the
        // scan button.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel headerText = new();
        headerText.Children.Add(new TextBlock { Text = Loc.T("HealthUi_PcHealth"), FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Ui.ThemeBrush("PrimaryTextBrush") });
        // While loading, the status line shows the current load stage in secondary colour instead
        // of the overall severity.
        headerText.Children.Add(new TextBlock
        {
            Text = _model.IsLoading ? DisplayText.SystemInfo(_model.LoadStage) : DisplayText.HealthOverall(overall),
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = _model.IsLoading ? Ui.ThemeBrush("SecondaryTextBrush") : Ui.HealthBrush(overall),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        // A load that has finished but is incomplete adds an Attention-coloured warning; during
        // loading this line is skipped.
        if (!_model.IsLoading && !_model.IsComplete)
        {
            headerText.Children.Add(new TextBlock
            {
                Text = DisplayText.SystemInfo(SystemInfoProgress.Incomplete),
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = Ui.HealthBrush(HealthSeverity.Attention),
                TextWrapping = TextWrapping.Wrap
            });
        }
        headerText.Children.Add(new TextBlock
        {
            Text = Loc.T("HealthUi_ReadOnlyNote"),
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = Ui.ThemeBrush("SecondaryTextBrush"),
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap
        });
        // Scanning takes precedence over loading in the label, so with both true it reads
        // ScanRunning. The button is disabled in either state.
        Button scanButton = new()
        {
            Content = Loc.T(_model.IsScanning ? "HealthUi_ScanRunning"
                          : _model.IsLoading ? "HealthUi_InfoLoading"
                          : "HealthUi_RunScan"),
            IsEnabled = !_model.IsScanning && !_model.IsLoading,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(12, 0, 0, 0)
        };
        // The assignments below come after the style call, so they override any value it sets for
        // these properties. The margin of 12 in the initializer is replaced by 16.
        Ui.ApplyPrimaryButtonStyle(scanButton);
        scanButton.Margin = new Thickness(16, 0, 0, 0);
        scanButton.MinWidth = 208;
        scanButton.MinHeight = 46;
        scanButton.Padding = new Thickness(20, 10, 20, 10);
        scanButton.FontSize = 13.5;
        scanButton.FontWeight = FontWeights.SemiBold;
        scanButton.VerticalAlignment = VerticalAlignment.Center;
        scanButton.Click += async (_, _) =>
        {
            IReadOnlyList<HealthCheckResult>? results = await _model.ScanAsync();
            // A null result is dropped; only a non-null list reaches the host.
            if (results is not null)
            {
                _host.ShowScanResults(results);
            }
        };
        Grid.SetColumn(headerText, 0);
        Grid.SetColumn(scanButton, 1);
        headerGrid.Children.Add(headerText);
        headerGrid.Children.Add(scanButton);
        root.Children.Add(Ui.Card(headerGrid));

        UniformGrid checkGrid = new() { Margin = new Thickness(0, 4, 0, 0) };
        Ui.AttachResponsiveColumns(checkGrid, 1040, 1, 2);
        // Cards follow the model's order, and an empty list leaves the grid empty.
        foreach (HealthCheckResult check in checks)
        {
            checkGrid.Children.Add(BuildHealthCheckCard(check));
        }
        root.Children.Add(checkGrid);
    }

    /// <summary>Returns a translucent tint of a solid brush, used as a chip background.</summary>
    private static SolidColorBrush Tinted(Brush brush)
    {
        // Precondition: the brush must be a `SolidColorBrush`, otherwise this cast throws
        // `InvalidCastException`.
        Color c = ((SolidColorBrush)brush).Color;
        // Keeps the hue but sets alpha to 32 of 255, about 12.5% opacity.
        return new SolidColorBrush(Color.FromArgb(32, c.R, c.G, c.B));
    }

    private UIElement BuildHealthCheckCard(HealthCheckResult check)
    {
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        Button refreshBtn = Ui.CreateMiniButton(Loc.T("Common_Refresh"));
        refreshBtn.Margin = new Thickness(0);
        refreshBtn.MinWidth = 78;
        refreshBtn.Height = 34;
        refreshBtn.Padding = new Thickness(12, 6, 12, 6);
        refreshBtn.FontSize = 12.5;
        refreshBtn.FontWeight = FontWeights.SemiBold;
        // Refresh is disabled while loading or scanning, with the state read once at construction.
        refreshBtn.IsEnabled = !_model.IsLoading && !_model.IsScanning;
        // Only the check's id is captured, so the model refreshes by id rather than by this result
        // object.
        refreshBtn.Click += async (_, _) => await _model.RefreshCheckAsync(check.Id);
        actions.Children.Add(refreshBtn);

        // Details are offered only when there is a page to open and the check is not Good.
        if (check.TargetPage != AppPage.Home && check.Severity != HealthSeverity.Good)
        {
            Button targetBtn = Ui.CreateMiniButton(Loc.T("HealthUi_OpenDetails"));
            targetBtn.Margin = new Thickness(10, 0, 0, 0);
            targetBtn.MinWidth = 96;
            targetBtn.Height = 34;
            targetBtn.Padding = new Thickness(12, 6, 12, 6);
            targetBtn.FontSize = 12.5;
            targetBtn.FontWeight = FontWeights.SemiBold;
            // The whole check result is passed so the host can pick the target page.
            targetBtn.Click += (_, _) => _host.OpenHealthTarget(check);
            actions.Children.Add(targetBtn);
        }

        StackPanel card = new();
        Grid headerGrid = new();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.Children.Add(new TextBlock { Text = DisplayText.HealthTitle(check.Id), FontWeight = FontWeights.SemiBold, Foreground = Ui.ThemeBrush("PrimaryTextBrush"), VerticalAlignment = VerticalAlignment.Center });
        // A corner radius of 999 far exceeds the badge height, so both ends render as full
        // semicircles.
        Border badge = new()
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 3, 8, 3),
            Background = Tinted(Ui.HealthBrush(check.Severity)),
            Child = new TextBlock
            {
                Text = DisplayText.HealthLabel(check.Severity),
                Foreground = Ui.HealthBrush(check.Severity),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            }
        };
        // The badge goes in the right auto column, while the title stays in column 0 by default.
        Grid.SetColumn(badge, 1);
        headerGrid.Children.Add(badge);
        card.Children.Add(headerGrid);
        card.Children.Add(new TextBlock { Text = DisplayText.Health(check.Summary), Margin = new Thickness(0, 8, 0, 0), Foreground = Ui.ThemeBrush("SecondaryTextBrush"), TextWrapping = TextWrapping.Wrap });
        card.Children.Add(actions);
        // Each check card is wrapped by `Ui.Card`, the same way as the header card.
        return Ui.Card(card);
    }
}
