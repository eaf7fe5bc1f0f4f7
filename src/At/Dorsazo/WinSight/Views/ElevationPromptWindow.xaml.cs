/*
 * Asks the user whether to restart the app with administrator rights for the action named in
 * `actionTitle`, with all text taken from localization. The restart button sets
 * `ShouldRestartAsAdmin` and `DialogResult` to true; the cancel and close buttons set both to
 * false. The caller reads the property once the dialog has closed.
 */
using System.Windows;
using System.Windows.Input;
using At.Dorsazo.WinSight.Localization;

namespace At.Dorsazo.WinSight.Views;

public partial class ElevationPromptWindow : Window
{
    /// <summary>
    /// Becomes true only through the restart button and stays false otherwise, including when the
    /// window is closed by any other means.
    /// </summary>
    public bool ShouldRestartAsAdmin { get; private set; }

    public ElevationPromptWindow(string actionTitle)
    {
        InitializeComponent();
        Title = Loc.T("Elevation_WindowTitle");
        TitleText.Text = Loc.T("Elevation_Title");
        SubtitleText.Text = Loc.T("Elevation_Subtitle");
        CloseButton.ToolTip = Loc.T("Common_Close");
        BodyText.Text = Loc.F("Elevation_Body", actionTitle);
        WhatHappensHeader.Text = Loc.T("Elevation_WhatHappens");
        Bullet1.Text = Loc.T("Elevation_BulletRestart");
        Bullet2.Text = Loc.T("Elevation_BulletUac");
        CancelButton.Content = Loc.T("Elevation_NotNow");
        RestartButton.Content = Loc.T("Elevation_Restart");
    }

    private void RestartAsAdmin_Click(object sender, RoutedEventArgs e)
    {
        ShouldRestartAsAdmin = true;
        // WPF allows setting `DialogResult` only on a window opened with `ShowDialog`; otherwise
        // it throws `InvalidOperationException`.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        ShouldRestartAsAdmin = false;
        DialogResult = false;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        ShouldRestartAsAdmin = false;
        DialogResult = false;
        Close();
    }

    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // `DragMove` is valid only while the left button is held, hence the check.
            DragMove();
        }
    }
}
