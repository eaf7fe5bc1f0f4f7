using System.Windows;
using System.Windows.Controls;
using At.Dorsazo.WinSight.Export;
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight;

public partial class MainWindow
{
    /// <summary>
    /// The About card's links. No settings store holds links (UiPreferences has none), so these
    /// are the links it shows. No support address or Discord link is published; an empty Discord
    /// link leaves its button disabled.
    /// </summary>
    private const string WebsiteLink = "https://winsight.vendor.example/";
    private const string GitLabLink = "https://gitlab.com/Dorsazo/WinSight-NET";
    private const string SupportEmailAddress = "";
    private const string DiscordLink = "";

    private Border? _aboutPlatformSummary;
    private Border? _aboutQuickActionsPanel;

    /// <summary>
    /// MainWindow's own text follows the same language setting as the views (Loc.Language).
    /// </summary>
    private bool IsGerman => Loc.Language == UiLanguage.German;

    /// <summary>
    /// Translates an English UI literal through GermanMap; text without an entry is shown as is.
    /// </summary>
    private string T(string englishText) =>
        IsGerman && GermanMap.TryGetValue(englishText, out var german) ? german : englishText;

    /// <summary>
    /// A value missing from the file keeps the field's initial value.
    /// </summary>
    private void LoadUiPreferences()
    {
        var preferences = UiPreferencesStore.Load(_uiPrefsPath);
        _dryRunMode = preferences.DryRunMode ?? _dryRunMode;
        _confirmRiskyActions = preferences.ConfirmRiskyActions ?? _confirmRiskyActions;
        _showAdminChecks = preferences.ShowAdminChecks ?? _showAdminChecks;
        _showRiskyActions = preferences.ShowRiskyActions ?? _showRiskyActions;
        _isProMode = preferences.IsProMode ?? _isProMode;
        _isDarkMode = preferences.IsDarkMode ?? _isDarkMode;
        _language = preferences.Language ?? _language;
        _lastExportDirectory = preferences.LastExportDirectory ?? _lastExportDirectory;
        ApplyLanguagePreference();
    }

    /// <summary>
    /// Switches the one language setting, which the views and T both read, to _language.
    /// </summary>
    private void ApplyLanguagePreference() => Loc.Language = Loc.FromPreference(_language);

    private void Render()
    {
        ApplyStaticLocalization();
        RefreshCurrentPage();
    }

    /// <summary>
    /// Labels of the window chrome from MainWindow.xaml.
    /// </summary>
    private void ApplyStaticLocalization()
    {
        RenderNav();
        if (RestartAdminTopBarButton is not null)
        {
            RestartAdminTopBarButton.Content = T("Restart as Admin");
        }

        UpdateModeHint();
    }

    /// <summary>
    /// MainWindow.xaml gives each Nav item its English label. The first pass keeps it in Tag, so a
    /// later switch back to English still finds it.
    /// </summary>
    private void RenderNav()
    {
        foreach (var item in Nav?.Items.OfType<ListBoxItem>() ?? [])
        {
            item.Tag ??= item.Content;
            item.Content = T((string)item.Tag);
        }
    }

    /// <summary>
    /// Passes the literal texts of a page (TextBlocks, string contents and tooltips) through T.
    /// It walks the logical tree, so it also works before the page is shown.
    /// </summary>
    private void LocalizeLogicalTree(DependencyObject root)
    {
        if (!IsGerman)
        {
            return;
        }

        // Only a text that has an entry is replaced, so a TextBlock made of several runs keeps
        // them.
        if (root is TextBlock text && T(text.Text) != text.Text)
        {
            text.Text = T(text.Text);
        }
        else if (root is ContentControl { Content: string content } control && T(content) != content)
        {
            control.Content = T(content);
        }

        if (root is FrameworkElement { ToolTip: string tip } element)
        {
            element.ToolTip = T(tip);
        }

        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().ToList())
        {
            LocalizeLogicalTree(child);
        }
    }

    /// <summary>
    /// Pages take brushes by value, so the current page is rebuilt after the theme changes.
    /// </summary>
    private void ApplyThemeColors()
    {
        ApplyTheme(_isDarkMode);
        RefreshCurrentPage();
    }

    private void ShowSystemInfo()
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(H2("System Info"));
        panel.Children.Add(Card(Field("CPU", CpuSummary())));
        panel.Children.Add(Card(Field("Total RAM", RamSummary())));
        panel.Children.Add(Card(Field("Disk Space (C:)", DiskCSummary())));
        panel.Children.Add(Card(Field("Disks", string.Join("\n", _info?.Disks.Select(d => d.Id + " " + MachineSummaryFormatter.Disk(d)) ?? []))));
        panel.Children.Add(Card(Field("Graphics Card", _info?.PrimaryGpu)));
        panel.Children.Add(Card(Field("GPU Driver", ReportDates.Driver(_info?.GpuDriverVersion ?? "Unknown", ReportDates.Date(_info?.GpuDriverDate)))));
        panel.Children.Add(Card(Field("Graphics (all)", string.Join("\n", _info?.Gpus.Select(g => g.Name + " - " + ReportDates.Driver(g.Driver, ReportDates.Date(g.DriverDate))) ?? []))));
        panel.Children.Add(Card(Field("Motherboard", _info?.Motherboard)));
        panel.Children.Add(Card(Field("Battery Percentage", _info?.BatteryPercentage)));
        panel.Children.Add(Card(Field("Uptime", _info?.Uptime)));
        // The network identifiers appear only in advanced mode; the MAC address is masked until
        // revealed.
        if (_isProMode)
        {
            panel.Children.Add(Card(Field("IP Address", _info?.IpAddress)));
            panel.Children.Add(Card(SensitiveField("MAC Address", _info?.MacMasked, _info?.MacAddress)));
        }
        SetPageContent(panel);
    }

    private string ActivationLine() =>
        MachineSummaryFormatter.Activation(_info?.Activation, _info?.ActivationDescription, _info?.InstalledKeySuffix);

    /// <summary>
    /// True for blank text and for the placeholders MachineInfo uses ("Unavailable", "Unknown",
    /// "Not available", "N/A").
    /// </summary>
    private static bool IsUnavailableValue(string? value) => MachineSummaryFormatter.IsUnavailable(value);

    /// <summary>
    /// Gives a scheme-less link https and returns its absolute form, or an empty string for a link
    /// that is not https or mailto.
    /// </summary>
    private static string NormalizeHttpUrl(string url) => LinkRules.Normalize(url);

    /// <summary>
    /// OpenUrlOrThrow reports a link that cannot be opened by throwing; the button shows the
    /// message.
    /// </summary>
    private Button CreateAboutActionButton(string label, Action onClick)
    {
        var button = CreateMiniButton(label);
        button.Click += (_, _) =>
        {
            try
            {
                onClick();
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, T("Open Link failed"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        return button;
    }

    private void OpenUrlOrThrow(string url)
    {
        if (!OpenExternal(url))
        {
            throw new InvalidOperationException(T("The link could not be opened securely."));
        }
    }

    private void CopyTextToClipboard(string text) => CopyToClipboard(text, "Value copied to clipboard.");

    private void UpdateAboutPlatformVisibility()
    {
        if (_aboutPlatformSummary is not null && _aboutQuickActionsPanel is not null)
        {
            ApplyPlatformLayout(_aboutPlatformSummary, _aboutQuickActionsPanel);
        }
    }

    private void OnAboutPlatformLayoutChanged(object sender, SizeChangedEventArgs e) => UpdateAboutPlatformVisibility();
}
