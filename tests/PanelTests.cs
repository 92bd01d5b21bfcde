/*
 * Runs one script as a panel whose units are spread over the two nests of a station, then checks
 * what lands in the test-run database, the statistics, the printer file and the signals sent back
 * to the state machine. Each test first calls Create, which resets the static Methods state,
 * writes the panel topology into settings, builds a Station with two test managers running
 * Methods, loads a fresh two-step script and wraps the station in a state machine whose device
 * records what it sends. Stored, Sent and Printed read results back, and Finished waits on
 * cumulative FINISHED signals. Dispose clears the settings that other test classes share.
 */
using IDEA.CommonModels;
using IDEA.CommonModels.StateMachine;
using IDEA.CommonModels.Statistics;
using IDEA.CommonModels.TestRuns.Panel;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using IDEA.Hardware.StateMachine;
using IDEA.Settings.Database;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.ScriptChanger;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.ViewModels;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Core.Services;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Services;
using IDEA.TestExecutive.Tests;
using IDEA.TestExecutive.Tests.Models;
using IDEA.TestRuns.DB;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Prism.Dialogs;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Navigation.Regions;
using Xunit;

namespace IDEA.TestExecutive.App.Tests;

public class PanelTests : IDisposable
{
    // Step "Hold" waits for Gate; "Measure" fails the virtual nest FailUnit.
    public class Methods : TestMethodsBase
    {
        /// <summary>
        /// Starts set, so Hold passes at once; tests Reset it to hold both nests inside the first
        /// step, then Set it to release them. Methods instances come from a factory inside the
        /// station, so tests reach them only through these static fields.
        /// </summary>
        public static readonly ManualResetEventSlim Gate = new(true);
        /// <summary>
        /// Entered counts Hold calls across all nests. FailUnit -1 matches no group key, so every
        /// unit passes unless a test picks one.
        /// </summary>
        public static int Entered, FailUnit = -1;

        public bool Hold()
        {
            // Both nests run Hold concurrently, hence Interlocked; tests wait for Entered == 2 to
            // know both nests are blocked at the gate.
            Interlocked.Increment(ref Entered);
            // Returns false after 10 s, so a gate left reset fails the step instead of hanging the
            // test.
            return Gate.Wait(10000);
        }

        /// <summary>
        /// Fails only the unit whose group key is "full/{FailUnit}"; with FailUnit 2 the unit keyed
        /// "full/2" fails and the other three pass. A null Panel gives a null key, which differs
        /// from the string, so the step passes.
        /// </summary>
        public bool Measure() => Manager!.Panel?.CurrentGroupKey != $"full/{FailUnit}";
    }

    // The service's own commit, failing once after the rows were stored when asked.
    private sealed class Station() : TestManagerService(new PrinterService(), new StatisticsService())
    {
        /// <summary>
        /// Commits still to fail; every commit decrements it.
        /// </summary>
        public int LostCommits;

        protected override async Task<PanelCommitResult> CommitPanelAsync(PanelUpload upload, CancellationToken token)
        {
            var result = await base.CommitPanelAsync(upload, token);
            // The base commit runs first, so the rows are already stored when the exception is
            // thrown. Post-decrement: with 1, the first call sees 1 > 0 and throws, leaving 0; the
            // next call returns the result, and later calls only push the value further below
            // zero.
            return LostCommits-- > 0 ? throw new TimeoutException("connection lost") : result;
        }

        /// <summary>
        /// Casts to the concrete StatisticsService to read its pass/fail counters.
        /// </summary>
        public PassFailStatistics Counts => ((StatisticsService)StatisticsService).PassFailStatistics;
    }

    private Station _station = null!;
    private StateMachineBase _stateMachine = null!;
    private StateMachineDevice _device = null!;

