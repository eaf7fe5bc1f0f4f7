using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Repair;
using At.Dorsazo.WinSight.Services;
using At.Dorsazo.WinSight.ViewModels;
using At.Dorsazo.WinSight.Views;

namespace At.Dorsazo.WinSight;

/// <summary>
/// MainWindow as the host of the Home, Diagnostics and Repair views and of their view models.
/// </summary>
public partial class MainWindow : IHealthViewHost, IDiagnosticsViewHost, IRepairViewHost, IRepairInteraction
{
    private HealthViewModel _healthModel = null!;
    private DiagnosticsViewModel _diagnosticsModel = null!;
    private RepairViewModel _repairModel = null!;
    private DiagnosticsView _diagnosticsView = null!;
    private RepairView _repairView = null!;

    /// <summary>
    /// True while a repair action, the disk-life refresh or a diagnostics scan runs. The App's
    /// error handler reads it, possibly before the constructor has created the models.
    /// </summary>
    internal bool IsTaskRunning => _repairModel?.IsRunning == true || _diagnosticsModel?.IsLoading == true;

    private void CreateViewModels()
    {
        _healthModel = new HealthViewModel(SystemInfoSource.Create);
        // _info is the health model's machine info, so the Windows, System and Save pages read the
        // same load as Home.
        _healthModel.InfoChanged += OnHealthModelChanged;
        _healthModel.HealthChanged += OnHealthModelChanged;
        _diagnosticsModel = new DiagnosticsViewModel(new AdvancedDiagnosticsService().CaptureAsync);
        _repairModel = new RepairViewModel(
            () => new RepairOptions(_isAdmin, _isProMode, _dryRunMode, _confirmRiskyActions, _showAdminChecks, _showRiskyActions),
            this,
            RepairActionRunner.RunAsync,
            (arguments, timeout, token) => ProcessRunner.RunCaptureAsync("powershell", arguments, timeout, token));
        // One instance of each view keeps its model subscriptions single; Render rebuilds it.
        _diagnosticsView = new DiagnosticsView(_diagnosticsModel, this) { Margin = new Thickness(16) };
        _diagnosticsModel.Changed += _diagnosticsView.Render;
        _repairView = new RepairView(_repairModel, this) { Margin = new Thickness(16) };
    }

    private void OnHealthModelChanged()
    {
        _info = _healthModel.Info;
        RefreshSystemInfoPageIfVisible();
    }

    /// <summary>
    /// A view shown before sits in the ScrollViewer of an earlier page and leaves it first.
    /// </summary>
    private void ShowView(FrameworkElement view)
    {
        if (view.Parent is ScrollViewer previous)
            previous.Content = null;
        SetPageContent(view);
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private void ParseStartupNavigationArguments()
    {
        _startupRepairAction = StartupArguments.ParseRepairResume(Environment.GetCommandLineArgs());
    }

    /// <summary>
    /// Opens Repair, focused on the resumed action, after an admin relaunch; otherwise Home.
    /// </summary>
    private void RestoreStartupNavigation()
    {
        if (_startupRepairAction is not null)
            _repairModel.RequestFocus(_startupRepairAction, afterRelaunch: true);
        Nav.SelectedIndex = _startupRepairAction is null ? 0 : 4;
    }

    void IHealthViewHost.ShowScanResults(IReadOnlyList<HealthCheckResult> results) => ShowDiagnosticScanResultsPopup(results);

    void IHealthViewHost.OpenHealthTarget(HealthCheckResult check) => OpenHealthTarget(check);

    bool IDiagnosticsViewHost.IsAdvancedMode => _isProMode;

    void IDiagnosticsViewHost.CopyDiagnosticReport() => CopyDiagnosticReport();

    void IDiagnosticsViewHost.ExportDiagnosticReport() => ExportDiagnosticReport();

    void IDiagnosticsViewHost.OpenRepair() => Nav.SelectedIndex = 4;

    void IRepairViewHost.ShowInfo(string message, string title) => ShowStyledInfoPopup(title, message);

    void IRepairViewHost.SaveConsoleLog() => SaveConsoleLog();

    void IRepairInteraction.RequestElevation(RepairAction action) => PromptAdminRelaunch(action.Title);

    bool IRepairInteraction.ConfirmRiskyAction(RepairAction action) =>
        ConfirmRiskyAction(new CommandHelpInfo { Title = RepairTexts.Title(action), IsRisky = action.IsRisky });

    bool IRepairInteraction.ConfirmCancel() => ConfirmCancel();
}
