/*
 * Tests SystemHealthService.Evaluate, which turns a MachineInfo and a system drive id into six
 * checks in HealthCheckId order, each with a severity, summary code and target page. Worst folds
 * many severities into one. Healthy builds a MachineInfo on which every check is Good, and each
 * test changes one fact to move a single check across its bands. Unread data gets its own Unknown
 * severity and a refresh recommendation instead of counting as good.
 */
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Services;

namespace WinSight.Tests;

// The six health checks on the Home page and in the scan popup.
public class HealthRulesTests
{
    /// <summary>
    /// The update date is relative to today, so the check always sees an age of three days,
    /// whatever day the tests run.
    /// </summary>
    private static MachineInfo Healthy() => new()
    {
        Disks = { new DiskInfo { Id = "C:", TotalGB = 500, FreeGB = 200 } },
        LastWindowsUpdate = DateTime.Today.AddDays(-3),
        PendingReboot = false,
        Activation = "Activated",
        CriticalEventCount7Days = 0,
        FirewallEnabled = true,
    };

    [Fact]
    public void Health_scan_rates_the_six_checks_in_order()
    {
        var checks = SystemHealthService.Evaluate(Healthy(), "C:");

        // Checks come back in enum order, which the later tests rely on when they index storage as
        // 0 and updates as 1.
        Assert.Equal(Enum.GetValues<HealthCheckId>(), checks.Select(check => check.Id));
        Assert.All(checks, check => Assert.Equal(HealthSeverity.Good, check.Severity));
        Assert.Equal(HealthSeverity.Good, SystemHealthService.OverallSeverity(checks));
        Assert.Equal(
            new[] { AppPage.System, AppPage.Repair, AppPage.Home, AppPage.Windows, AppPage.Repair, AppPage.Home },
            checks.Select(check => check.TargetPage));

        // A null MachineInfo stands for data still loading: every check is Unknown and storage
        // says it is loading.
        var loading = SystemHealthService.Evaluate(null, "C:");
        Assert.Equal(Enum.GetValues<HealthCheckId>(), loading.Select(check => check.Id));
        Assert.All(loading, check => Assert.Equal(HealthSeverity.Unknown, check.Severity));
        Assert.Equal(HealthTextCode.StorageLoading, loading[0].Summary.Code);

        // A system drive missing from the disk list is unknown, not good.
        Assert.Equal(HealthTextCode.SystemDriveUnavailable, SystemHealthService.Evaluate(Healthy(), "E:")[0].Summary.Code);
    }

    /// <summary>
    /// Traced: 9.9 of 1000 GB is under 1% and under 10 GB, so ActionNeeded. 24.9 of 100 GB needs
    /// attention while 25 of 100 is Good. A zero total leaves no share to compute and gives
    /// Unknown.
    /// </summary>
    [Theory]
    [InlineData(9.9, 1000, HealthSeverity.ActionNeeded)]
    [InlineData(19.9, 1000, HealthSeverity.ActionNeeded)]  // under 2% and under 20 GB
    [InlineData(20, 1100, HealthSeverity.Attention)]       // under 2% but 20 GB left
    [InlineData(24.9, 100, HealthSeverity.Attention)]
    [InlineData(99, 1000, HealthSeverity.Attention)]       // under 10% and under 100 GB
    [InlineData(100, 2000, HealthSeverity.Good)]           // 5% but 100 GB left
    [InlineData(25, 100, HealthSeverity.Good)]
    [InlineData(10, 0, HealthSeverity.Unknown)]
    public void Storage_bands_on_the_system_drive(double freeGB, double totalGB, HealthSeverity expected)
    {
        var info = Healthy();
        // The other drive, nearly full, would rate ActionNeeded if it were judged, so a pass shows
        // that only the system drive counts. The drive is found from a lower-case id and an
        // argument with spaces and a trailing backslash.
        info.Disks = [new DiskInfo { Id = "D:", TotalGB = 100, FreeGB = 1 }, new DiskInfo { Id = "c:", TotalGB = totalGB, FreeGB = freeGB }];

        var storage = SystemHealthService.Evaluate(info, @" c:\ ")[0];

        Assert.Equal(expected, storage.Severity);
    }