    /// <summary>
    /// With topology, units alternate nests by unit % 2: four units put 0 and 2 on nest 0 and 1 and
    /// 3 on nest 1. Without topology the section is cleared.
    /// </summary>
    private Station Create(int units, bool topology = true)
    {
        TestAppData.UseDatabases();
        DeviceServiceManager.Instance.Reload();
        // The statics outlive each test, so a previous test may have left the gate reset or a unit
        // failing.
        Methods.Gate.Set();
        Methods.Entered = 0;
        Methods.FailUnit = -1;
        SettingsManager.Instance.SetSection(PanelScanConfiguration.SectionKey, !topology ? null : new JObject
        {
            ["version"] = "1", ["unitCount"] = units, ["serialInterval"] = 1,
            ["assignments"] = new JArray(Enumerable.Range(0, units).Select(unit => new JObject { ["nest"] = unit % 2, ["unitIndex"] = unit }))
        });
        SettingsManager.Instance.TestRunPrintMode = TestRunPrintMode.Any;
        // Printed counts markers in this file, so prints from earlier tests must not remain.
        File.Delete(PrinterService.FilePath);
        _station = new Station();
        ((StatisticsService)_station.StatisticsService).ClearStatistics();
        _station.CreateExplicitTestManagers(2, _ => new Methods());
        // A random eight-character suffix gives each test its own script name; the steps run Hold
        // and then Measure.
        var script = TestAppData.AddScript("P" + Guid.NewGuid().ToString("N")[..8], ["Hold", "Measure"]);
        Assert.True(_station.LoadScript(script.Id));
        _station.ConfigurePanelExecution(manager => manager.CreateFullScriptPanelPlan(), PanelReportPolicy.PerUnit);
        _stateMachine = new StateMachineBase(_station);
        // Tests feed signals to this device and read the signals it was sent.
        _device = (StateMachineDevice)_stateMachine.Device!;
        return _station;
    }

    // Settings are shared with the other test classes.
    public void Dispose()
    {
        // Later test classes must not see the panel topology or the barcode parsers left by these
        // tests.
        SettingsManager.Instance.SetSection(PanelScanConfiguration.SectionKey, null);
        SettingsManager.Instance.BarcodeSettings.ParsersDic = new();
    }

    private TestManager Nest(int nest) => _station.TestManagers[nest];

    /// <summary>
    /// Opens its own MySQL context and returns the rows of one execution ordered by unit index. The
    /// projection runs in the query and the tuples are built in memory after AsEnumerable.
    /// </summary>
    private static List<(int Unit, string Serial)> Stored(Guid executionId)
    {
        using var context = new TestRunDbContext(new DbContextOptionsBuilder<TestRunDbContext>()
            .UseMySQL(DatabaseConnectionsManager.Instance.GetConnectionString(TestRunDbContext.ConnSettingNameStr)).Options);
        return context.TestRuns.Where(run => run.ExecutionId == executionId).OrderBy(run => run.UnitIndex)
            .Select(run => new { run.UnitIndex, run.Serial }).AsEnumerable().Select(run => (run.UnitIndex, run.Serial)).ToList();
    }

    private uint[] Sent() => _device.SentSignals.Select(signal => signal.Signal).ToArray();

    private void Start() => _device.FeedSignal((uint)SMBaseSignals.START);

    /// <summary>
    /// SentSignals is never cleared, so count is cumulative: the second run in a test waits with
    /// Finished(2).
    /// </summary>
    private Task Finished(int count = 1) =>
        TestAppData.WaitFor(() => Sent().Count(signal => signal == (uint)SMBaseSignals.FINISHED) >= count);

    /// <summary>
    /// Splitting on "Result:" gives n + 1 pieces for n results; a missing file counts as 0.
    /// </summary>
    private static int Printed() =>
        File.Exists(PrinterService.FilePath) ? File.ReadAllText(PrinterService.FilePath).Split("Result:").Length - 1 : 0;

    [Fact]
    public async Task Start_runs_one_panel_over_both_nests_stores_counts_and_prints_each_unit_once()
    {
        var station = Create(4);
        // Unit 2 fails, so three units pass and the panel as a whole fails.
        Methods.FailUnit = 2;
        Start();
        await Finished();
        // Commit and counting follow FINISHED, so the test waits until the panel is resolved and
        // all four units are counted.
        await TestAppData.WaitFor(() => !station.HasUnresolvedPanels && station.Counts.Total == 4);
        var execution = Nest(0).LastPanelResult!.ExecutionId;
        // Both nests report the same execution id, which shows that one panel covered them both.
        Assert.Equal(execution, Nest(1).LastPanelResult!.ExecutionId);
        Assert.Equal([0, 1, 2, 3], Stored(execution).Select(unit => unit.Unit));
        Assert.Equal((3, 1), (station.Counts.Passed, station.Counts.Failed));
        Assert.Equal(4, Printed());
        // A single failing unit turns the final signal into FAIL.
        Assert.Equal([(uint)SMBaseSignals.FINISHED, (uint)SMBaseSignals.FAIL], Sent());
    }

