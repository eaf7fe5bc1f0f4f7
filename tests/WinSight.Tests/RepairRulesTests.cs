using At.Dorsazo.WinSight.Repair;
using At.Dorsazo.WinSight.Services;

namespace WinSight.Tests;

// Repair start rules, the catalog's links to the runner and the health page, the
// SMART panel's parsing, the console buffer and the runner's error paths.
public class RepairRulesTests
{
    /// <summary>
    /// Dry run wins even when admin rights are needed and missing. Elevation is asked for only when
    /// it is needed and the user is not already admin.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, RepairStartDecision.DryRun)]
    [InlineData(false, true, false, RepairStartDecision.NeedsElevation)]
    [InlineData(false, true, true, RepairStartDecision.Start)]
    [InlineData(false, false, false, RepairStartDecision.Start)]
    public void Repair_start_decision_puts_dry_run_before_elevation(bool dryRun, bool needsAdmin, bool isAdmin, RepairStartDecision expected) =>
        Assert.Equal(expected, RepairRules.Decide(dryRun, needsAdmin, isAdmin));

    [Fact]
    public void Catalog_commands_are_allowlisted_and_health_links_reach_basic_mode_actions()
    {
        var basic = RepairActionCatalog.GetCategories(advancedMode: false);
        var advanced = RepairActionCatalog.GetCategories(advancedMode: true);
        Assert.Equal(new[] { RepairCategoryId.Diagnostics, RepairCategoryId.Repairs }, basic.Select(category => category.Id));
        Assert.Equal(RepairCategoryId.Advanced, advanced[^1].Id);

        // Every command resolves through the runner's allowlist (the file itself exists only on Windows).
        foreach (var action in advanced.SelectMany(category => category.Actions).Append(RepairActionCatalog.SmartDiskLifeRefresh))
        {
            // The allowlisted file may be absent on a non-Windows host, so FileNotFoundException
            // passes. Any other exception means the command failed the allowlist.
            var error = Record.Exception(() => ProcessRunner.ResolveTrustedExecutable(action.Command));
            Assert.True(error is null or FileNotFoundException, $"{action.Id}: {error?.Message}");
        }
        foreach (var untrusted in new[] { "sfc.bat", "notepad.exe", ".exe" })
            Assert.Throws<InvalidOperationException>(() => ProcessRunner.ResolveTrustedExecutable(untrusted));

        // "Open details" on a health check focuses a tile that Basic mode shows.
        var basicTitles = basic.SelectMany(category => category.Actions).Select(action => action.Title).ToList();
        foreach (var check in Enum.GetValues<HealthCheckId>())
        {
            // A check with no focus title returns null and is skipped.
            if (RepairRules.HealthFocusTitle(check) is { } title)
                Assert.Contains(title, basicTitles);
        }

        // The SMART panel parses the primary script's output, so it must run exactly that script.
        Assert.Equal(DiskLife.ToArguments(DiskLife.PrimaryScript), RepairActionCatalog.SmartDiskLifeRefresh.Arguments);
    }

    [Fact]
    public async Task Repair_run_that_cannot_start_reports_exit_minus_one_in_the_console()
    {
        var lines = new List<string>();
        // "notepad" is off the allowlist, so the run fails before any process starts.
        var action = new RepairAction("Untrusted", "Untrusted", "notepad", "/x", TimeoutSeconds: 5);

        var result = await RepairActionRunner.RunAsync(action, lines.Add);

        Assert.Equal(new ProcessRunResult(-1, false, false, TimeSpan.Zero), result);
        Assert.False(result.Succeeded);
        // The console shows the echoed command, then the error, then a blank line that closes the
        // block.
        Assert.Equal("> notepad /x", lines[0]);
        Assert.StartsWith("ERROR: ", lines[1]);
        Assert.Equal(string.Empty, lines[^1]);
    }