    [Theory]
    [InlineData(0, HealthSeverity.Good, HealthTextCode.UpdatedToday)]
    [InlineData(-5, HealthSeverity.Good, HealthTextCode.UpdatedToday)]
    [InlineData(1, HealthSeverity.Good, HealthTextCode.UpdatedYesterday)]
    [InlineData(45, HealthSeverity.Good, HealthTextCode.UpdatedDaysAgo)]
    [InlineData(46, HealthSeverity.Attention, HealthTextCode.UpdatedDaysAgo)]
    [InlineData(90, HealthSeverity.Attention, HealthTextCode.UpdatedDaysAgo)]
    [InlineData(91, HealthSeverity.ActionNeeded, HealthTextCode.UpdatedDaysAgo)]
    public void Update_age_in_calendar_days(int daysAgo, HealthSeverity expected, HealthTextCode expectedSummary)
    {
        // A negative day count means an update date in the future, which still reads as today.
        // Good lasts through 45 days and Attention through 90, and 91 days is ActionNeeded.
        var info = Healthy();
        // Late in the day, so only the date counts, not the hours.
        info.LastWindowsUpdate = DateTime.Today.AddDays(-daysAgo).AddHours(23);

        var updates = SystemHealthService.Evaluate(info, "C:")[1];

        Assert.Equal((expected, expectedSummary), (updates.Severity, updates.Summary.Code));
    }

    [Theory]
    [InlineData("events", null, HealthSeverity.Unknown, HealthTextCode.EventsUnavailable)]
    [InlineData("events", "1", HealthSeverity.Attention, HealthTextCode.CriticalEvent)]
    [InlineData("events", "2", HealthSeverity.Attention, HealthTextCode.CriticalEvents)]
    [InlineData("events", "3", HealthSeverity.ActionNeeded, HealthTextCode.CriticalEvents)]
    [InlineData("activation", "activated", HealthSeverity.Good, HealthTextCode.WindowsActivated)]
    [InlineData("activation", "UNKNOWN", HealthSeverity.Unknown, HealthTextCode.ActivationUnavailable)]
    [InlineData("activation", "Notification", HealthSeverity.ActionNeeded, HealthTextCode.ActivationState)]
    [InlineData("reboot", null, HealthSeverity.Unknown, HealthTextCode.RebootStatusUnavailable)]
    [InlineData("reboot", "true", HealthSeverity.Attention, HealthTextCode.RebootPending)]
    [InlineData("firewall", null, HealthSeverity.Unknown, HealthTextCode.FirewallUnavailable)]
    [InlineData("firewall", "false", HealthSeverity.Attention, HealthTextCode.FirewallDisabled)]
    public void Single_fact_checks(string fact, string? value, HealthSeverity expected, HealthTextCode expectedSummary)
    {
        var info = Healthy();
        HealthCheckId id;
        switch (fact)
        {
            // One critical event and two give Attention, with a singular and a plural text, and
            // three give ActionNeeded. Null means the count was not read.
            case "events": info.CriticalEventCount7Days = value is null ? null : int.Parse(value); id = HealthCheckId.Events; break;
            // Activation text matches in any case. An unrecognised state is ActionNeeded and
            // carries the raw text as an Activation-domain display value, so it can be translated.
            case "activation": info.Activation = value!; id = HealthCheckId.Activation; break;
            case "reboot": info.PendingReboot = value is null ? null : bool.Parse(value); id = HealthCheckId.Reboot; break;
            default: info.FirewallEnabled = value is null ? null : bool.Parse(value); id = HealthCheckId.Firewall; break;
        }

        var check = SystemHealthService.Evaluate(info, "C:").Single(result => result.Id == id);

        Assert.Equal((expected, expectedSummary), (check.Severity, check.Summary.Code));
        if (expectedSummary == HealthTextCode.ActivationState)
            Assert.Equal(new DisplayValue(ValueDomain.Activation, value!), Assert.Single(check.Summary.Args));
        // Every check that could not read its fact recommends a refresh.
        if (expected == HealthSeverity.Unknown)
            Assert.Equal(HealthTextCode.RefreshIfUnavailable, check.Recommendation.Code);
    }

    /// <summary>
    /// The first row passes no severities, so Good is the result for an empty input. Unknown
    /// outranks Good but loses to Attention and ActionNeeded.
    /// </summary>
    [Theory]
    [InlineData(HealthSeverity.Good)]
    [InlineData(HealthSeverity.Unknown, HealthSeverity.Good, HealthSeverity.Unknown)]
    [InlineData(HealthSeverity.Attention, HealthSeverity.Unknown, HealthSeverity.Attention, HealthSeverity.Good)]
    [InlineData(HealthSeverity.ActionNeeded, HealthSeverity.Unknown, HealthSeverity.ActionNeeded, HealthSeverity.Attention)]
    public void Worst_severity_ranks_unknown_between_good_and_attention(HealthSeverity expected, params HealthSeverity[] severities) =>
        Assert.Equal(expected, SystemHealthService.Worst(severities));
}
