using System.Diagnostics;
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.Repair;

public static class RepairActionRunner
{
    /// <summary>
    /// After a kill, the runner waits at most this long for the process to exit before reporting
    /// that the stop failed.
    /// </summary>
    private static readonly TimeSpan StopConfirmationLimit = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Echoes the command line first, then streams output through appendLine. Any exception is
    /// logged and turned into exit -1 with neither TimedOut nor Cancelled set, so callers always
    /// get a result rather than an exception.
    /// </summary>
    public static async Task<ProcessRunResult> RunAsync(
        RepairAction action,
        Action<string> appendLine,
        Action? onStopFailed = null,
        CancellationToken cancellationToken = default)
    {
        appendLine("> " + action.CommandLine);
        DiagnosticsLog.Info($"Repair action started: {action.Title} | {action.CommandLine}");
        try
        {
            // A null TimeoutSeconds means no timeout; 60 becomes a 60-second limit.
            TimeSpan? timeout = action.TimeoutSeconds is { } seconds ? TimeSpan.FromSeconds(seconds) : null;
            ProcessRunResult result;
            if (action.LaunchViaShell)
            {
                result = await RunViaShellAsync(action, timeout, () =>
                {
                    appendLine(Loc.F("Console_StopFailed", RepairTexts.Title(action)));
                    onStopFailed?.Invoke();
                }, cancellationToken);
            }
            else
            {
                result = await ProcessRunner.RunToCallbackAsync(
                    appendLine,
                    action.Command,
                    action.Arguments,
                    timeout,
                    cancellationToken);
            }

            // "mm" prints only the minutes component, so 95 s shows as 01:35 and 65 min shows as
            // 05:00.
            appendLine($"[exit {result.ExitCode}] {ResultLabel(result)} ({result.Duration:mm\\:ss})");
            DiagnosticsLog.Info($"Repair action completed: {action.Title} | exit={result.ExitCode} | timedOut={result.TimedOut} | cancelled={result.Cancelled}");
            appendLine(string.Empty);
            return result;
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Repair action failed: " + action.Title, exception);
            appendLine("ERROR: " + exception.Message);
            appendLine(string.Empty);
            return new ProcessRunResult(-1, false, false, TimeSpan.Zero);
        }
    }

    /// <summary>
    /// Store cache deliberately reports "cache reset" from its own GUI process while
    /// wsreset.exe returns earlier. Keep that lifetime under WinSight's cancel/timeout
    /// ownership instead of returning as soon as this process exits.
    /// </summary>
    private static async Task<ProcessRunResult> RunViaShellAsync(
        RepairAction action,
        TimeSpan? timeout,
        Action onStopFailed,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        // With UseShellExecute output cannot be redirected. Start may also return null here, which
        // is turned into an exception that RunAsync catches.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = ProcessRunner.ResolveTrustedExecutable(action.Command),
            Arguments = ProcessRunner.ExpandTrustedVariables(action.Arguments),
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            UseShellExecute = true
        }) ?? throw new InvalidOperationException("Could not start trusted command '" + action.Command + "'.");

        // A single linked token fires for either the caller's cancel or the timeout; which one
        // fired is worked out after the wait.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (timeout.HasValue)
            timeoutSource.CancelAfter(timeout.Value);

        // The processes the launcher started are waited for under the same token once it has
        // exited; owned is the one being waited for, and the one a cancel or timeout stops.
        var owned = process;
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
            foreach (var child in await Task.Run(() => StartedBy(process.Id)))
            {
                owned = child;
                await child.WaitForExitAsync(timeoutSource.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // If the caller's token is set, the run is reported as cancelled; otherwise the
            // timeout fired and it is reported as timed out.
            var wasUserCancel = cancellationToken.IsCancellationRequested;
            if (await TryStopAsync(() => owned.Kill(entireProcessTree: true),
                    token => owned.WaitForExitAsync(token), StopConfirmationLimit, action.Command))
            {
                return new ProcessRunResult(-1, !wasUserCancel, wasUserCancel, stopwatch.Elapsed);
            }

            // The kill was not confirmed, so the run waits for exit with no limit and then reports
            // the launcher's exit code with neither flag set.
            onStopFailed();
            await owned.WaitForExitAsync();
        }

        return new ProcessRunResult(process.ExitCode, false, false, stopwatch.Elapsed);
    }

    // Processes whose parent is parentId. One that exits before it is opened is skipped.
    private static List<Process> StartedBy(int parentId)
    {
        using var searcher = SystemQueryHelper.CreateSearcher(
            "SELECT ProcessId FROM Win32_Process WHERE ParentProcessId = " + parentId);
        var children = new List<Process>();
        foreach (var item in SystemQueryHelper.EnumerateResults(searcher))
        {
            try { children.Add(Process.GetProcessById(Convert.ToInt32(item["ProcessId"]))); }
            catch (ArgumentException) { }
        }
        return children;
    }

    // Bounded kill + exit confirmation. Kill(entireProcessTree) also reaps
    // children the command left behind.
    internal static async Task<bool> TryStopAsync(Action kill, Func<CancellationToken, Task> waitForExit,
        TimeSpan limit, string command)
    {
        // A throwing kill, or an exit not seen within the limit, is logged and returns false
        // instead of propagating.
        try
        {
            kill();
            using var confirmation = new CancellationTokenSource(limit);
            await waitForExit(confirmation.Token);
            return true;
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Could not stop " + command + ": " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Order matters: Cancelled and TimedOut are checked before the exit code, so a cancelled run
    /// with exit -1 reads CANCELLED rather than FAILED.
    /// </summary>
    private static string ResultLabel(ProcessRunResult result) => result switch
    {
        { Cancelled: true } => "CANCELLED",
        { TimedOut: true } => "TIMEOUT",
        { ExitCode: 0 } => "SUCCESS",
        _ => "FAILED"
    };
}
