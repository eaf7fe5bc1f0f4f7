/*
 * Tests the diagnostics and repair view models and the saved-language start path, handing each
 * model its work as constructor delegates so that timing and prompts can be controlled. A
 * recording prompt double keeps every elevation, risk and cancel question in order, so a test can
 * assert exactly which prompts a run raised. The helpers build repair models from one fixed
 * options value, the real action runner and a PowerShell capture delegate. The "Loc" collection
 * keeps these tests from running in parallel with the other tests in that collection.
 */
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Repair;
using At.Dorsazo.WinSight.Services;
using At.Dorsazo.WinSight.ViewModels;

namespace WinSight.Tests;

[Collection("Loc")]
public class ViewModelTests
{
    /// <summary>
    /// Records each question as a string such as "risky FlushDns" and answers each confirmation
    /// with the value given at construction, which is true unless set otherwise.
    /// </summary>
    private sealed class Prompts(bool confirmRisky = true, bool confirmCancel = true) : IRepairInteraction
    {
        public List<string> Asked { get; } = [];

        public void RequestElevation(RepairAction action) => Asked.Add("elevate " + action.Id);

        public bool ConfirmRiskyAction(RepairAction action)
        {
            Asked.Add("risky " + action.Id);
            return confirmRisky;
        }

        public bool ConfirmCancel()
        {
            Asked.Add("cancel");
            return confirmCancel;
        }
    }

    /// <summary>
    /// Single throws when no action, or more than one, has the id, and that fails the test.
    /// </summary>
    private static RepairAction Action(string id) =>
        RepairActionCatalog.GetCategories(advancedMode: true).SelectMany(c => c.Actions).Single(a => a.Id == id);

    private static RepairViewModel Repair(RepairOptions options, IRepairInteraction prompts) =>
        new(() => options, prompts, RepairActionRunner.RunAsync,
            (arguments, timeout, token) => ProcessRunner.RunCaptureAsync("powershell", arguments, timeout, token));

    /// <summary>
    /// The defaults describe a non-admin live run that asks before risky actions, with advanced
    /// mode and both action filters switched on.
    /// </summary>
    private static RepairOptions Options(bool isAdmin = false, bool dryRun = false, bool confirmRisky = true) =>
        new(isAdmin, AdvancedMode: true, dryRun, confirmRisky, ShowAdminActions: true, ShowRiskyActions: true);

    [Fact]
    public async Task DiagnosticsScan_OnAMachineWithoutWindows_EndsWithUnavailableProbes()
    {
        // Uses the real service, so on a host without Windows the scan must still end without
        // failing and report the drivers probe as unavailable.
        var model = new DiagnosticsViewModel(new AdvancedDiagnosticsService().CaptureAsync);

        await model.RefreshAsync(force: true);

        Assert.False(model.IsLoading);
        Assert.False(model.HasFailed);
        Assert.NotNull(model.Snapshot);
        Assert.Equal(ProbeState.Unavailable, model.Snapshot!.Probes.Drivers);
    }

    [Fact]
    public async Task DiagnosticsScan_ShowsProgress_AndCancelledKeepsNoSnapshot()
    {
        var model = new DiagnosticsViewModel(async (progress, token) =>
        {
            progress.Report(new DiagnosticProgress(48, DiagnosticStage.Drivers));
            // Blocks until the token is cancelled, so the scan can only end through Cancel.
            await Task.Delay(Timeout.Infinite, token);
            return new DiagnosticSnapshot();
        });
        var reported = new TaskCompletionSource();
        // TrySetResult makes any further LoadingChanged events after the first 48 percent report
        // harmless.
        model.LoadingChanged += () => { if (model.ProgressPercent == 48) reported.TrySetResult(); };

        var scan = model.RefreshAsync(force: true);
        // The timeout stops the test from hanging if the progress report never arrives.
        await reported.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(DiagnosticStage.Drivers, model.ProgressStage);
        model.Cancel();
        await scan;

        Assert.True(model.WasCancelled);
        Assert.Null(model.Snapshot);
        // The delegate never returns on its own, so this call finishing with still no snapshot
        // means no new scan completed.
        await model.RefreshIfNeverScannedAsync();
        Assert.Null(model.Snapshot);
    }

