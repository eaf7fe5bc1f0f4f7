/*
 * Checks the English and German string resources against each other and against the code. Read
 * loads one culture's resource set without fallback. KeysBuiltFromEnumsAndCatalog lists every key
 * the code composes from enum values or catalogue data, and a regex scan of the source tree finds
 * the keys written as literals. Together they require that every asked key exists, that no key
 * goes unasked, that both languages share keys and placeholders, and that every text formats. The
 * remaining tests switch Loc.Language and read texts through DisplayText, RepairTexts and the
 * report builder.
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using At.Dorsazo.WinSight.Export;
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Repair;
using At.Dorsazo.WinSight.Services;

namespace WinSight.Tests;

/// <summary>
/// Loc.Language is static, so tests that change it share one xUnit collection and never run in
/// parallel with each other. Each test restores the previous language in a finally block.
/// </summary>
[Collection("Loc")]
public class LocalizationTests
{
    /// <summary>
    /// Base name of the neutral resources in the application assembly. The invariant culture reads
    /// the English texts and de reads the German ones.
    /// </summary>
    private static readonly ResourceManager Strings =
        new("At.Dorsazo.WinSight.Localization.Strings", typeof(Loc).Assembly);

    // A quoted literal with one of the prefixes the code's literal keys use.
    private static readonly Regex LiteralKey = new(
        "\"((?:App|Column|Common|Console|DeviceError|Diag|Elevation|Field|HealthUi|Repair|RepairAction|Smart|Status|Summary|Value)_[A-Za-z0-9]+)\"");

    /// <summary>
    /// Matches a format item such as {0} or {1:N0}, with any alignment or format part, but not one
    /// whose opening brace is doubled.
    /// </summary>
    private static readonly Regex Placeholder = new(@"(?<!\{)\{\d+[^{}]*\}");

    // tryParents false: a key missing from "de" is not filled in from the neutral set.
    private static Dictionary<string, string> Read(CultureInfo culture)
    {
        // GetResourceSet returns null when the culture has no resources of its own, which the
        // assertion turns into a plain failure.
        var set = Strings.GetResourceSet(culture, createIfNotExists: true, tryParents: false);
        Assert.NotNull(set);
        return set.Cast<DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value!);
    }

    /// <summary>
    /// Distinct and Order compare the set of format items, so a translation may reorder or repeat
    /// them but not add, drop or change one.
    /// </summary>
    private static IEnumerable<string> Placeholders(string text) =>
        Placeholder.Matches(text).Select(match => match.Value).Distinct().Order();

    /// <summary>
    /// Every key here is composed at run time, so the literal scan cannot find it. Leaving a source
    /// out of this list would make its keys count as unasked.
    /// </summary>
    private static IEnumerable<string> KeysBuiltFromEnumsAndCatalog()
    {
        foreach (var id in Enum.GetValues<HealthCheckId>()) yield return DisplayText.HealthTitleKey(id);
        foreach (var severity in Enum.GetValues<HealthSeverity>())
        {
            yield return DisplayText.HealthLabelKey(severity);
            yield return DisplayText.HealthOverallKey(severity);
        }
        foreach (var code in Enum.GetValues<HealthTextCode>()) yield return DisplayText.HealthTextKey(code);
        foreach (var code in Enum.GetValues<DiagnosticSignalCode>()) yield return DisplayText.SignalKey(code);
        foreach (var level in Enum.GetValues<LoadLevel>()) yield return DisplayText.LoadKey(level);
        foreach (var stage in Enum.GetValues<DiagnosticStage>()) yield return DisplayText.StageKey(stage);
        foreach (var progress in Enum.GetValues<SystemInfoProgress>()) yield return DisplayText.SystemInfoKey(progress);
        // DiagnosticsView shows a probe notice only for a state other than Available.
        foreach (var subject in Enum.GetValues<ProbeSubject>())
            foreach (var state in Enum.GetValues<ProbeState>().Where(state => state != ProbeState.Available))
                yield return DisplayText.ProbeKey(subject, state);
        foreach (var error in Enum.GetValues<ReportLoadError>()) yield return DisplayText.ReportErrorKey(error);
        foreach (var code in AdvancedDiagnosticsService.KnownDeviceErrorCodes) yield return $"DeviceError_{code}";
        // Advanced mode lists the extra actions, and the disk-life refresh action is appended so
        // that its four texts are asked as well.
        var actions = RepairActionCatalog.GetCategories(advancedMode: true)
            .SelectMany(category => category.Actions)
            .Append(RepairActionCatalog.SmartDiskLifeRefresh);
        foreach (var action in actions)
        {
            yield return RepairTexts.TitleKey(action);
            yield return RepairTexts.TipKey(action);
            yield return RepairTexts.WhenToUseKey(action);
            yield return RepairTexts.HeadsUpKey(action);
        }
        foreach (var id in Enum.GetValues<RepairCategoryId>()) yield return RepairTexts.CategoryKey(id);
        foreach (var level in Enum.GetValues<RepairRiskLevel>()) yield return RepairTexts.RiskKey(level);
        foreach (var runtime in Enum.GetValues<RepairRuntime>()) yield return RepairTexts.RuntimeKey(runtime);
        // The display-value tables map raw collector texts to keys, and each of those keys is
        // asked.
        foreach (var key in DisplayValues.Domains.Values.SelectMany(table => table.Values)) yield return key;
    }

    [Fact]
    public void EveryBuiltKeyIsInBothLanguagesWithTheSamePlaceholders()
    {
        var english = Read(CultureInfo.InvariantCulture);
        var german = Read(CultureInfo.GetCultureInfo("de"));

        // Built keys must exist in English, and the two languages must hold exactly the same keys,
        // so a key added to only one language fails.
        var missing = KeysBuiltFromEnumsAndCatalog().Where(key => !english.ContainsKey(key)).ToList();
        var onlyEnglish = english.Keys.Except(german.Keys).ToList();
        var onlyGerman = german.Keys.Except(english.Keys).ToList();
        Assert.Empty(missing);
        Assert.Empty(onlyEnglish);
        Assert.Empty(onlyGerman);
        foreach (var (key, text) in english)
        {
            Assert.True(Placeholders(text).SequenceEqual(Placeholders(german[key])), key);
            // Loc.F always formats, so each text must be a well-formed format string.
            _ = string.Format(CultureInfo.InvariantCulture, text, new object?[4]);
            _ = string.Format(CultureInfo.InvariantCulture, german[key], new object?[4]);
        }
    }

    [Fact]
    public void CatalogueHoldsEveryLiteralKeyOfTheCodeAndNoOtherKey()
    {
        // The path starts from the test file's compile-time location, so the sources must sit at
        // this relative place beside the tests.
        var sources = Path.GetFullPath(Path.Combine(TestDirectory(), "../../src/At/Dorsazo/WinSight"));
        // Only keys with a prefix listed in LiteralKey are seen. A literal key with a new prefix
        // needs that prefix added there, or its catalogue entry counts as unasked.
        var literal = Directory.EnumerateFiles(sources, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => LiteralKey.Matches(File.ReadAllText(file)).Select(match => match.Groups[1].Value))
            .ToHashSet();
        var english = Read(CultureInfo.InvariantCulture);

        var asked = literal.Union(KeysBuiltFromEnumsAndCatalog()).ToHashSet();
        var missing = literal.Where(key => !english.ContainsKey(key)).ToList();
        // A catalogue key that is neither written in the code nor built from enums or the
        // catalogue fails here, which keeps unused texts out.
        var unasked = english.Keys.Where(key => !asked.Contains(key)).ToList();
        Assert.Empty(missing);
        Assert.Empty(unasked);
    }

    [Fact]
    public void HealthCheckTitleAndSummaryFollowTheLanguage()
    {
        // 100 GB free of 500 gives the 20% that both summaries show, and only the language changes
        // between the two halves.
        var info = new MachineInfo { Disks = [new DiskInfo { Id = "C:", TotalGB = 500, FreeGB = 100 }] };
        var storage = SystemHealthService.Evaluate(info, "C:").Single(check => check.Id == HealthCheckId.Storage);
        var language = Loc.Language;
        try
        {
            Loc.Language = UiLanguage.English;
            Assert.Equal("Storage", DisplayText.HealthTitle(storage.Id));
            Assert.Equal("100 GB free of 500 GB (20% free)", DisplayText.Health(storage.Summary));

            Loc.Language = UiLanguage.German;
            Assert.Equal("Speicher", DisplayText.HealthTitle(storage.Id));
            Assert.Equal("100 GB frei von 500 GB (20% frei)", DisplayText.Health(storage.Summary));
        }
        finally
        {
            Loc.Language = language;
        }
    }

    [Fact]
    public void RepairActionShowsItsOwnOrTheDefaultHeadsUp()
    {
        var actions = RepairActionCatalog.GetCategories(advancedMode: false).SelectMany(category => category.Actions).ToList();
        var sfc = actions.Single(action => action.Id == "SfcScan");
        // FlushDns has no heads-up of its own and gets the default text, while SfcScan shows its
        // own.
        var flushDns = actions.Single(action => action.Id == "FlushDns");
        var language = Loc.Language;
        try
        {
            Loc.Language = UiLanguage.English;
            Assert.Equal("SFC system-file repair", RepairTexts.Title(sfc));
            Assert.Equal("Scans and repairs protected Windows files.", RepairTexts.Tip(sfc));
            Assert.Equal("Do not power off the device while the scan is running.", RepairTexts.HeadsUp(sfc));
            Assert.Equal("Safe to run locally. Read the output in Console Log to decide next steps.", RepairTexts.HeadsUp(flushDns));

            Loc.Language = UiLanguage.German;
            Assert.Equal("SFC-Systemdateireparatur", RepairTexts.Title(sfc));
            Assert.Equal("Wenn geschützte Systemdateien beschädigt sein könnten.", RepairTexts.WhenToUse(sfc));
        }
        finally
        {
            Loc.Language = language;
        }
    }

    [Fact]
    public void DiagnosticReportCarriesTheEnglishSignalTextUnderAGermanUi()
    {
        // A disk in Warning health and a stopped core service give one issue each, and the report
        // must word them in English although the UI is German.
        var snapshot = new DiagnosticSnapshot
        {
            StorageHealth = [new StorageHealthItem("Disk 0", "SSD", "Warning", "OK", 512)],
            Services = [new ServiceHealthItem("RpcSs", "Remote Procedure Call (RPC)", "Stopped", "Auto", true)],
        };
        var language = Loc.Language;
        try
        {
            Loc.Language = UiLanguage.German;
            var report = DiagnosticReportBuilder.ToMarkdown(snapshot);
            Assert.Contains("| Storage health | 1 disk issue(s) |", report);
            Assert.Contains("| Core services | 1 core service issue(s) detected. |", report);
        }
        finally
        {
            Loc.Language = language;
        }
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so the directory is that of
    /// the test sources, not of the build output.
    /// </summary>
    private static string TestDirectory([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
}
