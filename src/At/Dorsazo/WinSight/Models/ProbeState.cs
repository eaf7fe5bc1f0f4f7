namespace At.Dorsazo.WinSight.Models;

/// <summary>
/// The outcome of one collection probe: all read, some sources failed, or nothing read.
/// </summary>
public enum ProbeState
{
    Available,
    Partial,
    Unavailable
}

/// <summary>
/// The diagnostics scan's stages, in the order they are reported.
/// </summary>
public enum DiagnosticStage
{
    Preparing,
    Performance,
    EventLogs,
    Drivers,
    StartupApps,
    Storage,
    Network,
    Services,
    Reliability,
    Finalizing,
    Complete
}
