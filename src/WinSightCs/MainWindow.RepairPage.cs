/*
 * Builds the Diagnose & Repair page's disk-life panel and help popups, and saves the window's UI
 * settings. SaveUiPreferences copies the current window fields into a UiPreferences object and
 * writes it through UiPreferencesStore; any failure is logged as a warning and not rethrown.
 * ShowRepair renders the repair view, shows it and then completes rendering, in that order.
 * AddSmartDiskLifePanel builds a read-only disk grid and a refresh button whose click depends on
 * admin rights and dry-run mode, then hands the panel to AddCategoryIfAnyActions. The remaining
 * helpers build the info button, badges, pills and the modal help popup that show an action's
 * CommandHelpInfo.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using At.Dorsazo.WinSight.Repair;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight;

public partial class MainWindow : Window
{
    // ============================================================
    // UI Preferences Persistence
    // ============================================================
    private void SaveUiPreferences()
    {
        // Every step, including directory creation and the store write, sits inside this try, so a
        // failed save only logs a warning and the caller carries on.
        try
        {
            string path = _uiPrefsPath;
            var dir = Path.GetDirectoryName(path);
            // GetDirectoryName gives null or empty for a bare file name, and the guard then skips
            // creation. CreateDirectory does nothing when the folder already exists.
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

            // Takes the field values as they are at call time, so any later change is only
            // persisted if this method runs again.
            var prefs = new UiPreferences
            {
                DryRunMode = _dryRunMode,
                ConfirmRiskyActions = _confirmRiskyActions,
                ShowAdminChecks = _showAdminChecks,
                ShowRiskyActions = _showRiskyActions,
                IsProMode = _isProMode,
                IsDarkMode = _isDarkMode,
                Language = _language,
                LastExportDirectory = _lastExportDirectory
            };
            UiPreferencesStore.Save(path, prefs);
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning("UI preferences could not be saved: " + ex.Message);
        }
    }

    // ============================================================
    // Diagnose & Repair
    // ============================================================
    private void ShowRepair()
    {
        // Render must run before ShowView so the page is shown with freshly built content.
        _repairView.Render();
        ShowView(_repairView);
        // The new buttons take the running state, and a pending focus request is taken, only once
        // the page is shown.
        _repairView.CompleteRendering();
    }

    /// <summary>
    /// Children fill the cells left to right, and rows are added as needed. With the default of two
    /// columns, four buttons make a 2×2 block.
    /// </summary>
    private UniformGrid CreateCommandMatrix(int columns = 2)
    {
        return new UniformGrid
        {
            Columns = columns,
            Margin = new Thickness(0, 0, 0, 2)
        };
    }

    // Adds the SMART / disk life panel.
    private bool AddSmartDiskLifePanel(Panel page)
    {
        var panel = new StackPanel();

        // Stored in a field so other code can fill it. The columns are declared by hand and bind
        // to the Disk, Used and Life properties of each row item.
        _diskLifeGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            RowHeaderWidth = 0,
            MaxHeight = 220,
            MinColumnWidth = 100,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // The star width gives the disk name the leftover space, while the Used and Life columns
        // size to their content.
        _diskLifeGrid.Columns.Add(new DataGridTextColumn
        {
            Header = T("Disk"),
            Binding = new Binding("Disk"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });

        _diskLifeGrid.Columns.Add(new DataGridTextColumn
        {
            Header = T("Used %"),
            Binding = new Binding("Used"),
            Width = DataGridLength.Auto
        });

        _diskLifeGrid.Columns.Add(new DataGridTextColumn
        {
            Header = T("Life % / Status"),
            Binding = new Binding("Life"),
            Width = DataGridLength.Auto
        });

        // The star column holds the refresh button and the auto column holds the info icon, so the
        // button stretches and the icon keeps its 28-pixel size.
        var buttonGrid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var smartRefreshButton = new Button { Content = "Refresh SMART / Life", HorizontalContentAlignment = HorizontalAlignment.Left };
        ApplyPrimaryButtonStyle(smartRefreshButton);
        smartRefreshButton.Margin = new Thickness(0, 0, 8, 0);
        var smartRefreshAction = RepairActionCatalog.SmartDiskLifeRefresh;
        CommandHelpInfo smartLifeHelp = BuildHelpInfo(smartRefreshAction);

        // The button is added to the shared _repairActionButtons list, as the other repair buttons
        // are, with the action title as its Tag.
        smartRefreshButton.Tag = smartRefreshAction.Title;
        _repairActionButtons.Add(smartRefreshButton);

        Button infoButton = CreateInfoIconButton(smartLifeHelp);

        // This is checked once, when the panel is built. Without admin rights the button stays
        // clickable but is dimmed to 0.72 opacity, and its click offers an admin relaunch instead
        // of running the refresh.
        if (!_isAdmin && smartLifeHelp.NeedsAdmin)
        {
            smartRefreshButton.Opacity = 0.72;
            smartRefreshButton.ToolTip = "Requires Administrator rights. Click to restart WinSight in admin mode.";
            smartRefreshButton.Click += (_, _) => PromptAdminRelaunch(smartLifeHelp.Title, true);
        }
        else
        {
            // _dryRunMode is read on each click, not when the button is built, so switching dry
            // run later still affects this button.
            smartRefreshButton.Click += async (_, _) =>
            {
                // Dry run only echoes the title and command line to the console and returns.
                // The disk-life refresh is not started, so the grid keeps its current contents.
                if (_dryRunMode)
                {
                    AppendConsoleLine($"[DRY RUN] {smartLifeHelp.Title}");
                    AppendConsoleLine($"Command: {smartLifeHelp.CommandLine}");
                    AppendConsoleLine(T("No command was executed."));
                    AppendConsoleLine(string.Empty);
                    return;
                }

                await _repairModel.StartDiskLifeRefreshAsync();
            };
        }

        Grid.SetColumn(smartRefreshButton, 0);
        Grid.SetColumn(infoButton, 1);

        buttonGrid.Children.Add(smartRefreshButton);
        buttonGrid.Children.Add(infoButton);

        panel.Children.Add(_diskLifeGrid);
        panel.Children.Add(buttonGrid);

        // The panel reaches the page only through this helper, and its return value is passed
        // straight back to the caller.
        return AddCategoryIfAnyActions(page, "SMART / Disk Life (Used & Life %)", panel, true, true);
    }

    private Button CreateInfoIconButton(CommandHelpInfo info)
    {
        var button = new Button
        {
            ToolTip = T("Learn what this action does"),
            Width = 28,
            Height = 28,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(0),
            Background = ThemeBrush("InputBackgroundBrush", "#252A2D"),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Content = CreateVectorIcon("info_24", 14, ThemeBrush("SecondaryTextBrush", "#D4DDD8"))
        };

        // The handler captures this button's own CommandHelpInfo, so each info button opens help
        // for its own action.
        button.Click += (_, _) => ShowInfoPopup(info);
        return button;
    }

    private Border BuildBadge(string text, Brush bg, Brush fg)
    {
        // The text goes through T before it is shown. The right and bottom margins space the
        // badges apart when a WrapPanel wraps them.
        return new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 8, 8),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = T(text),
                Foreground = fg,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            }
        };
    }

    private void ShowInfoPopup(CommandHelpInfo info)
    {
        // The window has no chrome and a transparent background, so the rounded Border with its
        // drop shadow forms the visible shape. The width is fixed at 620 and the height follows
        // the content. Owner with CenterOwner centers it over the main window.
        Window popup = new Window
        {
            Owner = this,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Width = 620,
            SizeToContent = SizeToContent.Height,
            Title = T(info.Title)
        };

        var shell = new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = ThemeBrush("CardBackgroundBrush", "#252A2D"),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18),
            Effect = new DropShadowEffect
            {
                BlurRadius = 22,
                ShadowDepth = 0,
                Opacity = 0.35
            }
        };

        var root = new StackPanel();

        var header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A corner radius of 999 is larger than half of 34, so the 34×34 border is drawn as a
        // circle.
        var accent = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(999),
            Background = ThemeBrush("NavSelectedBrush", "#32383B"),
            Margin = new Thickness(0, 0, 10, 0),
            Child = new Viewbox { Child = CreateVectorIcon("info_24", 18, ThemeBrush("AccentBrush", "#86E0B2")) }
        };

        var title = new TextBlock
        {
            Text = T(info.Title),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };

        var close = new Button
        {
            Width = 30,
            Height = 30,
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            Content = CreateVectorIcon("close_24", 12, ThemeBrush("SecondaryTextBrush", "#D4DDD8"))
        };
        close.Click += (_, _) => popup.Close();

        Grid.SetColumn(accent, 0);
        Grid.SetColumn(title, 1);
        Grid.SetColumn(close, 2);
        header.Children.Add(accent);
        header.Children.Add(title);
        header.Children.Add(close);

        var metaRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };

        if (info.NeedsAdmin)
        {
            // These colors come from fixed hex values picked by _isDarkMode, not from theme
            // brushes, so they do not follow other theme changes.
            metaRow.Children.Add(BuildBadge("Admin required",
                _isDarkMode ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#312916")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF3C7")),
                _isDarkMode ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCD34D")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#92400E"))));
        }

        if (info.MayNeedReboot)
        {
            metaRow.Children.Add(BuildBadge("Reboot may be needed",
                ThemeBrush("NavSelectedBrush", "#32383B"),
                ThemeBrush("AccentBrush", "#86E0B2")));
        }

        // The runtime badge is always added, after the optional admin and reboot badges. Its text
        // is translated by BuildBadge.
        metaRow.Children.Add(BuildBadge(info.Runtime,
            _isDarkMode ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1f2430")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0")),
            ThemeBrush("SecondaryTextBrush", "#D4DDD8")));

        // The command line is shown as is, in monospace, while the title and labels pass through
        // T.
        var commandChip = new Border
        {
            Margin = new Thickness(0, 2, 0, 14),
            Padding = new Thickness(10, 8, 10, 8),
            Background = ThemeBrush("InputBackgroundBrush", "#252A2D"),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = new TextBlock
            {
                Text = info.CommandLine,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4")
            }
        };

        var actionRow = new DockPanel();
        // Got it, the close button and Escape all close the same dialog and do nothing else.
        var gotIt = new Button
        {
            Content = T("Got it"),
            MinWidth = 92,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        gotIt.Click += (_, _) => popup.Close();
        DockPanel.SetDock(gotIt, Dock.Right);
        actionRow.Children.Add(gotIt);

        root.Children.Add(header);
        root.Children.Add(metaRow);
        root.Children.Add(new TextBlock
        {
            Text = T("Command preview"),
            Margin = new Thickness(0, 0, 0, 6),
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4")
        });
        root.Children.Add(commandChip);
        root.Children.Add(actionRow);

        shell.Child = root;
        popup.Content = shell;
        // PreviewKeyDown is a tunneling event, so Escape reaches this handler even when a child
        // control has focus. Setting Handled stops further processing of the key.
        popup.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                popup.Close();
                e.Handled = true;
            }
        };

        // ShowDialog blocks the caller until the popup closes, so the click handler that opened it
        // only returns after the user dismisses it.
        popup.ShowDialog();
    }

    private Border CreateTinyMetaPill(string text)
    {
        // A smaller relative of BuildBadge that uses only theme brushes and translates its text.
        // MinHeight and SnapsToDevicePixels keep the pills the same height and crisp edged.
        return new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 4, 6, 0),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1),
            Background = ThemeBrush("NavSelectedBrush", "#32383B"),
            MinHeight = 26,
            SnapsToDevicePixels = true,
            Child = new TextBlock
            {
                Text = T(text),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8")
            }
        };
    }
}
