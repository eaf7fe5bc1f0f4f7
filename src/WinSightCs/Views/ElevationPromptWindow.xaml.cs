/*
 * Shows a localized prompt that asks whether to restart with administrator rights for a named
 * action, and reports the choice to the caller. The constructor fills every text in German or
 * English. Each button handler sets ShouldRestartAsAdmin and DialogResult and then closes, so the
 * caller reads the property after ShowDialog returns. Setting DialogResult requires the window to
 * have been opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Input;

namespace WinSightCs.Views;

public partial class ElevationPromptWindow : Window
{
    /// <summary>
    /// Stays false unless the restart button is clicked, including when the window is closed some
    /// other way.
    /// </summary>
    public bool ShouldRestartAsAdmin { get; private set; }

    public ElevationPromptWindow(string actionTitle, bool isGerman)
    {
        InitializeComponent();
        if (isGerman)
        {
            TitleText.Text = "Als Administrator neu starten?";
            SubtitleText.Text = "Diese Aktion benötigt erhöhte Rechte.";
            BodyText.Text = "WinSight benötigt Administratorrechte für „" + actionTitle + "“.";
            WhatHappensHeader.Text = "Was passiert:";
            Bullet1.Text = "• WinSight startet neu mit Administratorrechten";
            Bullet2.Text = "• Windows zeigt ggf. eine UAC-Bestätigung an";
            CancelButton.Content = "Nicht jetzt";
            RestartButton.Content = "Als Admin neu starten";
        }
        else
        {
            TitleText.Text = "Run as administrator?";
            SubtitleText.Text = "This action needs elevated permissions.";
            BodyText.Text = "WinSight needs administrator permission for “" + actionTitle + "”.";
            WhatHappensHeader.Text = "What will happen:";
            Bullet1.Text = "• WinSight will restart with elevated privileges";
            Bullet2.Text = "• Windows may show a UAC confirmation prompt";
            CancelButton.Content = "Not now";
            RestartButton.Content = "Restart as admin";
        }
    }

    private void RestartAsAdmin_Click(object sender, RoutedEventArgs e)
    {
        ShouldRestartAsAdmin = true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        ShouldRestartAsAdmin = false;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// The close button gives the same result as cancelling.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        ShouldRestartAsAdmin = false;
        DialogResult = false;
        Close();
    }

    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the button state is checked first.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
}
