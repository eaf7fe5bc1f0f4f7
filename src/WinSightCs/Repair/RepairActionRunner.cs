/*
 * Runs one repair action as an external process, echoing its command line and streamed output
 * through a caller-supplied line callback and logging start and end. Exceptions thrown while
 * running are caught and turned into a result with exit code -1.
 */
namespace WinSightCs.Repair;

public sealed record RepairActionCategory(string Key, string Title, IReadOnlyList<RepairAction> Actions);

public static class RepairActionRunner
{
    public static async Task<WinSightCs.Services.ProcessRunResult> RunAsync(
        RepairAction action,
        Action<string> appendLine,
        CancellationToken cancellationToken = default)
    {
        appendLine("> " + action.CommandLine);
        WinSightCs.Services.DiagnosticsLog.Info($"Repair action started: {action.Title} | {action.CommandLine}");

        try
        {
            var result = await WinSightCs.Services.ProcessRunner.RunToCallbackAsync(
                appendLine,
                action.Command,
                action.Arguments,
                action.TimeoutSeconds.HasValue ? TimeSpan.FromSeconds(action.TimeoutSeconds.Value) : null,
                cancellationToken);

            // The mm format shows only the minutes component, so a run of 1h05m prints 05.
            appendLine($"[exit {result.ExitCode}] {ResultLabel(result)} ({result.Duration:mm\\:ss})");
            WinSightCs.Services.DiagnosticsLog.Info($"Repair action completed: {action.Title} | exit={result.ExitCode} | timedOut={result.TimedOut} | cancelled={result.Cancelled}");
            appendLine(string.Empty);
            return result;
        }
        catch (Exception ex)
        {
            WinSightCs.Services.DiagnosticsLog.Error($"Repair action failed: {action.Title}", ex);
            appendLine("ERROR: " + ex.Message);
            appendLine(string.Empty);
            // Both flags false, so ResultLabel reports this as FAILED.
            return new WinSightCs.Services.ProcessRunResult(-1, false, false, TimeSpan.Zero);
        }
    }

    /// <summary>
    /// Cancellation is checked first, then timeout, so a cancelled run that exited 0 still reads
    /// CANCELLED.
    /// </summary>
    private static string ResultLabel(WinSightCs.Services.ProcessRunResult result) => result switch
    {
        { Cancelled: true } => "CANCELLED",
        { TimedOut: true } => "TIMEOUT",
        { ExitCode: 0 } => "SUCCESS",
        _ => "FAILED"
    };
}
