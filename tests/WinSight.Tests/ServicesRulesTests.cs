using System.Numerics;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Repair;
using At.Dorsazo.WinSight.Services;

namespace WinSight.Tests;

// Update check, startup arguments, preferences, links, product key, and the
// smaller rules the collectors rest on.
public class ServicesRulesTests
{
    [Theory]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData(" v2.0 ", "1.9.9", true)]
    [InlineData("1.4", "1.4.0", false)]
    [InlineData("1.2.3.9", "1.2.3", false)]
    [InlineData("garbage", "1.0.0", false)]
    public void Update_check_reports_only_a_strictly_newer_version(string candidate, string current, bool expected)
    {
        Assert.Equal(expected, UpdateCheckService.IsNewerVersion(candidate, current));
        Assert.True(UpdateCheckService.TryParseVersion(AppVersion.Current, out _));
    }

    [Theory]
    [InlineData("https://winsight.vendor.example/releases/1.5.0", true)]
    [InlineData("https://vendor.example/download", true)]
    [InlineData("https://gitlab.com/Dorsazo/WinSight-NET/-/releases/v1.5.0", true)]
    [InlineData("http://winsight.vendor.example/", false)]
    [InlineData("https://xvendor.example/", false)]
    [InlineData("https://vendor.example.evil.test/", false)]
    [InlineData("https://user:secret@gitlab.com/", false)]
    [InlineData("https://gitlab.com:8443/", false)]
    [InlineData("releases/1.5.0", false)]
    [InlineData(null, false)]
    public void Update_release_page_must_be_a_trusted_https_address(string? releaseUrl, bool trusted)
    {
        var page = UpdateCheckService.ResolveReleasePage(releaseUrl);

        Assert.Equal(trusted ? new Uri(releaseUrl!) : new Uri("https://winsight.vendor.example/"), page);
    }

    [Fact]
    public void Elevated_relaunch_arguments_resume_every_repair_action()
    {
        foreach (var action in RepairActionCatalog.GetCategories(advancedMode: true).SelectMany(category => category.Actions))
            Assert.Equal(action.Title, StartupArguments.ParseRepairResume(StartupArguments.ForRepairResume(action.Title)));
    }

    [Fact]
    public void Settings_page_logo_is_among_the_program_wpf_resources()
    {
        using var stream = typeof(StartupArguments).Assembly.GetManifestResourceStream("WinSight.g.resources");
        using var reader = new System.Resources.ResourceReader(stream!);
        Assert.Contains("resources/appicon.ico", reader.Cast<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Key));
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("", "--resume-page|repair")]
    [InlineData(null, "--resume-page|home")]
    [InlineData(null, "--resume-action")]
    [InlineData("X", "--RESUME-ACTION|X")]
    [InlineData("B", "--resume-action|A|--resume-action|B")]
    [InlineData("A", "--resume-action|A|--resume-page|repair")]
    public void Startup_argument_parsing(string? expected, string arguments) =>
        Assert.Equal(expected, StartupArguments.ParseRepairResume(arguments.Split('|', StringSplitOptions.RemoveEmptyEntries)));

    [Fact]
    public void Ui_preferences_survive_a_save_and_load()
    {
        var directory = Directory.CreateTempSubdirectory("winsight-prefs-").FullName;
        try
        {
            var path = Path.Combine(directory, "WinSight", "ui-preferences.json");
            var preferences = new UiPreferences
            {
                DryRunMode = true,
                ConfirmRiskyActions = false,
                ShowAdminChecks = true,
                IsProMode = true,
                Language = "Deutsch",
                LastExportDirectory = directory,
            };

            UiPreferencesStore.Save(path, preferences);

            Assert.Equal(preferences, UiPreferencesStore.Load(path));
            Assert.Equal(new UiPreferences(), UiPreferencesStore.Load(Path.Combine(directory, "missing.json")));

            // A save that cannot write is logged, not thrown.
            var blocked = Path.Combine(path, "ui-preferences.json");
            UiPreferencesStore.Save(blocked, preferences);
            Assert.False(File.Exists(blocked));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Theory]
    [InlineData("// edited by hand\n{ \"dryrunmode\": true, \"LANGUAGE\": \"Deutsch\", }", true, "Deutsch")]
    [InlineData("{ \"DryRunMode\": tru", null, null)]
    [InlineData("null", null, null)]
    public void Ui_preferences_read_hand_edited_files_and_fall_back_on_corrupt_ones(string content, bool? dryRun, string? language)
    {
        var path = Path.Combine(Path.GetTempPath(), $"winsight-prefs-{Guid.NewGuid():N}.json");
        try
        {
            File.WriteAllText(path, content);

            Assert.Equal(new UiPreferences { DryRunMode = dryRun, Language = language }, UiPreferencesStore.Load(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData("example.com/support", "https://example.com/support", "https://example.com/support")]
    [InlineData(" HTTPS://Example.COM/Path ", "https://example.com/Path", "https://example.com/Path")]
    [InlineData("mailto:support@vendor.example", "mailto:support@vendor.example", "support@vendor.example")]
    [InlineData("http://example.com", "", null)]
    [InlineData("javascript:alert(1)", "", null)]
    [InlineData("   ", "", null)]
    public void Links_accept_only_https_and_mailto(string input, string expected, string? manualValue)
    {
        var normalized = LinkRules.Normalize(input);

        Assert.Equal(expected, normalized);
        Assert.Equal(manualValue is not null, LinkRules.TryParse(normalized, out var uri));
        if (manualValue is not null)
            Assert.Equal(manualValue, LinkRules.ManualValue(uri));
    }

    private const string KeyAlphabet = "BCDFGHJKMPQRTVWXY2346789";

    /// <summary>
    /// Encodes a key the way Windows stores it in DigitalProductId: 25 base-24 digits, most
    /// significant first, as a little-endian number in bytes 52–66. A Windows 8+ key drops its
    /// "N", puts the N's position in the first digit and sets bit 3 of byte 66.
    /// </summary>
    private static byte[] EncodeDigitalProductId(string key)
    {
        var characters = key.Replace("-", "");
        var nPosition = characters.IndexOf('N');
        var digits = nPosition < 0
            ? characters.Select(c => KeyAlphabet.IndexOf(c))
            : characters.Remove(nPosition, 1).Select(c => KeyAlphabet.IndexOf(c)).Prepend(nPosition);
        var value = digits.Aggregate(BigInteger.Zero, (total, digit) => total * 24 + digit);

        var digitalProductId = new byte[164];
        value.ToByteArray(isUnsigned: true).CopyTo(digitalProductId, 52);
        if (nPosition >= 0)
            digitalProductId[66] |= 0x08;
        return digitalProductId;
    }

    [Theory]
    [InlineData("W269N-WFGWX-YVC9B-4J6C9-T83GX")]
    [InlineData("NPPR9-FWDCX-D2C8J-H872K-2YT43")]
    [InlineData("FJ82H-XT6CR-J8D7P-XQJJ2-GPDD4")]
    public void Product_key_is_decoded_from_the_digital_product_id(string key) =>
        Assert.Equal(key, ProductKeyDecoder.Decode(EncodeDigitalProductId(key)));

    private sealed record Adapter(string Name, int? Index, bool HasGateway);

    [Theory]
    [InlineData("12:25,7:25,99:1", "wifi")]
    [InlineData("12:50,3:10", "vpn")]
    [InlineData("", "ethernet")]
    public void Network_adapter_with_the_best_default_route_is_chosen(string routes, string expected)
    {
        var adapters = new[]
        {
            new Adapter("ethernet", 12, true),
            new Adapter("wifi", 7, false),
            new Adapter("unindexed", null, true),
            new Adapter("vpn", 3, false),
        };
        var defaultRoutes = routes.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(route => route.Split(':'))
            .Select(parts => new DefaultRoute(int.Parse(parts[0]), int.Parse(parts[1])))
            .ToList();

        var chosen = NetworkAdapterSelector.Choose(adapters, adapter => adapter.Index, adapter => adapter.HasGateway, defaultRoutes);

        Assert.Equal(expected, chosen?.Name);
    }

    [Theory]
    [InlineData(false, "?,?,?", false)]
    [InlineData(true, "1,1,1", true)]
    [InlineData(true, "1,0,1", false)]
    [InlineData(true, "1,?,1", null)]
    [InlineData(null, "1,1,1", null)]
    [InlineData(true, "1,1", null)]
    public void Firewall_is_on_only_with_its_service_running_and_every_profile_enabled(bool? serviceRunning, string profiles, bool? expected)
    {
        var states = profiles.Split(',').Select(state => state switch { "1" => true, "0" => false, _ => (bool?)null }).ToList();

        Assert.Equal(expected, WindowsFirewallReader.Combine(serviceRunning, states));
    }

    [Fact]
    public void Program_folder_whose_permissions_cannot_be_read_is_unverified()
    {
        var missing = Path.Combine(Path.GetTempPath(), $"winsight-missing-{Guid.NewGuid():N}");

        Assert.Equal(FolderProtection.Unverified, InstallFolderTrust.Check(missing));
    }
}