    [Fact]
    public async Task Stopping_a_shell_launched_command_reports_whether_the_exit_was_confirmed()
    {
        var limit = TimeSpan.FromMilliseconds(50);

        // Returns true only when the kill call returns and the wait ends within the limit. A
        // throwing kill or a wait that outlasts the limit gives false.
        Assert.True(await RepairActionRunner.TryStopAsync(() => { }, _ => Task.CompletedTask, limit, "wsreset"));
        Assert.False(await RepairActionRunner.TryStopAsync(() => throw new InvalidOperationException("access denied"), _ => Task.CompletedTask, limit, "wsreset"));
        Assert.False(await RepairActionRunner.TryStopAsync(() => { }, token => Task.Delay(Timeout.Infinite, token), limit, "wsreset"));
    }

    /// <summary>
    /// Noise lines before the JSON are skipped, and a lone object counts as a one-item list. Life
    /// is 100 minus wear, e.g. wear 12.5 gives 87.5%. An HDD, or wear outside 0–100, shows N/A. A
    /// null name becomes "Disk", and a non-object item is dropped.
    /// </summary>
    [Theory]
    [InlineData(false, "WARNING: noise\r\n[{\"FriendlyName\":\"Samsung SSD\",\"MediaType\":\"SSD\",\"HealthStatus\":\"Healthy\",\"Wear\":12.5}]\r\n", "Samsung SSD|12.5%|87.5% (Healthy)")]
    [InlineData(false, "{\"FriendlyName\":\"NVMe\",\"MediaType\":\"SSD\",\"HealthStatus\":\"\",\"Wear\":7}", "NVMe|7%|93%")]
    [InlineData(false, "[{\"FriendlyName\":\"WD Blue\",\"MediaType\":\"HDD\",\"HealthStatus\":\"Healthy\",\"Wear\":3},{\"FriendlyName\":null,\"MediaType\":\"SSD\",\"HealthStatus\":null,\"Wear\":150}, 5]",
        "WD Blue|N/A|Healthy;Disk|N/A|N/A")]
    [InlineData(false, "[{\"FriendlyName\": }]", "")]
    [InlineData(false, "Get-PhysicalDisk : access denied", "")]
    [InlineData(true, "[{\"Model\":\"ST1000\",\"Status\":\"OK\"},{\"Model\":\"\",\"Status\":\" \"},{\"Model\":\"Old\",\"Status\":\"Pred Fail\"}]",
        "ST1000|N/A|OK (fallback);Disk|N/A|N/A;Old|N/A|Pred Fail")]
    public void Disk_life_rows_from_powershell_output(bool fallback, string output, string expectedRows)
    {
        var rows = fallback ? DiskLife.ParseFallback(output) : DiskLife.ParsePrimary(output);

        Assert.Equal(expectedRows, string.Join(";", rows.Select(row => $"{row.Disk}|{row.Used}|{row.Life}")));
    }

    [Fact]
    public void Console_buffer_hands_out_deltas_and_the_whole_log_after_a_trim()
    {
        // Each line costs its text plus CRLF, e.g. "aaaa" is 6 characters. Three such lines make
        // 18, over the 16 limit, so the oldest whole line goes.
        var buffer = new ConsoleLogBuffer(maxChars: 16);

        // Returns true only when nothing was pending before this line, so a run of lines signals
        // once per take.
        Assert.True(buffer.AppendLine("aaaa"));
        Assert.False(buffer.AppendLine("bbbb"));
        Assert.Equal((false, "aaaa\r\nbbbb\r\n"), buffer.TakePending());
        Assert.Equal((false, ""), buffer.TakePending());

        // The third line passes the limit: the log keeps its last whole lines and the next take
        // replaces the display.
        Assert.True(buffer.AppendLine("cccc"));
        // The true flag means the text is the whole trimmed log and replaces the display instead
        // of being appended.
        Assert.Equal((true, "bbbb\r\ncccc\r\n"), buffer.TakePending());
        Assert.True(buffer.AppendLine("dd"));
        Assert.Equal((false, "dd\r\n"), buffer.TakePending());
        Assert.Equal("bbbb\r\ncccc\r\ndd\r\n", buffer.ToString());
    }
}
