/*
 * Reads and writes the UI preferences as a JSON file, by default under the roaming application
 * data folder. Every property is nullable, so keys absent from the file come back as null rather
 * than as false or an empty value. Both methods catch every exception from reading, parsing or
 * writing and log it, and Load then returns an empty preferences record.
 */
using System.Text.Json;
using System.IO;
using System.Text;
using At.Dorsazo.WinSight.Export;

namespace At.Dorsazo.WinSight.Services
{
    public sealed record UiPreferences
    {
        public bool? DryRunMode { get; init; }
        public bool? ConfirmRiskyActions { get; init; }
        public bool? ShowAdminChecks { get; init; }
        public bool? ShowRiskyActions { get; init; }
        public bool? IsProMode { get; init; }
        public bool? IsDarkMode { get; init; }
        public string? Language { get; init; }
        public string? LastExportDirectory { get; init; }
    }

    public static class UiPreferencesStore
    {
        /// <summary>
        /// Lenient parsing accepts any property name casing, comments and trailing commas, as found
        /// in a hand-edited file.
        /// </summary>
        private static readonly JsonSerializerOptions ReadOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

        public static string DefaultPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinSight", "ui-preferences.json");

        public static UiPreferences Load(string path)
        {
            try
            {
                // A missing file and a file holding the JSON literal null both yield a record with
                // every property null.
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<UiPreferences>(File.ReadAllText(path), ReadOptions) ?? new UiPreferences()
                    : new UiPreferences();
            }
            catch (Exception ex)
            {
                // Corrupt preferences fall back to defaults rather than blocking startup.
                DiagnosticsLog.Warning("UI preferences could not be read; defaults will be used: " + ex.Message);
                return new UiPreferences();
            }
        }

        public static void Save(string path, UiPreferences preferences)
        {
            try
            {
                // Atomic so a crash mid-write can never leave a truncated preferences file.
                AtomicFile.WriteAllText(path, JsonSerializer.Serialize(preferences, WriteOptions), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // The caller is not told that saving failed; only the diagnostics log records it.
                DiagnosticsLog.Warning("UI preferences could not be saved: " + ex.Message);
            }
        }
    }
}
