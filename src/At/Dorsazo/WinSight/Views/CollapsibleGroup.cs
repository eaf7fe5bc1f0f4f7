/*
 * Builds a collapsible section as a header button and a card body, both added to a page panel.
 * Clicking the header only raises Clicked, so the owner decides what happens. IsExpanded tracks
 * the body's visibility and turns the arrow to match. AddSimple wires Clicked to toggle the
 * section.
 */
using System.Windows;
using System.Windows.Controls;
using At.Dorsazo.WinSight.Localization;
using media = System.Windows.Media;

namespace At.Dorsazo.WinSight.Views;

internal sealed class CollapsibleGroup
{
    private readonly Button _header;
    private readonly Border _body;
    /// <summary>
    /// Starts at 90 to match the body, which starts visible, so a new group begins expanded.
    /// </summary>
    private readonly media.RotateTransform _rotation = new(90);

    public CollapsibleGroup(string titleKey, UIElement content)
    {
        FrameworkElement arrow = Ui.CreateVectorIcon(
            "play_arrow_24",
            12,
            Ui.ThemeBrush("SecondaryTextBrush"));
        arrow.RenderTransform = _rotation;
        // A centred origin turns the arrow in place instead of around its corner.
        arrow.RenderTransformOrigin = new Point(.5, .5);
        Grid headerGrid = new();
        // The star column takes the spare width, pushing the arrow to the right edge.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock title = new()
        {
            Text = Loc.T(titleKey),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Ui.ThemeBrush("PrimaryTextBrush")
        };
        Grid.SetColumn(title, 0);
        Grid.SetColumn(arrow, 1);
        headerGrid.Children.Add(title);
        headerGrid.Children.Add(arrow);
        _header = new Button { Content = headerGrid, Style = Ui.ElementStyle("CategoryHeaderButtonStyle") };
        _header.Click += (_, _) => Clicked?.Invoke();
        _body = Ui.Card(content);
        _body.Margin = new Thickness(0, 0, 0, 10);
    }
    public event Action? Clicked;
    public bool IsExpanded
    {
        get => _body.Visibility == Visibility.Visible;
        set
        {
            _body.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            _rotation.Angle = value ? 90 : 0;
        }
    }

    public void Show(bool visible, bool expanded)
    {
        // A hidden group is always collapsed too: Show(false, true) collapses the body and sets
        // the arrow to 0.
        IsExpanded = visible && expanded;
        _header.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void AddTo(Panel page)
    {
        page.Children.Add(_header);
        page.Children.Add(_body);
    }

    public static void AddSimple(Panel page, string titleKey, UIElement content)
    {
        CollapsibleGroup group = new(titleKey, content);
        group.Clicked += () => group.IsExpanded = !group.IsExpanded;
        group.AddTo(page);
    }
}
