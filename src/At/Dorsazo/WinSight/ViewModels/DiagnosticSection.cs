namespace At.Dorsazo.WinSight.ViewModels;

/// <summary>
/// An expandable list section of the diagnostics page.
/// </summary>
public enum DiagnosticSection
{
    Errors,
    Warnings,
    Crashes,
    DriverIssues,
    Startup,
    Storage
}
