/*
 * Starts the WPF application by logging startup and installing two global exception handlers
 * before showing the main window centered on screen. UI-thread exceptions are logged, reported
 * with the log path, then end the app with exit code -1; app-domain exceptions are only logged.
 */
using System.Windows;
using WinSightCs.Services;
using At.Dorsazo.WinSight;
using At.Dorsazo.WinSight.Services;

namespace WinSightCs;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DiagnosticsLog.Info("WinSight startup");

        DispatcherUnhandledException += (_, args) =>
        {
            DiagnosticsLog.Error("Unhandled UI exception", args.Exception);
            MessageBox.Show($"WinSight caught an unexpected UI error. Details were written to:\n{DiagnosticsLog.CurrentLogPath}", "WinSight Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled stops the default crash, so the controlled
            // Shutdown(-1) ends the app instead.
            args.Handled = true;
            Shutdown(-1);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is typed as object and need not be an Exception, so other values are
            // logged as text.
            if (args.ExceptionObject is Exception ex)
                DiagnosticsLog.Error("Unhandled app-domain exception", ex);
            else
                DiagnosticsLog.Error($"Unhandled app-domain exception: {args.ExceptionObject?.ToString() ?? "Unknown"}", null);
        };

        var window = new MainWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen };
        window.Show();
    }
}