    [Fact]
    public async Task Pause_and_resume_reach_both_contributors_and_cancel_stops_both()
    {
        var station = Create(4);
        // Holds both nests inside Hold so the pause arrives while both are running.
        Methods.Gate.Reset();
        Start();
        await TestAppData.WaitFor(() => Methods.Entered == 2);
        station.PausePanel(0);
        Methods.Gate.Set();
        await TestAppData.WaitFor(() => Nest(0).Status == ScriptRunnerStatus.Paused && Nest(1).Status == ScriptRunnerStatus.Paused);
        // A start on nest 1 resumes the whole panel, and PASS follows because nothing failed.
        await station.ScriptCommand(1, ScriptOperation.Start);
        await Finished();
        Assert.Equal((uint)SMBaseSignals.PASS, Sent()[^1]);

        Methods.Gate.Reset();
        Methods.Entered = 0;
        Start();
        await TestAppData.WaitFor(() => Methods.Entered == 2);
        // Cancels through nest 0 while both nests wait at the gate; both results must then be
        // marked cancelled.
        await station.ScriptCommand(0, ScriptOperation.Cancel);
        Methods.Gate.Set();
        // Second FINISHED of the test.
        await Finished(2);
        Assert.Equal((uint)SMBaseSignals.FAIL, Sent()[^1]);
        Assert.True(Nest(0).LastPanelResult!.Cancelled && Nest(1).LastPanelResult!.Cancelled);
        var run = station.PanelExecutions.Single();
        // A cancelled panel stores no rows, and the count of 4 left by the first run stays
        // unchanged.
        Assert.Empty(Stored(run.Scan.ExecutionId));
        Assert.Equal(4, station.Counts.Total);
        // Discarding the cancelled panel is what leaves no panel unresolved.
        station.DiscardPanel(run.Scan.ExecutionId);
        Assert.False(station.HasUnresolvedPanels);
    }

    [Fact]
    public async Task A_lost_commit_is_retried_without_double_counting_and_cannot_be_discarded()
    {
        var station = Create(2);
        // The first commit stores its rows and then throws, so delivery ends with an error.
        station.LostCommits = 1;
        Start();
        await Finished();
        await TestAppData.WaitFor(() => station.PanelExecutions.SingleOrDefault()?.Delivery?.Error is not null);
        var execution = station.PanelExecutions.Single().Scan.ExecutionId;
        // The test expects discarding to be refused while delivery has failed, and nothing to be
        // counted before a commit succeeds.
        Assert.Throws<InvalidOperationException>(() => station.DiscardPanel(execution));
        Assert.Equal(0, station.Counts.Total);
        await station.RetryPanelAsync(execution);
        Assert.False(station.HasUnresolvedPanels);
        // After the retry there are exactly two rows, one per unit, so the retry did not store the
        // units twice.
        Assert.Equal([0, 1], Stored(execution).Select(unit => unit.Unit));
        Assert.Equal(2, station.Counts.Total);
        Assert.Equal(2, Printed());
    }

