using System.Collections.Generic;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.Views;

/// <summary>
/// What the views ask of the window that hosts them.
/// </summary>
internal interface IHealthViewHost
{
    void ShowScanResults(IReadOnlyList<HealthCheckResult> results);

    void OpenHealthTarget(HealthCheckResult check);
}

internal interface IDiagnosticsViewHost
{
    bool IsAdvancedMode { get; }

    void CopyDiagnosticReport();

    void ExportDiagnosticReport();

    void OpenRepair();
}

internal interface IRepairViewHost
{
    void ShowInfo(string message, string title);

    void SaveConsoleLog();
}
