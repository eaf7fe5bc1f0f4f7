/*
 * Pairs each diagnostic area with a severity and a signal code whose English summary is formatted
 * from the code's display key and its arguments, and collects six areas under one overall
 * severity.
 */
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Models;

namespace At.Dorsazo.WinSight.Services;

public sealed record DiagnosticSignal(HealthSeverity Severity, DiagnosticSignalCode Code, params object[] Args)
{
    public string Summary => Loc.English(DisplayText.SignalKey(Code), Args);
}

public sealed record DiagnosticHealthSummary(
    HealthSeverity Overall,
    DiagnosticSignal Performance,
    DiagnosticSignal Crashes,
    DiagnosticSignal Drivers,
    DiagnosticSignal EventLog,
    DiagnosticSignal Storage,
    DiagnosticSignal Services);
