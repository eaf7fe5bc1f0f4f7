/*
 * Builds pieces of the main window's popups and settings page and handles what their controls
 * trigger. Popup text and settings labels take colours from theme keys, each paired with a hex
 * colour. Link and copy buttons try to open a target externally and fall back to copying it to the
 * clipboard. The manual update check compares the published version with the running one and
 * offers the release page only when it is newer. Each settings handler updates its backing field
 * and saves the UI preferences, and most then refresh the current page so the change shows at
 * once.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns one wrapped paragraph in the secondary text colour. It starts with the heading
        /// as a semibold run in the primary colour followed by ": ", then the body as a plain run;
        /// both strings pass through T first.
        /// </summary>
        private TextBlock CreatePopupParagraph(string heading, string body)
        {
            var block = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 10),
                Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
                LineHeight = 21
            };
            block.Inlines.Add(new Run(T(heading) + ": ")
            {
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4")
            });
            block.Inlines.Add(new Run(T(body)));
            return block;
        }

        private static void ClosePopup(Window popup)
        {
            popup.Close();
        }

        private static void ClosePopupOnEscape(Window popup, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                popup.Close();
            }
        }

        private void ApplyResponsiveSafetyColumns(UniformGrid safetyGrid)
        {
            safetyGrid.Columns = GetResponsiveSafetyColumns();
        }

        /// <summary>
        /// The button stays disabled for the whole check so repeated clicks cannot start
        /// overlapping requests, and the finally re-enables it after success or failure. Being
        /// async void, the method has no caller to receive an exception, so the inner catch turns
        /// any failure into a log warning and a message box.
        /// </summary>
        private async void CheckForUpdatesManually(Button checkUpdates)
        {
            checkUpdates.IsEnabled = false;
            try
            {
                try
                {
                    var result = await UpdateCheckService.CheckAsync(default(CancellationToken));
                    // An unparsable running version falls back to 0.0, so any parsable published
                    // version counts as newer, while an unparsable published version makes isNewer
                    // false. Example: running 1.4.0 with published 1.5.0 gives isNewer true and a
                    // Yes/No prompt; published 1.4.0 gives the up-to-date message.
                    var current = Version.TryParse(AppVersionLabel(), out var parsedCurrent) ? parsedCurrent : new Version(0, 0);
                    var isNewer = Version.TryParse(result.Version, out var latest) && latest > current;
                    var message = IsGerman
                        ? (isNewer
                            ? "WinSight " + result.Version + " ist verfügbar. Release-Seite öffnen?"
                            : "WinSight ist aktuell. Neueste veröffentlichte Version: " + result.Version + ".")
                        : (isNewer
                            ? "WinSight " + result.Version + " is available. Open the release page?"
                            : "You are up to date. Latest published version: " + result.Version + ".");
                    // Only the Yes/No box can return Yes, so the release page opens only when a
                    // newer version was found and the user agrees.
                    if (MessageBox.Show(message, T("WinSight update check"), isNewer ? MessageBoxButton.YesNo : MessageBoxButton.OK, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        OpenExternal(result.ReleasePage.AbsoluteUri);
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticsLog.Warning("Manual update check failed: " + ex.Message);
                    MessageBox.Show(T("Neither the WinSight website nor the fallback release service could be reached."), T("Update check"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            finally
            {
                checkUpdates.IsEnabled = true;
            }
        }

        private Button CreateOpenLinkButton(string uri, string tooltip)
        {
            var button = CreateIconActionButton("open_in_new_24", false);
            button.ToolTip = T(tooltip);
            // A blank link leaves the button disabled, and the click handler checks again before
            // trying to open it.
            button.IsEnabled = !string.IsNullOrWhiteSpace(uri);
            button.Click += (_, _) =>
            {
                if (string.IsNullOrWhiteSpace(uri))
                {
                    return;
                }

                // When OpenExternal reports failure, the link is copied so the user can still
                // reach it.
                if (!OpenExternal(uri))
                {
                    CopyToClipboard(uri, "Could not open link. Link copied to clipboard.");
                }
            };
            return button;
        }

        private Button CreateCopyValueButton(string value, string tooltip)
        {
            var button = CreateIconActionButton("content_copy_24", false);
            button.ToolTip = T(tooltip);
            button.IsEnabled = !string.IsNullOrWhiteSpace(value);
            button.Click += (_, _) => CopyToClipboard(value, "Value copied to clipboard.");
            return button;
        }

        private void OpenSupportMail(string supportEmail)
        {
            // The mailto link carries a fixed URL-encoded subject. On failure only the bare
            // address is copied, not the whole mailto link.
            if (!OpenExternal("mailto:" + supportEmail + "?subject=WinSight%20Support"))
            {
                CopyToClipboard(supportEmail, "Could not open mail app. Address copied to clipboard.");
            }
        }

        private void OpenDiscordLink(string discordUrl)
        {
            if (string.IsNullOrWhiteSpace(discordUrl))
            {
                return;
            }

            if (!OpenExternal(discordUrl))
            {
                CopyToClipboard(discordUrl, "Could not open Discord link. Link copied to clipboard.");
            }
        }

        private void ApplyPlatformLayout(Border platformSummary, Border quickActionsPanel)
        {
            // Two width breakpoints apply. The summary shows only at 1320 units or wider, and
            // below 1100 the quick actions move from column 2 of row 0 to a full-width row 1, with
            // their separator line switching from the left edge to the top. Example: width 1200
            // hides the summary but keeps the quick actions beside it, while 1000 stacks them
            // underneath.
            platformSummary.Visibility = ActualWidth >= 1320 ? Visibility.Visible : Visibility.Collapsed;
            var compact = ActualWidth < 1100;
            Grid.SetRow(quickActionsPanel, compact ? 1 : 0);
            Grid.SetColumn(quickActionsPanel, compact ? 0 : 2);
            Grid.SetColumnSpan(quickActionsPanel, compact ? 4 : 1);
            quickActionsPanel.Margin = compact ? new Thickness(0, 18, 0, 0) : new Thickness(28, 0, 0, 0);
            quickActionsPanel.Padding = compact ? new Thickness(0, 14, 0, 0) : new Thickness(24, 0, 0, 0);
            quickActionsPanel.BorderThickness = compact ? new Thickness(0, 1, 0, 0) : new Thickness(1, 0, 0, 0);
        }

        private TextBlock CreateSettingsLabel(string text)
        {
            return new TextBlock
            {
                Text = T(text),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                Margin = new Thickness(0, 8, 10, 8)
            };
        }

        private void OnThemeSelectionChanged(ComboBox themeCombo, string darkText)
        {
            // Ignores a selection that is not a string, such as a cleared selection.
            if (themeCombo.SelectedItem is not string selected)
            {
                return;
            }

            // Matches the passed dark label and also the English and German words, so the check
            // holds whichever language filled the list.
            var isDark = string.Equals(selected, darkText, StringComparison.OrdinalIgnoreCase)
                || string.Equals(selected, "Dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(selected, "Dunkel", StringComparison.OrdinalIgnoreCase);
            // Returns early when the theme is unchanged, which avoids a redundant save and page
            // refresh.
            if (_isDarkMode == isDark)
            {
                return;
            }

            _isDarkMode = isDark;
            ApplyTheme(_isDarkMode);
            SaveUiPreferences();
            RefreshCurrentPage();
        }

        private void OnModeSelectionChanged(ComboBox modeCombo, string advText)
        {
            if (modeCombo.SelectedItem is not string selected)
            {
                return;
            }

            // Uses the same matching as the theme handler: the passed label or either language's
            // word for advanced.
            var isAdvanced = string.Equals(selected, advText, StringComparison.OrdinalIgnoreCase)
                || string.Equals(selected, "Advanced", StringComparison.OrdinalIgnoreCase)
                || string.Equals(selected, "Erweitert", StringComparison.OrdinalIgnoreCase);
            if (_isProMode == isAdvanced)
            {
                return;
            }

            _isProMode = isAdvanced;
            UpdateModeHint();
            SaveUiPreferences();
            RefreshCurrentPage();
        }

        private void OnLanguageSelectionChanged(ComboBox langCombo)
        {
            if (langCombo.SelectedItem is not string selected)
            {
                return;
            }

            // Any entry that does not start with "Deutsch" maps to English.
            var language = selected.StartsWith("Deutsch", StringComparison.OrdinalIgnoreCase) ? "Deutsch" : "English";
            if (string.Equals(_language, language, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _language = language;
            SaveUiPreferences();
            ApplyStaticLocalization();
            RefreshCurrentPage();
        }

        private void SetDryRunMode(bool enabled)
        {
            // This setter and the next one save without refreshing the current page, unlike the
            // two visibility setters below, which also refresh it.
            _dryRunMode = enabled;
            SaveUiPreferences();
        }

        private void SetConfirmRiskyActions(bool enabled)
        {
            _confirmRiskyActions = enabled;
            SaveUiPreferences();
        }

        private void SetShowAdminChecks(bool enabled)
        {
            _showAdminChecks = enabled;
            SaveUiPreferences();
            RefreshCurrentPage();
        }

        private void SetShowRiskyActions(bool enabled)
        {
            _showRiskyActions = enabled;
            SaveUiPreferences();
            RefreshCurrentPage();
        }
    }
}
