/*
 * Builds WPF elements from application resources: brushes and styles looked up by key, titles,
 * cards, buttons, badges, pills and vector icons. It also provides a helper that switches a grid's
 * column count with the window width. Lookups that cast their result throw when the key is missing
 * or holds the wrong type, while icon lookup falls back to a bullet character.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.Views;

internal static class Ui
{
    /// <summary>
    /// FindResource throws when the key is not found, and the cast throws when the resource is not
    /// a Brush.
    /// </summary>
    public static Brush ThemeBrush(string resourceKey) =>
        (Brush)Application.Current.FindResource(resourceKey);

    /// <summary>
    /// Unknown and any unlisted severity map to the unknown brush.
    /// </summary>
    public static string HealthBrushKey(HealthSeverity severity) => severity switch
    {
        HealthSeverity.Good => "HealthGoodBrush",
        HealthSeverity.Attention => "HealthAttentionBrush",
        HealthSeverity.ActionNeeded => "HealthActionNeededBrush",
        _ => "HealthUnknownBrush",
    };

    public static Brush HealthBrush(HealthSeverity severity) => ThemeBrush(HealthBrushKey(severity));

    public static Style ElementStyle(string resourceKey) =>
        (Style)Application.Current.FindResource(resourceKey);

    public static TextBlock H2(string text)
    {
        return new TextBlock { Text = text, Style = ElementStyle("PageTitleStyle") };
    }

    public static TextBlock SectionTitle(string text)
    {
        return new TextBlock { Text = text, Style = ElementStyle("SectionTitleStyle") };
    }

    public static Border Card(UIElement child)
    {
        return new Border { Style = ElementStyle("CardStyle"), Child = child };
    }

    public static Button CreateMiniButton(string content)
    {
        return new Button { Content = content, Style = ElementStyle("MiniButtonStyle") };
    }

    public static void ApplyPrimaryButtonStyle(Button button)
    {
        button.Style = ElementStyle("PrimaryButtonStyle");
    }

    public static Border BuildBadge(string text, Brush background, Brush foreground)
    {
        return new Border
        {
            Background = background,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 8, 8),
            BorderBrush = ThemeBrush("CardBorderBrush"),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = text,
                Foreground = foreground,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            }
        };
    }

    public static Border CreateTinyMetaPill(string text)
    {
        return new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 4, 6, 0),
            MinHeight = 26,
            SnapsToDevicePixels = true,
            BorderBrush = ThemeBrush("CardBorderBrush"),
            BorderThickness = new Thickness(1),
            Background = ThemeBrush("NavSelectedBrush"),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = ThemeBrush("SecondaryTextBrush")
            }
        };
    }

    public static FrameworkElement CreateVectorIcon(string resourceKey, double size, Brush? fill = null)
    {
        var brush = fill ?? ThemeBrush("PrimaryTextBrush");
        // A missing key or a resource that is not a Geometry falls through to a bullet text.
        if (Application.Current.TryFindResource(resourceKey) is Geometry geometry)
        {
            // Stroke thickness scales with size but never drops below 1: size 12 gives 0.84, which
            // is raised to 1, and size 20 gives 1.4.
            return new Path
            {
                Data = geometry,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                Fill = brush,
                Stroke = brush,
                StrokeThickness = Math.Max(1, size * 0.07),
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                SnapsToDevicePixels = true
            };
        }
        return new TextBlock { Text = "•", FontSize = size, Foreground = brush };
    }

    public static Button CreateIconActionButton(string iconResourceKey)
    {
        var button = new Button { Style = ElementStyle("IconActionButtonStyle") };
        // The icon is drawn at size 12 and scaled down by the Viewbox to fit 11 by 11.
        button.Content = new Viewbox
        {
            Width = 11,
            Height = 11,
            Child = CreateVectorIcon(iconResourceKey, 12)
        };
        return button;
    }

    /// <summary>Uses <paramref name="narrow"/> columns when the window is at most <paramref name="breakpoint"/> wide, else <paramref name="wide"/>.</summary>
    public static void AttachResponsiveColumns(System.Windows.Controls.Primitives.UniformGrid grid, double breakpoint, int narrow = 1, int wide = 2)
    {
        void Recalculate()
        {
            // Before the grid is in a window, the main window is used; with no window at all the
            // wide count applies.
            var window = Window.GetWindow(grid) ?? Application.Current.MainWindow;
            // With a breakpoint of 700, a 700-wide window gets the narrow count and a 701-wide
            // window gets the wide count.
            grid.Columns = window is not null && window.ActualWidth <= breakpoint ? narrow : wide;
        }
        void OnSizeChanged(object sender, SizeChangedEventArgs e) => Recalculate();
        // Runs once now and then on every size change of the grid itself rather than the window;
        // the handler is never detached.
        Recalculate();
        grid.SizeChanged += OnSizeChanged;
    }
}
