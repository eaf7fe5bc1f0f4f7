/*
 * Builds one bordered row for the About section's quick-access list: a rounded icon tile, a title
 * over a subtitle, and whatever buttons the caller passes, placed in a three-column grid inside a
 * rounded border. The settings page calls it once for each link or contact entry and passes that
 * entry's prepared buttons.
 */
using System.Windows;
using System.Windows.Controls;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight;

public partial class MainWindow
{
    private Border CreateAboutActionRow(string title, string subtitle, string iconResourceKey, params Button[] actionButtons)
    {
        // The outer columns are Auto and the middle one is star-sized, so the text gets only the
        // width the icon and buttons leave over; both text lines use ellipsis trimming so long
        // titles are cut rather than pushing the buttons off the row.
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Border iconWrapper = new()
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(9),
            Margin = new Thickness(0, 0, 10, 0),
            Background = ThemeBrush("NavSelectedBrush", "#32383B")
        };
        Viewbox iconContainer = new()
        {
            Margin = new Thickness(7),
            Child = CreateVectorIcon(iconResourceKey, 13, ThemeBrush("AccentBrush", "#86E0B2"))
        };
        iconWrapper.Child = iconContainer;

        StackPanel text = new()
        {
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Children.Add(new TextBlock
        {
            Text = T(title),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        text.Children.Add(new TextBlock
        {
            Text = T(subtitle),
            FontSize = 11,
            Foreground = ThemeBrush("SecondaryTextBrush", "#7F8B85"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Buttons are added in argument order, so the last argument ends up rightmost; with no
        // buttons the Auto column is empty and takes no width. A WPF element can have only one
        // logical parent, so each button must not already sit in another panel.
        foreach (Button button in actionButtons)
        {
            actions.Children.Add(button);
        }

        Grid.SetColumn(iconWrapper, 0);
        Grid.SetColumn(text, 1);
        Grid.SetColumn(actions, 2);
        row.Children.Add(iconWrapper);
        row.Children.Add(text);
        row.Children.Add(actions);

        // The MinHeight of 46 keeps rows at a common minimum height even when their content is
        // shorter, and the vertical margin of 3 on each side puts 6 units between stacked rows.
        return new Border
        {
            MinHeight = 46,
            Margin = new Thickness(0, 3, 0, 3),
            Padding = new Thickness(9, 6, 9, 6),
            CornerRadius = new CornerRadius(10),
            BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
            BorderThickness = new Thickness(1),
            Background = ThemeBrush("InputBackgroundBrush", "#252A2D"),
            Child = row
        };
    }
}