    [Fact]
    public async Task A_scanned_panel_is_needed_published_runs_with_its_serials_and_is_not_run_twice()
    {
        var station = Create(4);
        // The parser reads "model:serial"; the scan below uses the loaded script name as its
        // model.
        SettingsManager.Instance.BarcodeSettings.ParsersDic = new() { ["unit"] = @"^(?<model>\w+):(?<serial>\w+)$" };
        var changer = new ScriptChangerService(station, new ScriptChangerSingleNest(new BarcodeService()), _stateMachine);
        changer.SetCurrentScript(station.LoadedScript);
        // A serial typed on nest 0 alone does not satisfy the panel, so the first start fails with
        // no panel result.
        station.SetSingleNestSerialCode(0, "SN1");
        Start();
        await Finished();
        Assert.Contains("panel scan must be assigned", station.GlobalStatus);
        Assert.Equal((uint)SMBaseSignals.FAIL, Sent()[^1]);
        Assert.Null(Nest(0).LastPanelResult);
        // Read on a READ_BARCODE frame, one scan is assigned to both nests as a single object.
        DeviceServiceManager.Instance.GetDevices<ScannerDevice>()[0].Feed(station.LoadedScript.Name + ":SN0007");
        _device.FeedSignal((uint)SMBaseSignals.READ_BARCODE);
        await TestAppData.WaitFor(() => changer.PanelScans.GetAssigned(1) is not null);
        var scan = changer.PanelScans.GetAssigned(0)!;
        Assert.Same(scan, changer.PanelScans.GetAssigned(1));
        Start();
        await Finished(2);
        await TestAppData.WaitFor(() => !station.HasUnresolvedPanels && station.Counts.Total == 4);
        // The serials count up from the scanned one by serialInterval 1 and keep its width: SN0007
        // through SN0010 for units 0 to 3.
        Assert.Equal(["SN0007", "SN0008", "SN0009", "SN0010"], Stored(scan.ExecutionId).Select(unit => unit.Serial));

        // Starting again with the same scan is refused with a request to rescan, and the counts
        // stay at 4.
        Start();
        await Finished(3);
        Assert.True(station.GlobalStatus.Contains("rescan"), station.GlobalStatus);
        Assert.Equal((uint)SMBaseSignals.FAIL, Sent()[^1]);
        Assert.Equal(4, station.Counts.Total);
    }

    [Fact]
    public async Task Play_runs_a_serial_free_debug_panel_and_resumes_it_at_breakpoints_stored_but_not_counted_or_printed()
    {
        await new UiThreadContext();
        // Without topology, the panel size comes from the debugger's UnitCount.
        var station = Create(2, topology: false);
        // A breakpoint on step 1 (Measure) pauses each unit in turn.
        Nest(0).ScriptToRun.Steps[1].HasBreakpoint = true;
        var debugger = new PanelDebuggerViewModel(station, SynchronizationContext.Current!);
        debugger.Bind(Nest(0));
        debugger.UnitCount = 2;
        Assert.True(debugger.CanPlayDebug && debugger.CanEditCount);
        Assert.False(debugger.CanStop || debugger.CanPause);
        var run = debugger.PlayPanelAsync();
        for (var unit = 0; unit < 2; unit++)
        {
            // Each pass waits for the pause at the breakpoint of the next unit, checks which
            // controls are enabled, and resumes with Play.
            await TestAppData.WaitFor(() => Nest(0).Status == ScriptRunnerStatus.Paused && Nest(0).Panel?.CurrentGroupKey == $"full/{unit}");
            debugger.Refresh();
            Assert.True(debugger.CanPlayDebug && debugger.CanStop && debugger.CanRun);
            Assert.False(debugger.CanEditCount || debugger.CanLaunchDebug || debugger.CanPause);
            await debugger.PlayPanelAsync();
        }
        await run;
        var result = Nest(0).LastPanelResult!;
        Assert.True(result.IsDebugExecution && result.Passed);
        Assert.All(result.VirtualNests, unit => Assert.Null(unit.SerialCode));
        await TestAppData.WaitFor(() => !station.HasUnresolvedFinishedTests);
        Assert.Equal([0, 1], Stored(result.ExecutionId).Select(unit => unit.Unit));
        // Debug runs store their rows but add nothing to the statistics and print nothing.
        Assert.Equal((0, 0), (station.Counts.Total, Printed()));
    }

    [Fact]
    public async Task Debug_counts_and_serials_are_checked_and_targets_list_the_units_of_the_nest()
    {
        var station = Create(4);
        // The test expects unit counts of 0 and 1025 to be out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => station.RunPanelDebugAsync(0, 0));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => station.RunPanelDebugAsync(0, 1025));
        // One serial for four units is rejected, and so is a count of 3 against a topology of 4.
        await Assert.ThrowsAsync<ArgumentException>(() => station.RunPanelDebugAsync(0, 4, ["A"]));
        await Assert.ThrowsAsync<ArgumentException>(() => station.RunPanelDebugAsync(0, 3));
        // The rejected calls leave the station idle.
        Assert.False(station.IsBusy);
        // The targets follow the alternating assignment made in Create.
        Assert.Equal([0, 2], station.GetPanelDebugTargets(0, 4).Select(target => target.UnitIndex));
        Assert.Equal([1, 3], station.GetPanelDebugTargets(1, 4).Select(target => target.UnitIndex));
    }

