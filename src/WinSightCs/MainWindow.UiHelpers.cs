/*
 * Builds the themed WPF pieces that MainWindow pages are assembled from: icon and text buttons,
 * cards, headings, labelled value fields, a modal info dialog, clipboard and external-link
 * helpers, and short text summaries of the hardware data held in _info. Colors come from
 * ThemeBrush, which asks TryFindResource for a brush (the lookup reaches the application resources
 * that ApplyTheme writes) and otherwise parses a hex fallback. Brushes are assigned as plain
 * values, so an element keeps the brushes it was built with. Finished pages go through
 * SetPageContent, which wraps them in a ScrollViewer inside ContentFrame.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Security;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Threading.Tasks;
using System.Threading.Channels;

namespace At.Dorsazo.WinSight
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a 24x24 icon-only button with its own rounded template. With emphasize set it
        /// uses the accent button brushes; otherwise it uses the neutral input and navigation
        /// brushes. Each hex string is only used when its resource key cannot be found.
        /// </summary>
        private System.Windows.Controls.Button CreateIconActionButton(string iconResourceKey, bool emphasize = false)
        {
            Brush iconBrush = emphasize ? ThemeBrush("ButtonForegroundBrush", "#102015") : ThemeBrush("PrimaryTextBrush", "#F3F7F4");
            Brush background = emphasize ? ThemeBrush("ButtonBgBrush", "#86E0B2") : ThemeBrush("InputBackgroundBrush", "#2B3033");
            Brush hoverBrush = emphasize ? ThemeBrush("ButtonHoverBrush", "#A6EFC2") : ThemeBrush("NavHoverBrush", "#2B3033");
            Brush pressedBrush = emphasize ? ThemeBrush("ButtonPressedBrush", "#72D49D") : ThemeBrush("NavSelectedBrush", "#32383B");
            Brush borderBrush = emphasize ? ThemeBrush("FocusRingBrush", "#86E0B2") : ThemeBrush("CardBorderBrush", "#4E585D");

            var button = new System.Windows.Controls.Button
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(0),
                Background = background,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                Foreground = iconBrush,
                Cursor = System.Windows.Input.Cursors.Hand,
            };

            // The 11x11 Viewbox scales the 12-unit icon down so it sits inside the 24-pixel button
            // and its 1-pixel border.
            button.Content = new Viewbox
            {
                Width = 11,
                Height = 11,
                Child = CreateVectorIcon(iconResourceKey, 12, iconBrush),
            };

            // The style repeats the brushes set on the button, and the template binds to them
            // through TemplatedParent. The triggers then change the named border's Background, so
            // the Background set on the button does not outrank them.
            var style = new Style(typeof(System.Windows.Controls.Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty, background));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, borderBrush));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));

            // The template replaces the default Button chrome with one Border that has 8-pixel
            // corners and a centered ContentPresenter, so the default hover and pressed visuals
            // never appear.
            var template = new ControlTemplate(typeof(System.Windows.Controls.Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            // Trigger setters below find this border by the name "bd" through their TargetName
            // argument, so the name and the setters must stay in step.
            borderFactory.Name = "bd";
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            borderFactory.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
            });
            borderFactory.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
            });
            borderFactory.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
            });

            // The presenter shows the Viewbox assigned to button.Content, centered in both
            // directions.
            var contentFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            contentFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentFactory);
            template.VisualTree = borderFactory;

            // The pressed trigger is added after the hover trigger. A pressed button is usually
            // also under the mouse, and in WPF the later of two matching triggers wins, so the
            // pressed brush shows while pressing.
            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, hoverBrush, "bd"));
            var pressedTrigger = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, pressedBrush, "bd"));
            // This setter has no TargetName, so it dims the whole button to 45% opacity rather
            // than just the border.
            var disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45d));
            template.Triggers.Add(hoverTrigger);
            template.Triggers.Add(pressedTrigger);
            template.Triggers.Add(disabledTrigger);

            style.Setters.Add(new Setter(Control.TemplateProperty, template));

            // Values set directly on the button still outrank these style setters. The style only
            // supplies the template and the triggers.
            button.Style = style;

            return button;
        }

        /// <summary>
        /// A blank or whitespace value shows an information dialog and copies nothing. If
        /// Clipboard.SetText throws, for example when another process holds the clipboard open, the
        /// exception text is shown in an error dialog.
        /// </summary>
        private void CopyToClipboard(string value, string successMessage)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                MessageBox.Show(T("No link available."), T("Copy link"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                System.Windows.Clipboard.SetText(value);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, T("Copy link failed"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool OpenExternal(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto))
            {
                return false;
            }

            try
            {
                // The parsed AbsoluteUri is passed on, not the raw input. With UseShellExecute the
                // shell hands it to the default handler for that scheme.
                Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                // A start failure is logged and reported as false, so callers never see the
                // exception.
                Services.DiagnosticsLog.Warning($"Could not open external URI: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes every key and color pair from the chosen table into the application resources.
        /// Keys that only one table holds keep their old brush after switching themes.
        /// </summary>
        private void ApplyTheme(bool dark)
        {
            foreach (var pair in dark ? DarkThemeColors : LightThemeColors)
            {
                var (resourceKey, colorValue) = pair;
                SetBrush(resourceKey, colorValue);
            }
        }

        private void SetBrush(string resourceKey, string colorValue)
        {
            // Each call stores a new SolidColorBrush object. Elements that took the old brush
            // through ThemeBrush keep it, and only DynamicResource references follow the change.
            Application.Current.Resources[resourceKey] = new SolidColorBrush(ParseColor(colorValue));
        }

        private Brush ThemeBrush(string resourceKey, string fallbackColor)
        {
            // The fallback is used both when the key is missing and when the resource under the
            // key is not a Brush.
            return TryFindResource(resourceKey) as Brush ?? new SolidColorBrush(ParseColor(fallbackColor));
        }

        private static System.Windows.Media.Color ParseColor(string value)
        {
            // ColorConverter parses strings such as "#F3F7F4". A string it cannot parse throws
            // instead of returning a default color.
            return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value)!;
        }

        /// <summary>
        /// Page heading: 24-point bold text in the primary text brush, with 14 pixels of space
        /// below.
        /// </summary>
        private UIElement H2(string text) => new TextBlock
        {
            Text = T(text),
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14)
        };

        /// <summary>
        /// Section label: 14-point semi-bold text. The 14-pixel top margin separates it from the
        /// content above.
        /// </summary>
        private TextBlock SectionTitle(string text) => new TextBlock
        {
            Text = T(text),
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            Margin = new Thickness(0, 14, 0, 8),
            FontSize = 14
        };

        /// <summary>
        /// The content is passed to LocalizeLogicalTree before it is wrapped, and the ScrollViewer
        /// after it is attached. If ContentFrame is null, the page is still built and passed
        /// through LocalizeLogicalTree but never shown.
        /// </summary>
        private void SetPageContent(UIElement content)
        {
            LocalizeLogicalTree(content);
            var scroll = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            if (ContentFrame != null)
            {
                ContentFrame.Content = scroll;
            }
            LocalizeLogicalTree(scroll);
        }

        /// <summary>
        /// Rounded card with 22 pixels of padding. Its right margin of 8 and no left margin line
        /// cards up against the left edge of the page.
        /// </summary>
        private Border Card(UIElement child) => new Border
        {
            Padding = new Thickness(22),
            Margin = new Thickness(0, 8, 8, 8),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1),
            Background = ThemeBrush("CardBackgroundBrush", "#252A2D"),
            CornerRadius = new CornerRadius(18),
            Child = child
        };

        /// <summary>
        /// When the key resolves to a Geometry, the icon is drawn filled and stroked in the same
        /// brush. The stroke is 7% of size but at least 1: size 12 gives 0.84, raised to 1, and
        /// size 18 gives 1.26. A missing key or a non-geometry resource yields a bullet character
        /// at the same font size.
        /// </summary>
        private FrameworkElement CreateVectorIcon(string resourceKey, double size, Brush? fill = null)
        {
            var iconBrush = fill ?? ThemeBrush("PrimaryTextBrush", "#F3F7F4");
            if (TryFindResource(resourceKey) is Geometry geometry)
            {
                return new System.Windows.Shapes.Path
                {
                    Data = geometry,
                    Width = size,
                    Height = size,
                    Stretch = Stretch.Uniform,
                    Fill = iconBrush,
                    Stroke = iconBrush,
                    StrokeThickness = Math.Max(1, size * 0.07),
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    SnapsToDevicePixels = true,
                };
            }

            return new TextBlock
            {
                Text = "•",
                FontSize = size,
                Foreground = iconBrush,
            };
        }

        /// <summary>
        /// Reuses the neutral icon button, shrinks it to 22x22 and widens its left margin. The
        /// click handler passes the raw title and message on, because ShowStyledInfoPopup applies T
        /// to them itself.
        /// </summary>
        private System.Windows.Controls.Button CreateInlineInfoButton(string message, string title)
        {
            var btn = CreateIconActionButton("info_24", false);
            btn.Width = 22;
            btn.Height = 22;
            btn.Margin = new Thickness(6, 0, 0, 0);
            btn.ToolTip = T(message);
            btn.Click += (_, _) => ShowStyledInfoPopup(title, message);
            return btn;
        }

        /// <summary>
        /// The window is borderless and transparent, so the rounded card with its shadow is the
        /// only visible shape. Width is fixed at 500, and the height follows the message length
        /// through SizeToContent.
        /// </summary>
        private void ShowStyledInfoPopup(string title, string message)
        {
            var popup = new Window
            {
                Owner = this,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Width = 500,
                SizeToContent = SizeToContent.Height,
                Title = T(title)
            };

            var card = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = ThemeBrush("CardBackgroundBrush", "#252A2D"),
                BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 22,
                    ShadowDepth = 0,
                    Opacity = 0.35
                }
            };

            var panel = new StackPanel();

            // Custom title bar (replaces the generic system chrome)
            var header = new Grid
            {
                Margin = new Thickness(0, 0, 0, 14)
            };
            // Three columns: the icon badge and the close button take their natural width, and the
            // title takes the rest so long titles wrap.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A corner radius of 999 is larger than half of 34, so the badge renders as a circle.
            var iconBadge = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(999),
                Background = ThemeBrush("NavSelectedBrush", "#32383B"),
                Margin = new Thickness(0, 0, 10, 0)
            };
            iconBadge.Child = new Viewbox
            {
                Child = CreateVectorIcon("info_24", 18, ThemeBrush("AccentBrush", "#86E0B2"))
            };

            var titleBlock = new TextBlock
            {
                Text = T(title),
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };

            // This close button keeps the default button style. Only its glyph is themed.
            var closeHeaderButton = new System.Windows.Controls.Button
            {
                Width = 30,
                Height = 30,
                Padding = new Thickness(0),
                Margin = new Thickness(8, 0, 0, 0),
                Content = CreateVectorIcon("close_24", 12, ThemeBrush("SecondaryTextBrush", "#D4DDD8"))
            };
            closeHeaderButton.Click += (_, _) => popup.Close();

            Grid.SetColumn(iconBadge, 0);
            Grid.SetColumn(titleBlock, 1);
            Grid.SetColumn(closeHeaderButton, 2);
            header.Children.Add(iconBadge);
            header.Children.Add(titleBlock);
            header.Children.Add(closeHeaderButton);

            var messageBorder = new Border
            {
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 16),
                CornerRadius = new CornerRadius(10),
                Background = ThemeBrush("InputBackgroundBrush", "#252A2D"),
                BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = T(message),
                    Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 21
                }
            };

            // The OK button is docked to the right. It is the footer's only child, so it also
            // fills the remaining width, and the right alignment keeps it at its MinWidth on the
            // right side.
            var footer = new DockPanel();
            var okButton = new System.Windows.Controls.Button
            {
                Content = T("Got it"),
                MinWidth = 92,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            okButton.Click += (_, _) => popup.Close();
            DockPanel.SetDock(okButton, Dock.Right);
            footer.Children.Add(okButton);
            // Custom header provides the close affordance; no second Close button needed.

            panel.Children.Add(header);
            panel.Children.Add(messageBorder);
            panel.Children.Add(footer);
            card.Child = panel;
            popup.Content = card;
            // WindowStyle.None removes the system chrome, so Escape is handled here.
            // PreviewKeyDown sees the key before a focused button can consume it.
            popup.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    popup.Close();
                }
            };
            // ShowDialog blocks the caller until one of the three close paths runs.
            popup.ShowDialog();
        }

        /// <summary>
        /// valueFactory runs at click time, so the button copies whatever the source holds then,
        /// not what it held when the button was built. With sensitive set, the user must confirm,
        /// and anything other than Yes leaves the clipboard untouched.
        /// </summary>
        private System.Windows.Controls.Button CreateCopyButton(Func<string> valueFactory, string tooltip = "Copy", bool sensitive = false)
        {
            var btn = new System.Windows.Controls.Button
            {
                ToolTip = T(tooltip),
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(6, 4, 6, 4),
                Width = 36,
                Height = 28,
                HorizontalAlignment = HorizontalAlignment.Right,
                FontSize = 14,
                Content = CreateVectorIcon("content_copy_24", 14, Brushes.White)
            };
            // The handler is async void. Errors from the awaited copy are caught below, so none
            // escape into the dispatcher.
            btn.Click += async (s, e) =>
            {
                // A null result from valueFactory is copied as an empty string.
                var value = valueFactory() ?? string.Empty;
                if (sensitive && MessageBox.Show(T("Copy this sensitive value to the clipboard? WinSight will clear it after 60 seconds if it is unchanged."), T("Sensitive clipboard value"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                try
                {
                    // A sensitive value is kept out of clipboard history and monitors, and cleared
                    // after 60 seconds if the clipboard still holds exactly this text.
                    if (sensitive)
                        await Views.SensitiveClipboard.CopyAsync(value);
                    else
                        System.Windows.Clipboard.SetText(value);
                }
                catch (Exception ex)
                {
                    // Failures are logged only and no dialog appears, unlike CopyToClipboard.
                    Services.DiagnosticsLog.Warning($"Clipboard operation failed: {ex.Message}");
                    // Silent copy failure is intentional for icon-only copy controls.
                }
            };
            return btn;
        }

        /// <summary>
        /// Small text button whose label is passed through T. Callers attach their own click
        /// handlers.
        /// </summary>
        private System.Windows.Controls.Button CreateMiniButton(string content)
        {
            return new System.Windows.Controls.Button
            {
                Content = T(content),
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(8, 4, 8, 4),
                MinWidth = 52,
                Height = 28,
                FontSize = 12
            };
        }

        /// <summary>
        /// Changes size, spacing and foreground on an existing button. The background and template
        /// are left to whatever style the button already has.
        /// </summary>
        private void ApplyPrimaryButtonStyle(System.Windows.Controls.Button b)
        {
        b.FontSize = 13;
            b.Padding = new Thickness(12, 8, 12, 8);
            b.Margin = new Thickness(0, 8, 10, 0);
            b.MinHeight = 38;
            b.MinWidth = 128;
            b.Foreground = ThemeBrush("ButtonForegroundBrush", "#102015");
        }

        /// <summary>
        /// A blank value is shown as the text of T("Unknown"). The copy button reads tb.Text, so it
        /// copies exactly what is displayed, including that placeholder.
        /// </summary>
        private UIElement Field(string label, string value, bool copy = false)
        {
            var content = string.IsNullOrWhiteSpace(value) ? T("Unknown") : value;
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = T(label),
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
                Margin = new Thickness(0, 0, 0, 4)
            });

            var copyable = new Grid();
            copyable.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            copyable.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var tb = new TextBlock
            {
                Text = content,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(tb, 0);
            copyable.Children.Add(tb);

            if (copy)
            {
                var copyButton = CreateCopyButton(() => tb.Text, "Copy value");
                Grid.SetColumn(copyButton, 1);
                copyable.Children.Add(copyButton);
            }

            panel.Children.Add(copyable);
            return panel;
        }

        /// <summary>
        /// The masked text is shown first. The shown flag is captured by both the reveal handler
        /// and the copy lambda, so they always agree on what is visible. Blank inputs become the
        /// text of T("Unavailable").
        /// </summary>
        private UIElement SensitiveField(string label, string maskedValue, string fullValue, bool copyFullValue = true)
        {
            var masked = string.IsNullOrWhiteSpace(maskedValue) ? T("Unavailable") : maskedValue;
            var full = string.IsNullOrWhiteSpace(fullValue) ? T("Unavailable") : fullValue;
            var shown = false;
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = T(label),
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
                Margin = new Thickness(0, 0, 0, 4)
            });

            // The actions panel is docked right and added before the value text. The DockPanel's
            // last child fills the remaining width, so the text wraps beside the buttons.
            var row = new DockPanel();
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(actions, Dock.Right);

            var btnShow = CreateMiniButton("Show");
            // With copyFullValue true, the full value is always copied, behind the sensitive
            // confirmation and timed clear. With false, the visible text is copied without either:
            // full after Show, masked otherwise.
            var copyButton = CreateCopyButton(() => copyFullValue ? full : (shown ? full : masked), copyFullValue ? "Copy full value" : "Copy visible value", copyFullValue);
            var valueTb = new TextBlock
            {
                Text = masked,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 1, 8, 0)
            };

            btnShow.Click += (s, e) =>
            {
                // Only revealing asks for confirmation. Hiding again happens at once, and a
                // refused prompt leaves the flag, text and button label unchanged.
                if (!shown && MessageBox.Show(T("Reveal this sensitive value on screen?"), T("Sensitive value"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                shown = !shown;
                valueTb.Text = shown ? full : masked;
                btnShow.Content = shown ? T("Hide") : T("Show");
            };

            actions.Children.Add(btnShow);
            actions.Children.Add(copyButton);
            row.Children.Add(actions);
            row.Children.Add(valueTb);
            panel.Children.Add(row);
            return panel;
        }

        /// <summary>
        /// decimals 2 gives the format "0.##", so 3.14159 prints "3.14" and 3.0 prints "3".
        /// decimals 0 gives "0", which rounds to a whole number. The current culture supplies the
        /// decimal separator.
        /// </summary>
        private static string FormatDouble(double value, int decimals = 2) => value.ToString(decimals == 0 ? "0" : "0." + new string('#', decimals));

        /// <summary>
        /// The MHz suffix is added only when both CpuMaxMhz and a non-blank name exist, as in "name
        /// - 3600 MHz". Otherwise the name alone is returned, or "Unknown" when it is null.
        /// </summary>
        private string CpuSummary()
        {
            if (_info == null) return "Unknown";
            if (_info.CpuMaxMhz is int cpuMaxMhz && !string.IsNullOrWhiteSpace(_info.CpuName))
            {
                return $"{_info.CpuName} - {cpuMaxMhz} MHz";
            }

            return _info.CpuName ?? "Unknown";
        }

        private string RamSummary()
        {
            // The rounded whole value is preferred. Without it, the exact figure is printed with
            // one decimal, for example 15.84 prints "15.8 GB".
            if (_info?.TotalRamRoundedGiB is int rounded) return $"{rounded} GB";
            if (_info?.TotalRamGiB is double gib) return $"{gib:0.0} GB";
            return "Unknown";
        }

        private string DiskCSummary()
        {
            // The disk whose Id matches "C:" in any letter case is preferred, then the first disk
            // in the list. A null _info, a null Disks list or an empty list all give "Unknown".
            var disk = _info?.Disks?.FirstOrDefault(d => string.Equals(d.Id, "C:", StringComparison.OrdinalIgnoreCase)) ?? _info?.Disks?.FirstOrDefault();
            if (disk == null) return "Unknown";
            // For example, TotalGB 476.94 and FreeGB 120.5 produce "476.94 GB Total, 120.5 GB
            // Free".
            return FormatDouble(disk.TotalGB, 2) + " GB Total, " + FormatDouble(disk.FreeGB, 2) + " GB Free";
        }
    }
}
