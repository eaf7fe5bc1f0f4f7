/*
 * Records hold a child process's exit code and its timeout and cancellation flags. Succeeded needs
 * exit code zero with neither flag set.
 */
namespace At.Dorsazo.WinSight.Services;

/// <summary>Outcome of running a child process.</summary>
public sealed record ProcessRunResult(int ExitCode, bool TimedOut, bool Cancelled, TimeSpan Duration)
{
    public bool Succeeded => ExitCode == 0 && !TimedOut && !Cancelled;
}

public sealed record ProcessCaptureResult(int ExitCode, string Output, bool TimedOut, bool Cancelled)
{
    public bool Succeeded => ExitCode == 0 && !TimedOut && !Cancelled;
}
