/*
 * Runs a fixed set of Windows system commands as hidden child processes and streams their output
 * line by line. A requested name is mapped through an allowlist to a path under the System
 * directory. CreateStartInfo then builds redirected start info with a rebuilt environment and
 * console-appropriate decoding. RunToCallbackAsync pumps stdout and stderr into one bounded
 * channel that the caller's callback drains. Meanwhile MonitorProcessAsync races exit against
 * timeout and cancellation, kills the process tree when needed, waits briefly for output to drain
 * and then completes the channel. RunCaptureAsync wraps this to collect the text into one string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace At.Dorsazo.WinSight.Services;

public static class ProcessRunner
{
    /// <summary>
    /// Computed once when the class is first used; every command except sfc decodes its output with
    /// it.
    /// </summary>
    private static readonly Encoding OemConsoleEncoding = ResolveOemConsoleEncoding();
    /// <summary>
    /// Keys are matched case-insensitively against the requested base name. Values are paths
    /// relative to the System directory, so powershell resolves into its v1.0 subfolder.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TrustedExecutables =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["arp"] = "arp.exe",
            ["chkdsk"] = "chkdsk.exe",
            ["cleanmgr"] = "cleanmgr.exe",
            ["defrag"] = "defrag.exe",
            ["dism"] = "Dism.exe",
            ["ipconfig"] = "ipconfig.exe",
            ["netsh"] = "netsh.exe",
            ["powershell"] = @"WindowsPowerShell\v1.0\powershell.exe",
            ["sc"] = "sc.exe",
            ["sfc"] = "sfc.exe",
            ["wsreset"] = "wsreset.exe",
        };

    /// <summary>
    /// Only the base name of the request is used: any directory part is dropped, and the extension
    /// must be empty or .exe. Example: "C:\Tools\IPCONFIG.EXE" gives base name IPCONFIG, which maps
    /// to ipconfig.exe; with a System directory of C:\Windows\System32 this returns
    /// C:\Windows\System32\ipconfig.exe. "ipconfig.bat" or an unlisted name throws
    /// InvalidOperationException, and a listed file that is absent throws FileNotFoundException.
    /// </summary>
    public static string ResolveTrustedExecutable(string requestedName)
    {
        var basename = Path.GetFileNameWithoutExtension(requestedName);
        var extension = Path.GetExtension(requestedName);
        if ((extension.Length != 0 && !extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
            || string.IsNullOrWhiteSpace(basename)
            || !TrustedExecutables.TryGetValue(basename, out var relativePath))
        {
            throw new InvalidOperationException(
                $"Command '{requestedName}' is not in WinSight's trusted command allowlist.");
        }

        var path = Path.GetFullPath(Path.Combine(Environment.SystemDirectory, relativePath));
        return File.Exists(path)
            ? path
            : throw new FileNotFoundException($"Trusted Windows command was not found: {relativePath}", path);
    }

    /// <summary>
    /// The PowerShell executable is detected by file name and gets -NoProfile in front, so no
    /// profile script runs before the given arguments. Other commands get the expanded arguments
    /// unchanged.
    /// </summary>
    internal static string BuildArguments(string trustedPath, string arguments)
    {
        var expanded = ExpandTrustedVariables(arguments);
        return Path.GetFileName(trustedPath).Equals("powershell.exe", StringComparison.OrdinalIgnoreCase)
            ? $"-NoProfile {expanded}"
            : expanded;
    }

    /// <summary>
    /// Only these three tokens are replaced, matched case-insensitively; this method leaves any
    /// other %…% text as it is. Example: with a Windows directory of C:\Windows, "%SystemDrive%\x
    /// %windir%" becomes "C:\x C:\Windows".
    /// </summary>
    internal static string ExpandTrustedVariables(string arguments)
    {
        var windowsDirectory = GetWindowsDirectory();
        return arguments
            .Replace("%SystemDrive%", GetSystemDrive(windowsDirectory), StringComparison.OrdinalIgnoreCase)
            .Replace("%SystemRoot%", windowsDirectory, StringComparison.OrdinalIgnoreCase)
            .Replace("%windir%", windowsDirectory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the child's complete environment from system folder lookups rather than from the
    /// current process environment. Set drops any null or whitespace value, so a folder that cannot
    /// be resolved leaves its variable out instead of setting it empty.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> BuildTrustedEnvironment(bool elevated)
    {
        var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var windowsDirectory = GetWindowsDirectory();
        var systemDirectory = Environment.SystemDirectory;
        var powerShellDirectory = Path.Combine(systemDirectory, @"WindowsPowerShell\v1.0");
        var programFiles = Folder(Environment.SpecialFolder.ProgramFiles);
        var commonApplicationData = Folder(Environment.SpecialFolder.CommonApplicationData);
        var userProfile = Folder(Environment.SpecialFolder.UserProfile);

        Set("SystemRoot", windowsDirectory);
        Set("windir", windowsDirectory);
        Set("SystemDrive", GetSystemDrive(windowsDirectory));
        Set("ComSpec", Path.Combine(systemDirectory, "cmd.exe"));
        // PATH lists only the System, Windows, Wbem and PowerShell folders, in that order.
        Set("PATH", string.Join(';', systemDirectory, windowsDirectory, Path.Combine(systemDirectory, "Wbem"), powerShellDirectory));
        Set("PATHEXT", ".COM;.EXE;.BAT;.CMD");

        var powerShellModules = Path.Combine(powerShellDirectory, "Modules");
        Set(
            "PSModulePath",
            string.Join(
                ';',
                powerShellModules,
                Path.Combine(programFiles, @"WindowsPowerShell\Modules"),
                Path.Combine(systemDirectory, @"WindowsPowerShell\v1.0\Modules")));
        Set("ProgramFiles", programFiles);
        Set("ProgramW6432", programFiles);
        Set("ProgramFiles(x86)", Folder(Environment.SpecialFolder.ProgramFilesX86));
        Set("CommonProgramFiles", Folder(Environment.SpecialFolder.CommonProgramFiles));
        Set("CommonProgramW6432", Folder(Environment.SpecialFolder.CommonProgramFiles));
        Set("CommonProgramFiles(x86)", Folder(Environment.SpecialFolder.CommonProgramFilesX86));
        Set("ProgramData", commonApplicationData);
        Set("ALLUSERSPROFILE", commonApplicationData);
        Set("DriverData", Path.Combine(systemDirectory, @"Drivers\DriverData"));
        Set("PUBLIC", Path.GetDirectoryName(Folder(Environment.SpecialFolder.CommonDocuments)));
        Set("USERPROFILE", userProfile);
        Set("APPDATA", Folder(Environment.SpecialFolder.ApplicationData));
        Set("LOCALAPPDATA", Folder(Environment.SpecialFolder.LocalApplicationData));
        // Split only for drive-letter profiles: "C:\Users\a" gives HOMEDRIVE "C:" and HOMEPATH
        // "\Users\a". A UNC path or one of two characters or fewer sets neither.
        if (userProfile.Length > 2 && userProfile[1] == ':')
        {
            Set("HOMEDRIVE", userProfile[..2]);
            Set("HOMEPATH", userProfile[2..]);
        }

        Set("USERNAME", Environment.UserName);
        Set("USERDOMAIN", Environment.UserDomainName);
        Set("COMPUTERNAME", Environment.MachineName);
        Set("OS", "Windows_NT");
        Set("NUMBER_OF_PROCESSORS", Environment.ProcessorCount.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        Set(
            "PROCESSOR_ARCHITECTURE",
            RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "ARM64" : "AMD64");
        // An elevated child uses the Windows Temp folder. Otherwise the current user's temp path
        // is used, without its trailing separator.
        var temporaryDirectory = elevated
            ? Path.Combine(windowsDirectory, "Temp")
            : Path.TrimEndingDirectorySeparator(Path.GetTempPath());
        Set("TEMP", temporaryDirectory);
        Set("TMP", temporaryDirectory);
        return environment;

        string Folder(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);
        void Set(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) environment[name] = value;
        }
    }

    /// <summary>
    /// The elevated flag only chooses the TEMP folder in the rebuilt environment. Both streams are
    /// redirected with the same encoding, and the working directory is the Windows directory.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(string trustedPath, string arguments, bool elevated)
    {
        var encoding = GetOutputEncoding(trustedPath);
        var startInfo = new ProcessStartInfo
        {
            FileName = trustedPath,
            Arguments = BuildArguments(trustedPath, arguments),
            WorkingDirectory = GetWindowsDirectory(),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            CreateNoWindow = true,
            StandardOutputEncoding = encoding,
            StandardErrorEncoding = encoding,
        };

        // Never inherit PATH or tenant-controlled PowerShell, PATHEXT, or module settings.
        startInfo.Environment.Clear();
        foreach (var (name, value) in BuildTrustedEnvironment(elevated))
        {
            startInfo.Environment[name] = value;
        }

        return startInfo;
    }

    /// <summary>
    /// Derived as the parent of the System directory, so C:\Windows\System32 gives C:\Windows.
    /// Throws if there is no parent.
    /// </summary>
    private static string GetWindowsDirectory()
    {
        var windowsDirectory = Path.GetDirectoryName(Environment.SystemDirectory);
        if (string.IsNullOrWhiteSpace(windowsDirectory))
            throw new InvalidOperationException("Windows directory could not be resolved.");
        return windowsDirectory;
    }

    /// <summary>
    /// Drive root without its backslash, so C:\Windows gives "C:".
    /// </summary>
    private static string GetSystemDrive(string windowsDirectory)
        => Path.GetPathRoot(windowsDirectory)!.TrimEnd('\\');

    /// <summary>
    /// Lines from stdout and stderr are interleaved in arrival order and passed to onLine one at a
    /// time. Throws before starting if the name is not in the allowlist. If onLine throws, the
    /// process tree is killed, pumping stops, and the exception propagates after waiting at most
    /// OutputDrainLimit for the monitor. On timeout or cancellation a final status line goes to
    /// onLine, and ExitCode is -1 when it cannot be read.
    /// </summary>
    public static async Task<ProcessRunResult> RunToCallbackAsync(
        Action<string> onLine,
        string fileName,
        string arguments,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(onLine);
        var trustedPath = ResolveTrustedExecutable(fileName);
        var startInfo = CreateStartInfo(trustedPath, arguments, Environment.IsPrivilegedProcess);
        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var stopwatch = Stopwatch.StartNew();
        if (!process.Start()) throw new InvalidOperationException($"Could not start trusted command '{fileName}'.");

        // Bounded at 512 lines with Wait: when onLine falls behind, the pumps stop reading until
        // space frees, so output is not buffered without limit. The monitor, not the pumps,
        // completes the writer, so the read loop below ends only after MonitorProcessAsync
        // finishes.
        var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(512)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
        });
        // Cancelled when the callback fails or when output does not drain in time; either ends
        // both pumps.
        using var pumpCts = new CancellationTokenSource();

        // Reads one stream to its end. Cancellation, a channel already completed by the monitor,
        // and read errors all just end the pump; only read errors are logged.
        async Task PumpStreamAsync(StreamReader reader)
        {
            try
            {
                for (string? line; (line = await reader.ReadLineAsync(pumpCts.Token).ConfigureAwait(false)) is not null;)
                {
                    await channel.Writer.WriteAsync(NormalizeConsoleLine(line), pumpCts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (ChannelClosedException) { }
            catch (Exception ex) { DiagnosticsLog.Warning($"Failed reading output for {fileName}: {ex.Message}"); }
        }

        var stdoutTask = PumpStreamAsync(process.StandardOutput);
        var stderrTask = PumpStreamAsync(process.StandardError);
        // Started before the read loop, so timeout and cancellation are enforced even while onLine
        // holds up the loop.
        var completion = MonitorProcessAsync(process, fileName, timeout, cancellationToken, stdoutTask, stderrTask, channel, pumpCts);
        try
        {
            await foreach (var item in channel.Reader.ReadAllAsync())
            {
                onLine(item);
            }
        }
        catch
        {
            // Order matters. Killing first stops new output. Cancelling the pumps and completing
            // the channel release any pump blocked on a full channel. The bounded wait keeps a
            // stuck monitor from hiding the original exception.
            KillIfRunning(process, fileName);
            pumpCts.Cancel();
            channel.Writer.TryComplete();
            try { await completion.WaitAsync(OutputDrainLimit).ConfigureAwait(false); }
            catch (TimeoutException) { DiagnosticsLog.Warning($"{fileName} was still running after its output handler failed."); }
            throw;
        }
        var (timedOut, cancelled) = await completion.ConfigureAwait(true);

        stopwatch.Stop();
        int exitCode = -1;
        try { exitCode = process.ExitCode; }
        catch (Exception ex) { DiagnosticsLog.Warning($"Exit code for {fileName} could not be read: {ex.Message}"); }
        // timeout is non-null here, because a timeout result can only come from a positive limit.
        if (timedOut) onLine($"ERROR: Command exceeded its {timeout!.Value.TotalSeconds:0}-second safety limit and was stopped.");
        else if (cancelled) onLine("CANCELLED: Command was stopped by the user.");
        return new ProcessRunResult(exitCode, timedOut, cancelled, stopwatch.Elapsed);
    }

    /// <summary>
    /// Races process exit against the timeout delay and the caller's token. If exit does not win,
    /// the whole process tree is killed and the flags record which of the other two won. It then
    /// waits for exit and gives the pumps up to OutputDrainLimit to finish, cancelling them if a
    /// process that inherited the output handles keeps them open. The finally block cancels the
    /// helper delays and completes the channel, which ends the caller's read loop.
    /// </summary>
    static async Task<(bool, bool)> MonitorProcessAsync(
        Process process,
        string fileName,
        TimeSpan? timeout,
        CancellationToken cancellationToken,
        Task stdout,
        Task stderr,
        Channel<string> channel,
        CancellationTokenSource pumpCts)
    {
        var cancelSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var monitorCts = new CancellationTokenSource();
        try
        {
        using var registration = cancellationToken.Register(() => cancelSignal.TrySetResult());
        var exited = process.WaitForExitAsync(default);
        // A missing, zero or negative timeout means an infinite delay, so only exit or
        // cancellation can end the wait.
        var timeoutTask = timeout is { } limit && limit > TimeSpan.Zero
            ? Task.Delay(limit, monitorCts.Token)
            : Task.Delay(Timeout.InfiniteTimeSpan, monitorCts.Token);
        var winner = await Task.WhenAny(exited, timeoutTask, cancelSignal.Task).ConfigureAwait(false);
        var timedOut = false;
        var cancelled = false;
        if (winner != exited)
        {
            timedOut = ReferenceEquals(winner, timeoutTask);
            // Anything other than exit or the timer is the cancellation signal.
            cancelled = !timedOut;
            try { process.Kill(entireProcessTree: true); }
            catch (Exception ex) { DiagnosticsLog.Warning($"Could not stop {fileName}: {ex.Message}"); }
        }
        try { await exited.ConfigureAwait(false); }
        catch (Exception ex) { DiagnosticsLog.Warning($"Waiting for {fileName} to exit failed: {ex.Message}"); }
        var drain = Task.WhenAll(stdout, stderr);
        var drainWait = Task.WhenAny(drain, Task.Delay(OutputDrainLimit, monitorCts.Token)).ConfigureAwait(false);
        var drainResult = await drainWait;
        if (drainResult != drain)
        {
            DiagnosticsLog.Warning($"{fileName} exited, but another process still holds its output; the remaining output is dropped.");
            pumpCts.Cancel();
        }
        return (timedOut, cancelled);
        }
        finally
        {
            monitorCts.Cancel();
            channel.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Used when onLine fails. Errors from HasExited or Kill are logged rather than thrown, so the
    /// original exception keeps propagating.
    /// </summary>
    private static void KillIfRunning(Process process, string fileName)
    {
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) { DiagnosticsLog.Warning($"Could not stop {fileName}: {ex.Message}"); }
    }

    /// <summary>
    /// Uses a 60-second timeout when none is given. Lines are joined with newlines and the whole
    /// text is trimmed, so a timeout or cancellation status line also appears in Output.
    /// </summary>
    public static async Task<ProcessCaptureResult> RunCaptureAsync(
        string fileName,
        string arguments,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        var output = new StringBuilder();
        var result = await RunToCallbackAsync(line => { output.AppendLine(line); }, fileName, arguments, timeout ?? TimeSpan.FromSeconds(60), cancellationToken).ConfigureAwait(false);
        return new ProcessCaptureResult(
            result.ExitCode,
            output.ToString().Trim(),
            result.TimedOut,
            result.Cancelled);
    }

    /// <summary>
    /// Registering the code-pages provider makes legacy OEM code pages available to
    /// Encoding.GetEncoding. The code page comes from the current culture.
    /// </summary>
    static Encoding ResolveOemConsoleEncoding()
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var codePage = global::System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
            return Encoding.GetEncoding(codePage);
        }
        catch
        {
            // Code page 850 is the historical console code page used by Windows
            // in Western Europe and preserves box-drawing characters.
            try { return Encoding.GetEncoding(850); }
            catch { return Encoding.UTF8; }
        }
    }

    /// <summary>
    /// Chooses by the lowercased file name without extension, so only sfc gets UTF-16LE.
    /// </summary>
    private static Encoding GetOutputEncoding(string fileName)
    {
        var commandName = Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant();
        // Microsoft SFC.exe writes consecutive UTF-16LE NUL bytes while
        // reporting remediation progress and subsequent status lines.
        return commandName == "sfc" ? Encoding.Unicode : OemConsoleEncoding;
    }

    /// <summary>
    /// Null or empty lines become empty strings.
    /// </summary>
    private static string NormalizeConsoleLine(string? line)
    {
        if (string.IsNullOrEmpty(line)) return string.Empty;

        // PowerShell can still emit isolated NUL UTF-16LE units on some paths.
        return line.Replace("\0", string.Empty);
    }

    /// <summary>
    /// Caps both the wait for output after exit and the wait for the monitor after a callback
    /// failure.
    /// </summary>
    internal static readonly TimeSpan OutputDrainLimit = TimeSpan.FromSeconds(5);
}
