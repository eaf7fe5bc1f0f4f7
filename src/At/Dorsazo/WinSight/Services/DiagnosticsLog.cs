using System.IO;
using System.Text;

namespace At.Dorsazo.WinSight.Services;

/// <summary>
/// Appends to one file per local day under local app data. Every failure is swallowed.
/// </summary>
public static class DiagnosticsLog
{
    private const int RetentionDays = 30;
    private static readonly object Sync = new();
    /// <summary>
    /// Holds the UTC day of the last cleanup. It starts at MinValue, so the first write of each
    /// process runs a cleanup.
    /// </summary>
    private static DateTime _lastRetentionDate = DateTime.MinValue;

    public static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WinSight", "logs");

    /// <summary>
    /// Older location. It is only cleaned, never written.
    /// </summary>
    private static string LegacyLogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WinSight", "logs");

    /// <summary>
    /// The name carries the local date, so a new file starts at local midnight.
    /// </summary>
    public static string CurrentLogPath =>
        Path.Combine(LogDirectory, $"winsight-{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warning(string message) => Write("WARN", message);

    public static void Error(string message, Exception? exception = null)
    {
        var detail = exception is null ? message
            : $"{message}{Environment.NewLine}{exception}";
        Write("ERROR", detail);
    }

    public static void Write(string level, string message)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            lock (Sync)
            {
                EnsureRetention();
                File.AppendAllText(CurrentLogPath, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Diagnostics logging must never disrupt the host operation.
        }
    }

    /// <summary>
    /// Removes daily log files older than the retention window. Runs at most
    /// once per calendar day so the enumeration cost stays off the hot path.
    /// Must be called while holding <see cref="Sync"/>.
    /// </summary>
    private static void EnsureRetention()
    {
        var today = DateTime.UtcNow.Date;
        if (_lastRetentionDate == today)
            return;
        _lastRetentionDate = today;

        // Age is judged by last-write time, not by the date in the name, so a file appended within
        // 30 days is kept.
        var cutoffUtc = DateTime.UtcNow.AddDays(-RetentionDays);
        DeleteExpiredLogs(LogDirectory, cutoffUtc);
        DeleteExpiredLogs(LegacyLogDirectory, cutoffUtc);
    }

    internal static void DeleteExpiredLogs(string directory, DateTime cutoffUtc)
    {
        try
        {
            if (!Directory.Exists(directory))
                return;
            // The pattern limits deletion to this tool's daily log files.
            foreach (var path in Directory.EnumerateFiles(directory, "winsight-*.log"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(path) < cutoffUtc)
                        File.Delete(path);
                }
                catch
                {
                    // A locked or protected file is simply retried on a later day.
                }
            }
        }
        catch
        {
            // Retention cleanup must never disrupt the host operation.
        }
    }
}