    [Fact]
    public async Task A_selected_VirtualNest_starts_paused_steps_and_plays_only_with_debug_access()
    {
        await new UiThreadContext();
        var station = Create(4);
        var debugger = new PanelDebuggerViewModel(station, SynchronizationContext.Current!);
        debugger.Bind(Nest(0));
        debugger.UnitCount = 4;
        // On nest 0 the targets are units 0 and 2, so Targets[1] is unit 2.
        debugger.SelectedTarget = debugger.Targets[1];
        Assert.True(debugger.CanDebugSelected);
        Assert.False(debugger.CanStepSelected);
        // Debugging the selected unit starts paused on instruction 0, and stepping is allowed only
        // once it is paused.
        var run = debugger.DebugSelectedAsync();
        await TestAppData.WaitFor(() => Nest(0).Status == ScriptRunnerStatus.Paused);
        debugger.Refresh();
        Assert.StartsWith("0: Hold", debugger.SelectedInstruction);
        Assert.True(debugger.CanStepSelected);
        Assert.False(debugger.CanDebugSelected);
        // Step over moves to instruction 1 (Measure), and Play then finishes the run.
        debugger.ControlSelected(ScriptOperation.StepOver);
        await TestAppData.WaitFor(() => Nest(0).Status == ScriptRunnerStatus.Paused && Nest(0).SelectedDebugInstruction.StartsWith("1: Measure"));
        debugger.Refresh();
        await debugger.PlayPanelAsync();
        await run;
        // Only the selected unit ran: unit 2, and it passed.
        var unit = Assert.Single(Nest(0).LastPanelResult!.VirtualNests);
        Assert.Equal((2, true), (unit.UnitIndex, unit.Passed));

        // With debug access denied, a selected run throws before starting.
        station.SelectedDebugAccess = () => false;
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => station.RunSelectedPanelDebugAsync(debugger.Targets[0], 4));
    }

    /// <summary>
    /// Records each dialog instead of displaying it, so tests can inspect and close it.
    /// </summary>
    private sealed class Host : IDialogHost
    {
        public readonly List<OpenDialog> Shown = [];
        public void Show(OpenDialog dialog) => Shown.Add(dialog);
    }

    [Fact]
    public async Task Debug_options_open_once_with_the_nest_and_recovery_and_close_on_navigating_away()
    {
        await new UiThreadContext();
        var station = Create(1, topology: false);
        var container = new SimpleContainer();
        ContainerLocator.SetContainerExtension(container);
        // What TestManagerUIModule's RegisterDialog records (its view is WPF).
        container.RegisterInstance(typeof(DialogRegistration), new DialogRegistration(typeof(object), typeof(NestDebugOptionsViewModel)),
            NestDebugOptionsViewModel.DialogName);
        var host = new Host();
        // The dialog service resolves the registration above and shows dialogs through Host.
        container.RegisterInstance(typeof(IDialogService), new DialogService(container, host));
        var nest = new TesterAsyncNestViewModel(station, new LoginService(), new AcceptRejectService());
        // Binds the view model to nest 0 through the "Context" parameter.
        nest.OnNavigatedTo(new NavigationContext("Nest", "TesterAsyncNest", new NavigationParameters { { "Context", 0 } }));
        var recovery = new PanelResultsViewModel(station, (_, _) => ButtonResult.Yes, (_, _) => { });
        nest.OpenDebugOptionsCommand.Execute(recovery);
        nest.OpenDebugOptionsCommand.Execute(recovery);
        var options = (NestDebugOptionsViewModel)Assert.Single(host.Shown).ViewModel;
        Assert.Same(nest, options.Nest);
        Assert.Same(recovery, options.Recovery);
        // The command stays disabled while the dialog is open.
        Assert.False(nest.OpenDebugOptionsCommand.CanExecute(recovery));
        // Navigating away closes the dialog, clears its Nest and enables the command again.
        nest.OnNavigatedFrom(new NavigationContext("Nest", "Other", null));
        Assert.True(host.Shown[0].IsClosed);
        Assert.Null(options.Nest);
        Assert.True(nest.OpenDebugOptionsCommand.CanExecute(recovery));
        // ContainerLocator is process-wide, so it is reset for the other tests.
        ContainerLocator.ResetContainer();
    }
}
