/*
 * Boots the WPF app: it applies the saved language, logs unhandled exceptions from the UI thread
 * and the app domain, and uses InstanceGuard to stop a second copy from opening before it shows
 * the centered main window. OnExit disposes the guard. A UI exception is marked handled and shown
 * in one dialog at a time. While a task runs, only the first error is reported and the app stays
 * open; otherwise it exits with code -1 once the dialog closes.
 */
using System.Windows;
using System.Windows.Threading;
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Services;
using At.Dorsazo.WinSight.Views;

namespace At.Dorsazo.WinSight;

public partial class App : Application
{
    /// <summary>
    /// Set while the error MessageBox is open, so an exception raised during that modal dialog is
    /// only logged and opens no second dialog.
    /// </summary>
    private bool _errorDialogOpen;
    /// <summary>
    /// True once an error dialog has appeared during a running task. It is cleared by the next
    /// exception that arrives with no task running.
    /// </summary>
    private bool _errorReportedDuringTask;

    internal SingleInstanceGuard InstanceGuard { get; } = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DiagnosticsLog.Info("WinSight startup");

        // Install the saved language before any view is constructed so every
        // localized string reads from the correct translation table.
        Loc.Language = Loc.FromPreference(UiPreferencesStore.Load(UiPreferencesStore.DefaultPath).Language);

        DispatcherUnhandledException += OnUnhandledUiException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                DiagnosticsLog.Error("Unhandled app-domain exception", ex);
            else
                DiagnosticsLog.Error($"Unhandled app-domain exception: {args.ExceptionObject?.ToString() ?? "Unknown"}", null);
        };

        if (!InstanceGuard.TryAcquire())
        {
            DiagnosticsLog.Info("Another WinSight instance is already running; exiting.");
            MessageBox.Show(Loc.T("App_AlreadyRunning"),
                "WinSight", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        new MainWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen }.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing releases the mutex this process holds, so a later launch can acquire it.
        InstanceGuard.Dispose();
        base.OnExit(e);
    }

    private void OnUnhandledUiException(object sender, DispatcherUnhandledExceptionEventArgs args)
    {
        DiagnosticsLog.Error("Unhandled UI exception", args.Exception);
        args.Handled = true;

        var taskRunning = MainWindow is MainWindow window && window.IsTaskRunning;
        if (!taskRunning)
            _errorReportedDuringTask = false;
        // Example: two exceptions during one task. The first shows the dialog and sets the flag,
        // and the second is only logged.
        if (_errorDialogOpen || (taskRunning && _errorReportedDuringTask))
            return;

        _errorDialogOpen = true;
        _errorReportedDuringTask = taskRunning;
        try
        {
            MessageBox.Show(Loc.T(taskRunning ? "App_UnexpectedErrorDuringTask" : "App_UnexpectedError")
                + "\n" + DiagnosticsLog.CurrentLogPath,
                Loc.T("App_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _errorDialogOpen = false;
        }

        // Keep the session alive while a task is running.
        if (!taskRunning)
            Shutdown(-1);
    }
}
