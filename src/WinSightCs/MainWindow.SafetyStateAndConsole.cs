/*
 * Builds the repair page of the main window and runs its actions. The page has collapsible
 * category sections, action tiles with admin, reboot and risk pills, a search filter over them,
 * and a console that mirrors command output. Clicking a tile goes through
 * RunCommandWithSafetyAsync, which checks admin rights, asks for confirmation, honours dry-run
 * mode and then takes a non-blocking gate, so only one task runs at a time under a token that
 * CancelActiveRepair can signal. Tiles and tracked categories are recorded in _repairActionTiles
 * and _repairCategories as they are built, and ApplyRepairSearch later shows and hides only what
 * those lists hold. Actions that need admin rights relaunch the process elevated, and fallback
 * disk-health JSON is turned into rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Diagnostics;
using System.Security.Principal;
using UserControl = System.Windows.Controls.UserControl;
using Path = System.IO.Path;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using At.Dorsazo.WinSight;
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Views;

namespace At.Dorsazo.WinSight;

public partial class MainWindow
{
    /// <summary>
    /// Reparents the checkbox into a themed rounded card. The checkbox's own margin and alignment
    /// are reset so that the border's padding alone sets the spacing inside the tile.
    /// </summary>
    private Border CreateSafetyToggleTile(CheckBox check)
    {
        check.Margin = new Thickness(0);
        check.VerticalAlignment = VerticalAlignment.Center;
        check.HorizontalAlignment = HorizontalAlignment.Left;

        return new Border
        {
            Margin = new Thickness(6),
            Padding = new Thickness(12, 10, 12, 10),
            MinHeight = 52,
            CornerRadius = new CornerRadius(10),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1),
            Background = ThemeBrush("InputBackgroundBrush", "#252A2D"),
            Child = check
        };
    }

    private int GetResponsiveSafetyColumns()
    {
        // The column count depends on the window's ActualWidth, not the host's. For example, a
        // width of 1040 gives one column and 1041 gives two.
        return ActualWidth <= 1040 ? 1 : 2;
    }

    private void AttachResponsiveSafetyLayout(UniformGrid safetyGrid, FrameworkElement hostElement)
    {
        // The grid gets its column count right away and again on every window resize.
        void ApplyLayout()
        {
            if (safetyGrid is null)
                return;

            safetyGrid.Columns = GetResponsiveSafetyColumns();
        }

        ApplyLayout();

        // The handler is kept in a variable so the exact same delegate can be removed later,
        // because a fresh lambda would not match the one that was subscribed. Removing it on
        // Unloaded stops the window's SizeChanged event from keeping the grid alive.
        SizeChangedEventHandler handler = (_, _) => ApplyLayout();
        SizeChanged += handler;
        hostElement.Unloaded += (_, _) => SizeChanged -= handler;
    }

    /// <summary>
    /// Appends a header button and a Card body to the page, in that order. When the category has no
    /// children, for example because AddCmdActionItem filtered out every admin or risky action,
    /// nothing is added and false is returned.
    /// </summary>
    private bool AddCategoryIfAnyActions(Panel page, string title, Panel category, bool trackForSearch = false, bool startExpanded = true)
    {
        if (category.Children.Count == 0)
            return false;

        var chevron = CreateVectorIcon("play_arrow_24", 12, ThemeBrush("SecondaryTextBrush", "#D4DDD8"));
        // The angle of this shared RotateTransform encodes the section state: 90 means open and 0
        // means closed. Both the click handler below and ApplyRepairSearch change it.
        var rotation = new RotateTransform(startExpanded ? 90 : 0);
        chevron.RenderTransform = rotation;
        chevron.RenderTransformOrigin = new Point(0.5, 0.5);

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleText = new TextBlock
        {
            Text = T(title),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4")
        };

        Grid.SetColumn(titleText, 0);
        Grid.SetColumn(chevron, 1);
        header.Children.Add(titleText);
        header.Children.Add(chevron);

        var headerButton = new Button
        {
            Content = header,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = ThemeBrush("InputBackgroundBrush", "#252A2D"),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = System.Windows.Input.Cursors.Hand
        };


        // A custom template replaces the default Button look so the corner radius applies.
        // Background, border and padding are bound to the templated parent so the values set on
        // the button above still take effect. The hover trigger sets the button's Background, and
        // the border picks that change up through its binding.
        var headerButtonTemplate = new ControlTemplate(typeof(Button));
        var headerBorder = new FrameworkElementFactory(typeof(Border));
        headerBorder.Name = "bd";
        headerBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        headerBorder.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        headerBorder.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        headerBorder.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        headerBorder.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        var headerPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        headerPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        headerPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        headerBorder.AppendChild(headerPresenter);
        headerButtonTemplate.VisualTree = headerBorder;
        var headerHoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        headerHoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, ThemeBrush("NavHoverBrush", "#2B3033")));
        headerButtonTemplate.Triggers.Add(headerHoverTrigger);
        headerButton.Template = headerButtonTemplate;

        var body = Card(category);
        body.Visibility = startExpanded ? Visibility.Visible : Visibility.Collapsed;
        body.Margin = new Thickness(0, 0, 0, 10);

        headerButton.Click += (s, e) =>
        {
            // isOpen is the new state: it is true when the body was hidden before the click.
            var isOpen = body.Visibility != Visibility.Visible;
            body.Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;
            rotation.Angle = isOpen ? 90 : 0;
        };

        if (trackForSearch)
        {
            // The search text joins the untranslated key with its translation, so a query in
            // either language finds the category.
            _repairCategories.Add((
                headerButton,
                body,
                rotation,
                category,
                title + " " + T(title)));
        }

        page.Children.Add(headerButton);
        page.Children.Add(body);
        return true;
    }

    private void AppendConsoleLine(string line)
    {
        // Output can arrive from a background runner, which gets this method as its callback.
        // Invoke blocks that thread until the line is appended, so lines keep their order.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => AppendConsoleLine(line));
            return;
        }

        var safe = (line ?? string.Empty) + "\r\n";
        // The model stores the line without the CRLF and gets it even before the console text box
        // exists. The text box only receives text once it has been built.
        _repairModel.AppendLine(line ?? string.Empty);

        if (_console is null)
            return;

        _console.AppendText(safe);
        _console.ScrollToEnd();
    }

    private void ClearConsoleLog()
    {
        // Clears _consoleLog and the console text box if there is one.
        _consoleLog.Clear();
        _console?.Clear();
    }


    private void CancelActiveRepair()
    {
        // _activeRepairCts is only non-null between its creation and the finally block in
        // RunCommandWithSafetyAsync. Outside that window there is nothing to cancel, so no dialog
        // is shown.
        if (_activeRepairCts is null)
            return;

        if (ConfirmCancel())
        {
            // Cancel only signals the token. Cleanup happens in the finally of the task that owns
            // it.
            // The modal dialog pumps messages, so the task may have finished and cleared the
            // token source before the user confirmed.
            _activeRepairCts?.Cancel();
        }
    }

    private bool ConfirmCancel()
    {
        // Most servicing commands should be allowed to finish. Still, give the user a
        // clear, explicit cancel action for trace/diagnostic commands and stuck tasks.
        var confirm = System.Windows.MessageBox.Show(
            T("Stop the running task? Windows servicing commands should normally be allowed to finish."),
            T("Cancel task"),
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        return confirm == System.Windows.MessageBoxResult.Yes;
    }
    private void SetRepairUiBusy(bool busy)
    {
        // Every registered action button, muted admin tiles included, is disabled while a task
        // runs, and the cancel button is enabled only then. The gate in RunCommandWithSafetyAsync
        // still rejects a second run if one gets through.
        foreach (var button in _repairActionButtons)
        {
            button.IsEnabled = !busy;
        }

        if (_cancelRepairButton is not null)
            _cancelRepairButton.IsEnabled = busy;
    }

    /// <summary>
    /// Filters tiles and categories by a case-insensitive substring match. A blank or whitespace
    /// query resets the page, showing everything and expanding every tracked category, even ones
    /// that started collapsed. For example, with "dns", a tile whose text contains "DNS" matches,
    /// and a category whose title contains it marks all of its registered tiles as matched.
    /// </summary>
    private void ApplyRepairSearch(string? query)
    {
        var term = query?.Trim() ?? string.Empty;
        var hasTerm = !string.IsNullOrWhiteSpace(term);
        var matched = new HashSet<FrameworkElement>();

        if (hasTerm)
        {
            foreach (var (tile, searchableText) in _repairActionTiles)
            {
                if (searchableText.Contains(term, StringComparison.OrdinalIgnoreCase))
                {
                    matched.Add(tile);
                }
            }

            foreach (var (_, _, _, category, categorySearchText) in _repairCategories)
            {
                if (categorySearchText.Contains(term, StringComparison.OrdinalIgnoreCase))
                {
                    // Only children that are registered tile borders count as matches. Any other
                    // element inside the category is ignored.
                    foreach (var child in category.Children.OfType<FrameworkElement>())
                    {
                        if (_repairActionTiles.Any(item => ReferenceEquals(item.element, child)))
                        {
                            matched.Add(child);
                        }
                    }
                }
            }
        }

        foreach (var (tile, _) in _repairActionTiles)
        {
            // A tile stays visible when there is no term or when it was matched, either on its own
            // text or through its category title.
            tile.Visibility = !hasTerm || matched.Contains(tile) ? Visibility.Visible : Visibility.Collapsed;
        }

        var openCategories = 0;
        foreach (var (header, body, rotation, category, categorySearchText) in _repairCategories)
        {
            if (!hasTerm)
            {
                header.Visibility = Visibility.Visible;
                body.Visibility = Visibility.Visible;
                rotation.Angle = 90;
                continue;
            }

            var categoryMatch = categorySearchText.Contains(term, StringComparison.OrdinalIgnoreCase);
            // A category is opened when its own title matches or when any of its tiles matched.
            // Otherwise both its header and its body are hidden.
            var childMatch = category.Children.OfType<FrameworkElement>().Any(child => matched.Contains(child));
            var show = categoryMatch || childMatch;

            header.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            body.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            rotation.Angle = show ? 90 : 0;

            if (show)
                openCategories++;
        }

        if (_repairSearchFeedback is not null)
        {
            _repairSearchFeedback.Visibility = hasTerm ? Visibility.Visible : Visibility.Collapsed;
            // When a category title matches but it holds no registered tiles, the count text is
            // still used, showing something like "0 matching actions in 1 groups". The red text
            // appears only when both counts are zero, in a shade picked by _isDarkMode.
            _repairSearchFeedback.Text = IsGerman
                ? (matched.Count == 0 && openCategories == 0
                    ? "Keine passenden Aktionen gefunden."
                    : $"{matched.Count} passende Aktionen in {openCategories} Gruppen – passende Gruppen wurden geöffnet.")
                : (matched.Count == 0 && openCategories == 0
                    ? "No matching actions found."
                    : $"{matched.Count} matching actions in {openCategories} groups — matching groups were opened.");
            _repairSearchFeedback.Foreground = matched.Count == 0 && openCategories == 0
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(_isDarkMode ? "#FCA5A5" : "#B91C1C")!)
                : ThemeBrush("SecondaryTextBrush", "#D4DDD8");
        }
    }

    /// <summary>
    /// The dialog decides whether to restart. If it declines, the method returns and nothing
    /// changes.
    /// </summary>
    private void PromptAdminRelaunch(string actionTitle, bool resumeRepairAction = true)
    {
        var dialog = new Views.ElevationPromptWindow(actionTitle) { Owner = this };
        _ = dialog.ShowDialog();
        if (!dialog.ShouldRestartAsAdmin)
        {
            return;
        }

        var guard = ((App)System.Windows.Application.Current).InstanceGuard;
        try
        {
            // Environment.ProcessPath is tried first and the main module's file name second. If
            // both are blank, the throw lands in the catch below and is reported like a failed
            // launch.
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
                exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(exe))
                throw new InvalidOperationException(T("Could not resolve executable path."));

            // Verb "runas" with UseShellExecute set to true makes the shell ask for elevation
            // through UAC.
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                Verb = "runas"
            };

            if (resumeRepairAction)
            {
                // The resume arguments let the elevated instance return to the same action; they
                // are left out when resumeRepairAction is false.
                foreach (var argument in Services.StartupArguments.ForRepairResume(actionTitle))
                    psi.ArgumentList.Add(argument);
            }

            // Shutdown only queues the exit, so the single-instance guard is let go first and the
            // elevated copy can take it. If the elevation prompt is declined, Start throws, the
            // catch takes the guard back and the current instance stays open.
            guard.Release();
            Process.Start(psi);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // This runs both for a missing executable path and for a declined UAC prompt. It takes
            // the single-instance guard back before telling the user.
            guard.TryAcquire();
            System.Windows.MessageBox.Show(
                T("Could not restart as Administrator.") + "\n" + ex.Message,
                T("Relaunch failed"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns true without asking when risky-action confirmation is turned off or the action is
    /// not marked risky. Only a Yes answer lets a risky action continue.
    /// </summary>
    private bool ConfirmRiskyAction(CommandHelpInfo help)
    {
        if (!_confirmRiskyActions)
        {
            return true;
        }

        if (!help.IsRisky)
        {
            return true;
        }

        var message = IsGerman
            ? $"Diese Aktion kann den System-/Netzwerkzustand ändern:\n\n{help.Title}\n\nMöchtest du fortfahren?"
            : $"This action can change system/network state:\n\n{help.Title}\n\nDo you want to continue?";

        var decision = System.Windows.MessageBox.Show(
            message,
            T("Confirm risky action"),
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        return decision == System.Windows.MessageBoxResult.Yes;
    }

    /// <summary>
    /// The checks run in a fixed order: admin rights, confirmation, dry run, then the busy gate.
    /// Because of this order, a risky action in dry-run mode still asks for confirmation, and a dry
    /// run never takes the gate.
    /// </summary>
    private async Task RunCommandWithSafetyAsync(CommandHelpInfo help, Repair.RepairAction action)
    {
        if (help.NeedsAdmin && !_isAdmin)
        {
            AppendConsoleLine($"[Admin required] {help.Title}");
            PromptAdminRelaunch(help.Title, resumeRepairAction: true);
            return;
        }

        if (!ConfirmRiskyAction(help))
        {
            AppendConsoleLine($"[Cancelled] {help.Title}");
            AppendConsoleLine(string.Empty);
            return;
        }

        if (_dryRunMode)
        {
            AppendConsoleLine($"[DRY RUN] {help.Title}");
            AppendConsoleLine($"What: {help.What}");
            AppendConsoleLine($"When to use: {help.WhenToUse}");
            AppendConsoleLine($"Heads up: {help.HeadsUp}");
            AppendConsoleLine($"Command: {help.CommandLine}");
            AppendConsoleLine(T("No command was executed."));
            AppendConsoleLine(string.Empty);
            return;
        }

        // A zero timeout makes WaitAsync return at once. When the gate is already held, a second
        // click reports Busy instead of waiting in line.
        if (!await _repairGate.WaitAsync(0))
        {
            AppendConsoleLine(T("[Busy] Another diagnostic or repair task is already running."));
            AppendConsoleLine(string.Empty);
            return;
        }

        _activeRepairCts = new CancellationTokenSource();
        SetRepairUiBusy(true);
        Services.ProcessRunResult result;
        // The finally block runs on success, cancellation or exception, so the gate is always
        // released and the buttons re-enabled. An exception still propagates, skipping the reboot
        // note, and result is only read when RunCmd returned normally.
        try
        {
            result = await RunCmd(action, _activeRepairCts.Token);
        }
        finally
        {
            // The source is disposed and set to null here, which is why CancelActiveRepair reads
            // it with ?. after its modal dialog.
            _activeRepairCts.Dispose();
            _activeRepairCts = null;
            _ = _repairGate.Release();
            SetRepairUiBusy(false);
        }

        // The reboot note is printed only when the action allows it and the run succeeded.
        if (help.MayNeedReboot && result.Succeeded)
        {
            AppendConsoleLine(T("[Note] A reboot may be needed for full effect."));
            AppendConsoleLine(string.Empty);
        }
    }

    /// <summary>
    /// Copies the action's flags and command line as they are, and takes the user-facing texts and
    /// runtime label from RepairTexts.
    /// </summary>
    private CommandHelpInfo BuildHelpInfo(Repair.RepairAction action) => new()
    {
        Title = action.Title,
        What = RepairTexts.Tip(action),
        WhenToUse = RepairTexts.WhenToUse(action),
        HeadsUp = RepairTexts.HeadsUp(action),
        NeedsAdmin = action.NeedsAdmin,
        MayNeedReboot = action.MayNeedReboot,
        IsRisky = action.IsRisky,
        Runtime = RepairTexts.Runtime(action.Runtime),
        CommandLine = action.CommandLine
    };

    /// <summary>
    /// Builds one action tile into parent and registers both its button and its search text.
    /// Actions hidden by the admin or risky filters add nothing, which can leave a category empty
    /// so that AddCategoryIfAnyActions skips it.
    /// </summary>
    private void AddCmdActionItem(Panel parent, Repair.RepairAction action)
    {
        var help = BuildHelpInfo(action);
        var title = action.Title;
        var tip = help.What;

        if (!_showAdminChecks && help.NeedsAdmin)
        {
            return;
        }

        if (!_showRiskyActions && help.IsRisky)
        {
            return;
        }

        {
            var tileBorder = new Border
            {
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(10),
                BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
                BorderThickness = new Thickness(1),
                Background = ThemeBrush("InputBackgroundBrush", "#252A2D")
            };

            var tileGrid = new Grid();
            tileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var cmdContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            cmdContent.Children.Add(CreateVectorIcon("play_arrow_24", 12, Brushes.White));
            cmdContent.Children.Add(new TextBlock
            {
                Text = "  " + T(title),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold
            });

            var pills = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            if (help.NeedsAdmin)
            {
                pills.Children.Add(CreateTinyMetaPill("Admin required"));
            }
            if (help.MayNeedReboot)
            {
                pills.Children.Add(CreateTinyMetaPill("Reboot possible"));
            }
            if (help.IsRisky)
            {
                pills.Children.Add(CreateTinyMetaPill("Confirm first"));
            }

            var cmdButton = new Button
            {
                Tag = action.Title,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0),
                Padding = new Thickness(10, 8, 10, 8),
                MinWidth = 0,
                MinHeight = 38,
                ToolTip = T(tip),
                Content = cmdContent
            };

            // The button is registered before the admin check, so even muted tiles are disabled
            // while a task runs.
            _repairActionButtons.Add(cmdButton);

            // This value is computed once, when the tile is built, and the click handler uses that
            // captured value. Muted tiles stay clickable but relaunch the app as administrator
            // instead of running the command.
            var needsAdminMuted = help.NeedsAdmin && !_isAdmin;
            if (needsAdminMuted)
            {
                cmdButton.Opacity = 0.68;
                cmdButton.ToolTip = IsGerman
                    ? $"{T(tip)}\n\nAdministratorrechte erforderlich. Klicke, um WinSight als Administrator neu zu starten."
                    : $"{tip}\n\nRequires Administrator rights. Click to restart WinSight as Administrator.";
                tileBorder.Opacity = 0.78;
            }

            // The click handler is an async lambda that awaits the full safety pipeline. Tile
            // clicks go through the same checks as any other run.
            cmdButton.Click += async (s, e) =>
            {
                if (needsAdminMuted)
                {
                    PromptAdminRelaunch(title, resumeRepairAction: true);
                    return;
                }

                await RunCommandWithSafetyAsync(help, action);
            };

            var infoButton = CreateInfoIconButton(help);

            Grid.SetColumn(cmdButton, 0);
            Grid.SetColumn(infoButton, 1);
            tileGrid.Children.Add(cmdButton);
            tileGrid.Children.Add(infoButton);

            var tileStack = new StackPanel();
            tileStack.Children.Add(tileGrid);

            if (pills.Children.Count > 0)
            {
                pills.Margin = new Thickness(0, 8, 0, 0);
                tileStack.Children.Add(pills);
            }

            tileBorder.Child = tileStack;
            // The search text uses the title untranslated and as shown, the help texts and the
            // risk level.
            _repairActionTiles.Add((tileBorder, $"{action.Title} {T(title)} {help.What} {help.WhenToUse} {help.HeadsUp} {action.RiskLevel}"));
            parent.Children.Add(tileBorder);
        }
    }

    private async Task<Services.ProcessRunResult> RunCmd(Repair.RepairAction action, CancellationToken cancellationToken)
    {
        // AppendConsoleLine is passed as the output callback, which is why it marshals itself onto
        // the UI thread.
        return await Repair.RepairActionRunner.RunAsync(action, AppendConsoleLine, null, cancellationToken);
    }

    /// <summary>
    /// Accepts either a single JSON object or an array of objects. Any other root kind gives an
    /// empty list. A parse error is logged as a warning, and the rows collected before the failure
    /// are returned.
    /// </summary>
    private List<DiskLifeRow> ParseDiskFallbackRows(string json)
    {
        var rows = new List<DiskLifeRow>();

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                rows.Add(ParseSingleDiskFallback(doc.RootElement));
            }
            else if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in doc.RootElement.EnumerateArray())
                    rows.Add(ParseSingleDiskFallback(el));
            }
        }
        catch (Exception ex)
        {
            Services.DiagnosticsLog.Warning("Fallback disk-health JSON could not be parsed: " + ex.Message);
        }

        return rows;
    }

    private static DiskLifeRow ParseSingleDiskFallback(JsonElement el)
    {
        // A blank model becomes "Disk", and Used is always "N/A" because this path has no usage
        // figure.
        var model = TryGetString(el, "Model");
        var status = TryGetString(el, "Status");

        // Keep it explicit that this is not real life % data.
        var lifeValue = string.IsNullOrWhiteSpace(status) ? "N/A" : status.Trim();
        // Only an "OK" status, compared without case, gets the fallback marker. For example, "ok "
        // becomes "OK (fallback)", "Degraded" stays as it is, and a blank status becomes "N/A".
        if (lifeValue.Equals("OK", StringComparison.OrdinalIgnoreCase))
        {
            lifeValue = "OK (fallback)";
        }

        return new DiskLifeRow
        {
            Disk = string.IsNullOrWhiteSpace(model) ? "Disk" : model,
            Used = "N/A",
            Life = lifeValue
        };
    }
}
