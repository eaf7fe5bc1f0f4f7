/*
 * Builds the Settings page in code, with an About card for app identity, update check, link and
 * support rows and a platform summary, followed by a General card of combo boxes and
 * repair-preference checkboxes. Each control writes straight into a MainWindow field and calls
 * SaveUiPreferences. The theme, mode and language handlers then reapply the theme, rebuild the
 * navigation and this page, or re-render the window. Because the page is rebuilt on every mode
 * change, the About card's window-level SizeChanged subscription is removed again when the card
 * unloads, which keeps handlers from piling up.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace At.Dorsazo.WinSight;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the whole settings page from current state and hands it to SetPageContent. Every
    /// control change is applied to the field and saved immediately, so there is
    /// no separate save step.
    /// </summary>
    private void ShowSettings()
    {
        // A static local helper, so it captures nothing from the page being built. Every settings
        // combo gets the same width and opens its drop-down on a single click or key press.
        static ComboBox CreateSettingsComboBox()
        {
            ComboBox combo = new()
            {
                Width = 220,
                Margin = new Thickness(0, 5, 0, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsEditable = false
            };

            // Preview events fire before the ComboBox's own handling. Opening is queued on the
            // dispatcher at Input priority, so the drop-down opens after the current mouse event
            // has been processed instead of during it.
            combo.PreviewMouseLeftButtonDown += (_, _) =>
            {
                // An open list is left alone, so the click can choose an item or close the list
                // through the normal handling.
                if (combo.IsDropDownOpen)
                {
                    return;
                }

                combo.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    combo.IsDropDownOpen = true;
                }));
            };

            combo.PreviewKeyDown += (_, e) =>
            {
                if (combo.IsDropDownOpen)
                {
                    return;
                }

                // Only Enter, Space and Down open a closed list. e.Handled is never set, so every
                // key still reaches the ComboBox's default handling, and all keys pressed while
                // the list is open skip this check entirely.
                if (e.Key is Key.Enter or Key.Space or Key.Down)
                {
                    combo.IsDropDownOpen = true;
                }
            };

            return combo;
        }

        // Each link is normalized once here and captured by the button lambdas below, so a click
        // uses the value from when the page was built.
        string websiteUrl = NormalizeHttpUrl(WebsiteLink);
        string gitlabUrl = NormalizeHttpUrl(GitLabLink);
        // The support address is not passed through NormalizeHttpUrl, unlike the web links, and is
        // handed as is to OpenSupportMail and the clipboard.
        string supportEmail = SupportEmailAddress;
        string discordUrl = NormalizeHttpUrl(DiscordLink);

        StackPanel page = new() { Margin = new Thickness(16) };
        page.Children.Add(H2("Settings"));

        // About Section
        page.Children.Add(SectionTitle("About WinSight"));
        // Column 0 holds the logo, 1 the identity text, 2 the quick actions, and 3 the platform
        // summary. Only the quick-actions column is star-sized, so it absorbs any spare width.
        Grid aboutLayout = new();
        aboutLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        aboutLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        aboutLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        aboutLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        aboutLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        aboutLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var logoBorder = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(16),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1),
            Background = ThemeBrush("NavSelectedBrush", "#32383B"),
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var logoGrid = new Grid { Margin = new Thickness(7) };
        // Load logo from resources
        logoGrid.Children.Add(new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/AppIcon.ico", UriKind.Absolute)),
            Stretch = Stretch.Uniform
        });
        logoBorder.Child = logoGrid;

        var appIdentityPanel = new StackPanel { MinWidth = 220, VerticalAlignment = VerticalAlignment.Center };
        appIdentityPanel.Children.Add(new TextBlock
        {
            Text = "WinSight",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
            Margin = new Thickness(0, 0, 0, 2)
        });
        appIdentityPanel.Children.Add(new TextBlock
        {
            Text = "Precision insights for your PC.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            Margin = new Thickness(0, 0, 0, 6)
        });
        appIdentityPanel.Children.Add(new TextBlock
        {
            Text = "Created by Jordan Vale",
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Foreground = ThemeBrush("SecondaryTextBrush", "#7F8B85")
        });

        Button checkUpdatesButton = CreateIconActionButton("refresh_24");
        checkUpdatesButton.Width = 24;
        checkUpdatesButton.Height = 24;
        checkUpdatesButton.Margin = new Thickness(8, 0, 0, 0);
        // The tooltip text describes what the update check sends, so keep it in step with
        // CheckForUpdatesManually if that changes.
        checkUpdatesButton.ToolTip = T("Check for updates") + "\n" + T("Checks the WinSight website after you click the button. Public GitLab releases are used only as a fallback. No device report or identifier is sent.");
        checkUpdatesButton.Click += (_, _) => CheckForUpdatesManually(checkUpdatesButton);

        var identityMetaPanel = new WrapPanel { Margin = new Thickness(0, 7, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var versionPill = CreateTinyMetaPill("Version " + AppVersionLabel());
        versionPill.Margin = new Thickness(0, 0, 6, 0);
        // The mode text is fixed when the page is built. The mode combo's handler rebuilds the
        // page, so the pill shows the new mode after each change.
        var modePill = CreateTinyMetaPill("Mode: " + (_isProMode ? "Advanced" : "Basic"));
        modePill.Margin = new Thickness(0, 0, 6, 0);
        // This margin replaces the one set above. The zero left margin works because each pill
        // before the button already carries a right margin of 6.
        checkUpdatesButton.Margin = new Thickness(0, 0, 0, 0);
        checkUpdatesButton.VerticalAlignment = VerticalAlignment.Center;
        identityMetaPanel.Children.Add(versionPill);
        identityMetaPanel.Children.Add(modePill);
        identityMetaPanel.Children.Add(checkUpdatesButton);
        appIdentityPanel.Children.Add(identityMetaPanel);

        Grid.SetColumn(logoBorder, 0);
        Grid.SetColumn(appIdentityPanel, 1);
        aboutLayout.Children.Add(logoBorder);
        aboutLayout.Children.Add(appIdentityPanel);

        // Each row pairs an open action with a copy action over the same captured string, so the
        // opened URL and the copied URL cannot differ.
        Button siteButton = CreateAboutActionButton("Open link", () => OpenUrlOrThrow(websiteUrl));
        Button copyWebsiteButton = CreateAboutActionButton("Copy link", () => CopyTextToClipboard(websiteUrl));
        Button gitlabButton = CreateAboutActionButton("Open link", () => OpenUrlOrThrow(gitlabUrl));
        Button copyGitlabButton = CreateAboutActionButton("Copy link", () => CopyTextToClipboard(gitlabUrl));

        Button emailButton = CreateIconActionButton("mail_24");
        emailButton.ToolTip = T("Email support");
        emailButton.Click += (_, _) => OpenSupportMail(supportEmail);

        Button discordQuickButton = CreateIconActionButton("link_24");
        // A blank or whitespace discordUrl disables the button and changes its tooltip. A disabled
        // WPF button raises no Click, so OpenDiscordLink is reached only when the URL is not
        // blank.
        discordQuickButton.ToolTip = string.IsNullOrWhiteSpace(discordUrl) ? T("No Discord link configured") : T("Open Discord");
        discordQuickButton.IsEnabled = !string.IsNullOrWhiteSpace(discordUrl);
        discordQuickButton.Click += (_, _) => OpenDiscordLink(discordUrl);

        Button copySupportEmailButton = CreateAboutActionButton("Copy support email", () => CopyTextToClipboard(supportEmail));
        StackPanel quickActionsPanel = new();
        quickActionsPanel.Children.Add(new TextBlock
        {
            Text = T("Quick access"),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            Margin = new Thickness(0, 0, 0, 3)
        });
        quickActionsPanel.Children.Add(CreateAboutActionRow("WinSight Website", "Official website and releases", "globe_24", siteButton, copyWebsiteButton));
        quickActionsPanel.Children.Add(CreateAboutActionRow("WinSight GitLab", "Source code and issue tracker", "gitlab_24", gitlabButton, copyGitlabButton));
        // The raw support address is the subtitle of this row. With three buttons, this row's Auto
        // button column is the widest of the three rows.
        quickActionsPanel.Children.Add(CreateAboutActionRow("Contact support", supportEmail, "mail_24", emailButton, discordQuickButton, copySupportEmailButton));

        // A border of 1 on the left edge only draws a vertical divider between the identity block
        // and the quick actions. The platform summary below uses the same style.
        Border aboutQuickActionsPanel = new Border
        {
            MinWidth = 350,
            Margin = new Thickness(28, 0, 0, 0),
            Padding = new Thickness(24, 0, 0, 0),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = quickActionsPanel
        };
        Grid.SetColumn(aboutQuickActionsPanel, 2);
        aboutLayout.Children.Add(aboutQuickActionsPanel);

        WrapPanel platformMetaPanel = new() { Margin = new Thickness(0, 7, 0, 0) };
        platformMetaPanel.Children.Add(CreateTinyMetaPill("Windows 10 / 11"));
        platformMetaPanel.Children.Add(CreateTinyMetaPill(".NET 10"));
        platformMetaPanel.Children.Add(CreateTinyMetaPill("x64 + ARM64"));

        StackPanel platformHeaderPanel = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Border platformIconWrapper = new()
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(9),
            Margin = new Thickness(0, 0, 10, 0),
            Background = ThemeBrush("NavSelectedBrush", "#32383B")
        };
        Viewbox platformIconContainer = new()
        {
            Margin = new Thickness(7),
            Child = CreateVectorIcon("developer_board_24", 14, ThemeBrush("AccentBrush", "#86E0B2"))
        };
        platformIconWrapper.Child = platformIconContainer;
        platformHeaderPanel.Children.Add(platformIconWrapper);
        platformHeaderPanel.Children.Add(new TextBlock
        {
            Text = T("Built for modern Windows"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
            VerticalAlignment = VerticalAlignment.Center
        });

        StackPanel platformPanel = new();
        platformPanel.Children.Add(platformHeaderPanel);
        // The left margin of 40 is the icon tile's width of 30 plus its right margin of 10, which
        // lines this text up under the header text rather than under the icon.
        platformPanel.Children.Add(new TextBlock
        {
            Text = T("Local diagnostics, no account required."),
            Margin = new Thickness(40, 4, 0, 0),
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8")
        });
        platformPanel.Children.Add(platformMetaPanel);

        Border aboutPlatformSummary = new Border
        {
            MinWidth = 280,
            Margin = new Thickness(28, 0, 0, 0),
            Padding = new Thickness(24, 0, 0, 0),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = platformPanel
        };
        Grid.SetColumn(aboutPlatformSummary, 3);
        aboutLayout.Children.Add(aboutPlatformSummary);

        Border aboutCard = Card(aboutLayout);
        aboutCard.Padding = new Thickness(22, 18, 22, 18);

        // Both fields are assigned before UpdateAboutPlatformVisibility runs, and every rebuild of
        // the page assigns them again.
        _aboutPlatformSummary = aboutPlatformSummary;
        _aboutQuickActionsPanel = aboutQuickActionsPanel;
        UpdateAboutPlatformVisibility();
        // The delegate is kept in a local so the Unloaded lambda removes exactly the instance
        // added here. It is set to null after removal, so a later Unloaded event does nothing.
        SizeChangedEventHandler? aboutPlatformLayoutHandler = new SizeChangedEventHandler(OnAboutPlatformLayoutChanged);
        // SizeChanged is the window's own event, so each call to ShowSettings adds one handler.
        // Only the Unloaded handler below removes it again.
        SizeChanged += aboutPlatformLayoutHandler;
        aboutCard.Unloaded += (_, _) =>
        {
            if (aboutPlatformLayoutHandler != null)
            {
                SizeChanged -= aboutPlatformLayoutHandler;
                aboutPlatformLayoutHandler = null;
            }
        };

        page.Children.Add(aboutCard);

        // General Section
        page.Children.Add(SectionTitle("General"));
        Grid general = new() { Margin = new Thickness(0, 2, 0, 4) };
        // The fixed 180-wide label column keeps all three combos starting at the same x position.
        general.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        general.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        general.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        general.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        general.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        TextBlock themeLabel = CreateSettingsLabel("Theme");
        ComboBox themeCombo = CreateSettingsComboBox();
        string darkText = T("Dark");
        string lightText = T("Light");
        themeCombo.Items.Add(darkText);
        themeCombo.Items.Add(lightText);
        // The initial selection is set before SelectionChanged is attached, so building the page
        // neither saves nor reapplies the theme. The mode and language combos follow the same
        // order.
        themeCombo.SelectedItem = _isDarkMode ? darkText : lightText;
        themeCombo.SelectionChanged += (_, _) =>
        {
            // Dark is chosen either when the selected item is the same string object as darkText
            // or when its text equals "Dark" ignoring case. Any other item, including a null
            // selection, turns dark mode off.
            _isDarkMode = ReferenceEquals(themeCombo.SelectedItem, darkText) || string.Equals(themeCombo.SelectedItem?.ToString(), "Dark", StringComparison.OrdinalIgnoreCase);
            // The preference is saved first and the theme colours are applied afterward.
            SaveUiPreferences();
            ApplyThemeColors();
        };

        TextBlock modeLabel = CreateSettingsLabel("Mode");
        Button modeTipButton = CreateInlineInfoButton("Tip: Basic mode is ideal for regular users. Advanced mode unlocks deeper diagnostics and repair tools.", "Mode");
        StackPanel modeLabelWithInfo = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        modeLabelWithInfo.Children.Add(modeLabel);
        modeLabelWithInfo.Children.Add(modeTipButton);

        ComboBox modeCombo = CreateSettingsComboBox();
        string basicText = T("Basic");
        string advText = T("Advanced");
        modeCombo.Items.Add(basicText);
        modeCombo.Items.Add(advText);
        modeCombo.SelectedItem = _isProMode ? advText : basicText;
        modeCombo.SelectionChanged += (_, _) =>
        {
            // The same two-way test as the theme combo, keyed on "Advanced": a match turns on
            // _isProMode, and any other selection turns it off.
            _isProMode = ReferenceEquals(modeCombo.SelectedItem, advText) || string.Equals(modeCombo.SelectedItem?.ToString(), "Advanced", StringComparison.OrdinalIgnoreCase);
            SaveUiPreferences();
            UpdateModeHint();
            RenderNav();
            // ShowSettings runs from inside this combo's own handler and replaces the page that
            // holds the combo. The new page reads _isProMode again, so the mode pill and the
            // selection match the change.
            ShowSettings();
        };

        TextBlock langLabel = CreateSettingsLabel("Language");
        ComboBox langCombo = CreateSettingsComboBox();
        // Only the English label depends on IsGerman. germanText is a const, which lets it serve
        // as a constant pattern in the handler below.
        string englishText = IsGerman ? "Englisch" : "English";
        const string germanText = "Deutsch";
        langCombo.Items.Add(englishText);
        langCombo.Items.Add(germanText);
        // Any stored _language that starts with "Deutsch", ignoring case, selects German. Every
        // other value, including an empty string, shows English.
        langCombo.SelectedItem = _language.StartsWith("Deutsch", StringComparison.OrdinalIgnoreCase) ? germanText : englishText;
        langCombo.SelectionChanged += (_, _) =>
        {
            // A null selection falls back to englishText, which the next line maps to "English".
            string selectedLanguage = langCombo.SelectedItem?.ToString() ?? englishText;
            // The is-pattern is an exact string comparison against the const. The stored _language
            // is therefore always either "Deutsch" or "English", whatever label the English item
            // showed.
            _language = selectedLanguage is germanText ? "Deutsch" : "English";
            SaveUiPreferences();
            ApplyLanguagePreference();
            Render();
        };

        Grid.SetRow(themeLabel, 0);
        Grid.SetColumn(themeLabel, 0);
        Grid.SetRow(themeCombo, 0);
        Grid.SetColumn(themeCombo, 1);
        Grid.SetRow(modeLabelWithInfo, 1);
        Grid.SetColumn(modeLabelWithInfo, 0);
        Grid.SetRow(modeCombo, 1);
        Grid.SetColumn(modeCombo, 1);
        Grid.SetRow(langLabel, 2);
        Grid.SetColumn(langLabel, 0);
        Grid.SetRow(langCombo, 2);
        Grid.SetColumn(langCombo, 1);

        general.Children.Add(themeLabel);
        general.Children.Add(themeCombo);
        general.Children.Add(modeLabelWithInfo);
        general.Children.Add(modeCombo);
        general.Children.Add(langLabel);
        general.Children.Add(langCombo);
        StackPanel generalStack = new();
        generalStack.Children.Add(general);
        generalStack.Children.Add(new TextBlock
        {
            Text = "Repair / Checks preferences",
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            Margin = new Thickness(0, 8, 0, 6)
        });

        CheckBox dryRun = new()
        {
            Content = "Dry run (explain only)",
            IsChecked = _dryRunMode,
            ToolTip = "Show what will run, but do not execute commands.",
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // IsChecked is set in the initializer before these handlers are attached, so building the
        // page fires no Checked event and saves nothing. After that, each toggle writes the field
        // and saves it.
        dryRun.Checked += (_, _) => { _dryRunMode = true; SaveUiPreferences(); };
        dryRun.Unchecked += (_, _) => { _dryRunMode = false; SaveUiPreferences(); };

        CheckBox confirmRisky = new()
        {
            Content = "Confirm risky actions",
            IsChecked = _confirmRiskyActions,
            ToolTip = "Ask before running actions that may reset network/update state.",
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // This has the same build-time behaviour as the dry-run box: only user toggles after the
        // page is built write _confirmRiskyActions.
        confirmRisky.Checked += (_, _) => { _confirmRiskyActions = true; SaveUiPreferences(); };
        confirmRisky.Unchecked += (_, _) => { _confirmRiskyActions = false; SaveUiPreferences(); };

        CheckBox showAdminChecks = new()
        {
            Content = "Show admin-required actions",
            IsChecked = _showAdminChecks,
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The repair page applies these filters when it is next rendered, so saving is enough.
        showAdminChecks.Checked += (_, _) => { _showAdminChecks = true; SaveUiPreferences(); };
        showAdminChecks.Unchecked += (_, _) => { _showAdminChecks = false; SaveUiPreferences(); };

        CheckBox showRisky = new()
        {
            Content = "Show risky actions",
            IsChecked = _showRiskyActions,
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            VerticalAlignment = VerticalAlignment.Center
        };
        showRisky.Checked += (_, _) => { _showRiskyActions = true; SaveUiPreferences(); };
        showRisky.Unchecked += (_, _) => { _showRiskyActions = false; SaveUiPreferences(); };

        // Two columns with four tiles gives a 2-by-2 grid. The tiles are added in the order dry
        // run, confirm, admin, risky, so they fill row by row.
        var safetyGrid = new UniformGrid
        {
            Columns = 2,
            Margin = new Thickness(0, 0, 0, 2)
        };
        safetyGrid.Children.Add(CreateSafetyToggleTile(dryRun));
        safetyGrid.Children.Add(CreateSafetyToggleTile(confirmRisky));
        safetyGrid.Children.Add(CreateSafetyToggleTile(showAdminChecks));
        safetyGrid.Children.Add(CreateSafetyToggleTile(showRisky));
        generalStack.Children.Add(safetyGrid);

        var generalCard = Card(generalStack);
        // AttachResponsiveSafetyLayout is called only after the card exists, because it receives
        // both the grid and the card that contains it.
        AttachResponsiveSafetyLayout(safetyGrid, generalCard);
        page.Children.Add(generalCard);

        // The page goes to SetPageContent only after both cards are fully built and added.
        SetPageContent(page);
    }
}