    [Fact]
    public async Task RepairRun_StartsTheRunnerAndReportsTheOutcome()
    {
        var prompts = new Prompts();
        var model = Repair(Options(), prompts);

        await model.RunAsync(Action("FlushDns"));

        // With the default options, FlushDns raises only the risk question and no elevation
        // request.
        Assert.Equal(["risky FlushDns"], prompts.Asked);
        Assert.Contains("> ipconfig /flushdns", model.Console.ToString());
        Assert.False(model.IsRunning);
        Assert.NotNull(model.Status);
    }

    [Fact]
    public async Task RepairRun_DeclinedRiskyActionIsNotStarted()
    {
        var model = Repair(Options(), new Prompts(confirmRisky: false));

        await model.RunAsync(Action("FlushDns"));

        Assert.DoesNotContain("> ipconfig", model.Console.ToString());
        Assert.Null(model.Status);
    }

    [Fact]
    public async Task RepairRun_AdminActionAsksForElevation_AndDryRunOnlyPrints()
    {
        var prompts = new Prompts();
        // A non-admin run of SfcScan asks only for elevation.
        await Repair(Options(), prompts).RunAsync(Action("SfcScan"));
        Assert.Equal(["elevate SfcScan"], prompts.Asked);

        // Reusing the same prompts object lets the list build up, so the unchanged list afterwards
        // shows that the dry run asked nothing.
        var dryRun = Repair(Options(dryRun: true), prompts);
        await dryRun.RunAsync(Action("SfcScan"));
        Assert.Equal(["elevate SfcScan"], prompts.Asked);
        Assert.Contains("sfc /scannow", dryRun.Console.ToString());
        // A dry run shows the command without the "> " prefix that marks a command that ran.
        Assert.DoesNotContain("> sfc", dryRun.Console.ToString());
    }

    [Fact]
    public async Task RepairCancel_AsksFirstAndStopsTheRunningAction()
    {
        var prompts = new Prompts();
        var started = new TaskCompletionSource();
        // The runner signals its start, swallows the cancellation and returns a result, and the
        // capture delegate throws so that any call to it would show up.
        var model = new RepairViewModel(() => Options(isAdmin: true, confirmRisky: false), prompts,
            async (_, _, _, token) =>
            {
                started.SetResult();
                try { await Task.Delay(Timeout.Infinite, token); }
                catch (OperationCanceledException) { }
                return new ProcessRunResult(-1, false, true, TimeSpan.Zero);
            },
            (_, _, _) => throw new InvalidOperationException());

        var run = model.RunAsync(Action("SfcScan"));
        await started.Task;
        Assert.True(model.IsRunning);
        // The Prompts double confirms the cancel question, so the running action is stopped.
        model.Cancel();
        await run;

        Assert.Equal(["cancel"], prompts.Asked);
        Assert.False(model.IsRunning);
    }

    [Fact]
    public void SavedLanguage_SelectsTheCatalogueAtStart()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("winsight-lang-").FullName, "ui-preferences.json");
        UiPreferencesStore.Save(path, new UiPreferences { Language = Loc.ToPreference(UiLanguage.German) });
        try
        {
            Loc.Language = Loc.FromPreference(UiPreferencesStore.Load(path).Language);

            Assert.Equal(UiLanguage.German, Loc.Language);
            Assert.Equal(Loc.Get("App_ErrorTitle", UiLanguage.German), Loc.T("App_ErrorTitle"));
            Assert.NotEqual(Loc.English("App_ErrorTitle"), Loc.T("App_ErrorTitle"));
        }
        finally
        {
            // Language is global state, so it is set back to English even when an assertion fails.
            Loc.Language = UiLanguage.English;
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }
}
