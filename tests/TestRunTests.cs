/*
 * Drives complete test runs through TestManagerService, using a stored script, the state-machine
 * device and lighting service from DeviceServiceManager, and a StatisticsService. The tests check
 * the signals sent back to the device, the TestRun rows stored, the pass and fail counts, the
 * printer output and the light themes. The constructor reloads the devices and deletes the
 * statistics and printer files, so counts and prints start at zero. Station stores a script, sets
 * the mode, builds nests whose Methods objects are collected in _methods, and loads the script.
 * Runs start from a fed START signal, a command or a direct call and finish asynchronously, so
 * tests poll before asserting. Breaking the database connection or the printer path sends results
 * through the retry path of PanelResultsViewModel.
 */
using System.ComponentModel;
using System.Globalization;
using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces.Tests;
using IDEA.CommonModels.Models;
using IDEA.CommonModels.Statistics;
using IDEA.CommonModels.StateMachine;
using IDEA.Hardware.Models;
using IDEA.Hardware.Services;
using IDEA.Hardware.Services.Interfaces;
using IDEA.Hardware.StateMachine;
using IDEA.Settings;
using IDEA.Settings.Database;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.ViewModels;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Models;
using IDEA.TestExecutive.DB.Services;
using IDEA.TestExecutive.Tests;
using IDEA.TestExecutive.Tests.Models;
using IDEA.TestRuns.DB;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.EntityFrameworkCore;
using Prism.Dialogs;
using Xunit;
using static IDEA.TestExecutive.App.Tests.TestAppData;
using static IDEA.CommonModels.StateMachine.SMBaseSignals;

namespace IDEA.TestExecutive.App.Tests;

[Collection("AppData")]
public class TestRunTests
{
    /// <summary>
    /// Filled by Station's factory in the order it is called, so _methods[0] belongs to the first
    /// nest.
    /// </summary>
    private readonly List<Methods> _methods = [];
    private readonly StatisticsService _stats;
    private readonly TestManagerService _tms;
    private readonly StateMachineDevice _device;
    private readonly LightingService _lights;

    /// <summary>
    /// Script steps name these methods, and Station passes the names as step methods.
    /// </summary>
    public class Methods : TestMethodsBase
    {
        public int Calls;
        /// <summary>
        /// ++Calls &gt; 0 is true from the first call on, so Pass always passes while it counts its
        /// calls.
        /// </summary>
        public bool Pass() => ++Calls > 0;
        /// <summary>
        /// Only nest 1 throws, and its step message is stored as "out of range".
        /// </summary>
        public bool Measure() => Nest == 1 ? throw new InvalidOperationException("out of range") : true;

        /// <summary>
        /// Enables the accept/reject prompt for this nest and polls every 10 ms until an answer
        /// arrives. It then resets the service, so the next run sees no stale answer.
        /// </summary>
        public bool Decide(IAcceptRejectService service)
        {
            service.Start(Nest);
            bool? answer;
            while ((answer = service.Result) is null) Thread.Sleep(10);
            service.Reset();
            return answer.Value;
        }
    }

    /// <summary>
    /// Cancels both the per-nest start and the all-nests start, giving the same reason.
    /// </summary>
    private class Refuse(string reason) : ITestNotification
    {
        public Task OnNestStarting(int nest, TestCancelEventArgs e) { e.SetCancel(reason); return Task.CompletedTask; }
        public Task OnAllNestsStarting(TestCancelEventArgs e) { e.SetCancel(reason); return Task.CompletedTask; }
        public Task OnNestFinished(int nest, bool result) => Task.CompletedTask;
        public Task OnAllNestsFinished(bool result) => Task.CompletedTask;
    }

    public TestRunTests()
    {
        UseDatabases();
        // Reloading gives each test fresh device state, so SentSignals and the light themes hold
        // only that test's entries.
        DeviceServiceManager.Instance.Reload();
        File.Delete(AppDataPath.GetFilename("statistics.json"));
        File.Delete(PrinterService.FilePath);
        _stats = new StatisticsService();
        _tms = new TestManagerService(new PrinterService(), _stats);
        // The concrete device is needed to feed signals and to read the sent signals and memory
        // writes.
        _device = (StateMachineDevice)DeviceServiceManager.Instance.GetFirstAssignableService<IStateMachineService>()!.GetStateMachineDevice();
        _lights = DeviceServiceManager.Instance.GetFirstAssignableService<LightingService>()!;
    }

    // Nests with their test methods, a script of the given step methods loaded, and the state machine.
    private StateMachineBase Station(TestManagerMode mode, int nests, params string[] steps)
    {
        var script = TestAppData.AddScript("run", steps);
        _tms.TestManagerMode = mode;
        _tms.CreateExplicitTestManagers(nests, _ => { var methods = new Methods(); _methods.Add(methods); return methods; });
        // Loading has to succeed, or no step could run.
        Assert.True(_tms.LoadScript(script.Id));
        return new StateMachineBase(_tms);
    }

    private static List<TestRun> Rows(Guid id)
    {
        using var context = new TestRunDbContext(new DbContextOptionsBuilder<TestRunDbContext>().UseMySQL(
            DatabaseConnectionsManager.Instance.GetConnectionString(TestRunDbContext.ConnSettingNameStr)).Options);
        // Steps are included so that step counts and messages can be checked.
        return context.TestRuns.Include(run => run.Steps).Where(run => run.ExecutionId == id).ToList();
    }

    /// <summary>
    /// The result counts as delivered once the statistics reach the expected total, no delivery is
    /// pending, and the manager is idle.
    /// </summary>
    private Task Delivered(int count) =>
        WaitFor(() => _stats.PassFailStatistics.Total == count && _tms.FinishedDeliveries.Count == 0 && !_tms.IsBusy);

    /// <summary>
    /// The nest defaults to 0, which all-nests signals carry.
    /// </summary>
    private static (uint, byte) Sig(SMBaseSignals signal, byte nest = 0) => ((uint)signal, nest);

    private void Start(byte nest) => _device.FeedSignal((uint)START, nest);

    // How often the printer printed the text.
    private static int Printed(string text) => File.Exists(PrinterService.FilePath) ? File.ReadAllText(PrinterService.FilePath).Split(text).Length - 1 : 0;

    [Fact]
    public async Task Start_frame_runs_one_nest_and_delivers_its_result()
    {
        SettingsManager.Instance.TestRunPrintMode = TestRunPrintMode.Any;
        Station(TestManagerMode.SingleNestDefault, 2, "Pass", "Pass");
        // In single-nest mode, START on nest 1 runs only that nest. The untouched first manager
        // keeps a null LastRun.
        Start(1);
        await Delivered(1);
        await WaitFor(() => _device.SentSignals.Count == 2);

        Assert.Equal([Sig(FINISHED, 1), Sig(PASS, 1)], _device.SentSignals);
        Assert.Null(_tms.TestManagers[0].LastRun);
        var row = Assert.Single(Rows(_tms.TestManagers[1].LastRun!.ExecutionId));
        Assert.Equal((true, 2), (row.Passed, row.Steps.Count));
        Assert.Equal((1, 1), (_stats.PassFailStatistics.Passed, Printed("Result: PASS")));
        // The third tuple element equals the started nest here, and it is -1 in the all-nests
        // test.
        Assert.Equal([(0, ChromaPresetType.Running, 1), (0, ChromaPresetType.Passed, 1)], _lights.Themes);
    }

    [Fact]
    public async Task All_nests_mode_runs_every_nest_and_a_failing_step_fails_everywhere()
    {
        // OnlyFail prints the single FAIL result and no PASS result.
        SettingsManager.Instance.TestRunPrintMode = TestRunPrintMode.OnlyFail;
        Station(TestManagerMode.MultipleNest, 2, "Measure");
        // In all-nests mode, START on nest 0 runs both nests. Nest 1's failing Measure makes the
        // overall signal FAIL, while nest 0's row still passes.
        Start(0);
        await Delivered(2);
        await WaitFor(() => _device.SentSignals.Count == 2);

        Assert.Equal([Sig(FINISHED), Sig(FAIL)], _device.SentSignals);
        Assert.Equal([(0, ChromaPresetType.Running, -1), (0, ChromaPresetType.Failed, -1)], _lights.Themes);
        Assert.True(Assert.Single(Rows(_tms.TestManagers[0].LastRun!.ExecutionId)).Passed);
        var failed = Assert.Single(Rows(_tms.TestManagers[1].LastRun!.ExecutionId));
        Assert.Equal("out of range", Assert.Single(failed.Steps).Message);
        Assert.Equal((1, 1), (_stats.PassFailStatistics.Passed, _stats.PassFailStatistics.Failed));
        Assert.Equal((1, 0), (Printed("Result: FAIL"), Printed("Result: PASS")));
    }

    [Fact]
    public async Task A_notification_cancelling_the_start_shows_its_reason_and_sends_fail()
    {
        Station(TestManagerMode.SingleNestDefault, 2, "Pass");
        _tms.AddNotification(new Refuse("Door open"));
        Start(0);
        // The refusal reason shows as the nest status first, then the status returns to
        // "Initializing" (checked below).
        await WaitFor(() => _tms.GetSingleNestStatus(0) == "Door open");
        await WaitFor(() => _device.SentSignals.Count == 2);

        Assert.Equal([Sig(FINISHED), Sig(FAIL)], _device.SentSignals);
        Assert.Equal("Initializing", _tms.GetSingleNestStatus(0));
        // The cancelled start calls no method and records no run.
        Assert.Equal((0, null), (_methods[0].Calls, _tms.TestManagers[0].LastRun));

        // All nests: the all-nests finish, whichever nest's frame started it.
        _tms.TestManagerMode = TestManagerMode.MultipleNest;
        Start(1);
        await WaitFor(() => _device.SentSignals.Count == 4);
        // FINISHED and FAIL carry nest 0 even though START came from nest 1.
        Assert.Equal([Sig(FINISHED), Sig(FAIL)], _device.SentSignals.Skip(2));
    }

    [Fact]
    public async Task Manual_commands_debug_step_continue_and_cancel_deliver_each_run_once()
    {
        Station(TestManagerMode.SingleNestDefault, 1, "Pass", "Pass", "Pass");
        var manager = _tms.TestManagers[0];
        // A breakpoint on the second step makes Debug pause before it runs.
        manager.ScriptToRun.Steps[1].HasBreakpoint = true;
        // The runs go through the view model's command, the same path the operator uses.
        var nest = new TesterAsyncNestViewModel(_tms, new LoginService(), new AcceptRejectService());
        async Task Run(ScriptOperation operation, ScriptRunnerStatus status, int calls)
        {
            nest.RunScriptCommand.Execute(operation);
            await WaitFor(() => !_tms.IsBusy);
            Assert.Equal((status, calls), (manager.Status, _methods[0].Calls));
        }

        // Debug runs step 0 and pauses (1 call). StepOver runs step 1 (2 calls). Start runs the
        // rest (3 calls). A new Debug runs step 0 again (4 calls), and Cancel ends that run with
        // no further call.
        await Run(ScriptOperation.Debug, ScriptRunnerStatus.Paused, 1);
        await Run(ScriptOperation.StepOver, ScriptRunnerStatus.Paused, 2);
        await Run(ScriptOperation.Start, ScriptRunnerStatus.Ready, 3);
        var passed = manager.LastRun!;
        await Run(ScriptOperation.Debug, ScriptRunnerStatus.Paused, 4);
        await Run(ScriptOperation.Cancel, ScriptRunnerStatus.Ready, 4);
        // Two deliveries result: the passed run and the cancelled run.
        await Delivered(2);

        Assert.True(passed.Passed);
        Assert.True(manager.LastRun!.Cancelled);
        Assert.True(Assert.Single(Rows(passed.ExecutionId)).Passed);
        // The cancelled run is stored as not passed.
        Assert.False(Assert.Single(Rows(manager.LastRun.ExecutionId)).Passed);
    }

    [Fact]
    public async Task A_failed_commit_is_kept_guards_closing_and_is_delivered_once_on_retry()
    {
        SettingsManager.Instance.TestRunPrintMode = TestRunPrintMode.Any;
        Station(TestManagerMode.SingleNestDefault, 1, "Pass");
        int asked = 0;
        // The dialog callback counts how often it is asked and always answers No.
        var results = new PanelResultsViewModel(_tms, (_, _) => { asked++; return ButtonResult.No; }, (_, _) => { });
        string databases = File.ReadAllText(DatabaseConnectionsManager.FilePath);
        // Port=1 makes the database commit fail. The file is restored right after the failure
        // shows, so the retries reach the real database.
        File.WriteAllText(DatabaseConnectionsManager.FilePath, databases.Replace("Port=3306", "Port=1"));
        try
        {
            Start(0);
            await WaitFor(() => _tms.GlobalStatus?.StartsWith("Finished test delivery requires attention") == true && !_tms.IsBusy);
        }
        finally { File.WriteAllText(DatabaseConnectionsManager.FilePath, databases); }

        Assert.True(_tms.HasUnresolvedFinishedTests);
        Assert.False(Assert.Single(_tms.FinishedDeliveries).Committed);
        // An uncommitted delivery has not been counted or printed.
        Assert.Equal((0, 0), (_stats.PassFailStatistics.Total, Printed("Result")));
        var closing = new CancelEventArgs();
        // Closing is refused while a delivery is unresolved, and the operator is asked once.
        results.OnClosing(closing);
        Assert.True(closing.Cancel);
        Assert.Equal(1, asked);

        await results.RetryAsync();
        // A second retry after success adds no second row, count or print.
        await results.RetryAsync();
        Assert.False(_tms.HasUnresolvedFinishedTests);
        Assert.Single(Rows(_tms.TestManagers[0].LastRun!.ExecutionId));
        Assert.Equal((1, 1), (_stats.PassFailStatistics.Passed, Printed("Result: PASS")));
        closing = new CancelEventArgs();
        // Once resolved, closing goes ahead without asking again.
        results.OnClosing(closing);
        Assert.False(closing.Cancel);
        Assert.Equal(1, asked);
    }

    [Fact]
    public async Task A_failed_print_is_resolved_by_the_operator_and_printed_again_without_recounting()
    {
        SettingsManager.Instance.TestRunPrintMode = TestRunPrintMode.Any;
        Station(TestManagerMode.SingleNestDefault, 1, "Pass");
        // A directory at the printer's file path makes the print fail after the run has already
        // been committed.
        Directory.CreateDirectory(PrinterService.FilePath); // the printer cannot write
        try
        {
            await _tms.StartNestAsync(0, null);
            await WaitFor(() => _tms.FinishedDeliveries.SingleOrDefault()?.Error is not null);
        }
        finally { Directory.Delete(PrinterService.FilePath); }
        var delivery = _tms.FinishedDeliveries.Single();
        // The run is stored, but whether its report printed is uncertain.
        Assert.True(delivery.Committed && delivery.ReportUncertain);

        string? title = null;
        // The retry asks with the panel-report title. It prints once and leaves the total at 1,
        // because the committed run is not counted again.
        await new PanelResultsViewModel(_tms, (t, _) => { title = t; return ButtonResult.No; }, (_, _) => { }).RetryAsync();
        Assert.Equal(Properties.Resource.PanelReportTitle, title);
        Assert.False(_tms.HasUnresolvedFinishedTests);
        Assert.Single(Rows(_tms.TestManagers[0].LastRun!.ExecutionId));
        Assert.Equal((1, 1), (_stats.PassFailStatistics.Total, Printed("Result: PASS")));
    }

    [Fact]
    public void Signals_set_localized_status_raise_events_and_reach_device_memory()
    {
        string signals = AppDataPath.GetFilename("signals.json");
        string? kept = File.Exists(signals) ? File.ReadAllText(signals) : null;
        // Signal 0x0100 gets localized texts. The file is restored right after Station, so the
        // machine has to read it while it is being built.
        File.WriteAllText(signals, """[{"Id": "0x0100", "en-US": "Door open", "de-DE": "Tür offen"}]""");
        StateMachineBase machine;
        try { machine = Station(TestManagerMode.SingleNestDefault, 2, "Pass"); }
        finally { if (kept is null) File.Delete(signals); else File.WriteAllText(signals, kept); }
        var events = new List<string>();
        machine.EventUnknownSignal += (_, nest, signal) => events.Add($"unknown {nest} {signal:X}");
        machine.EventCustomSignal += (_, nest, signal) => events.Add($"custom {nest} {signal:X}");
        machine.EventUnitInserted += (_, nest) => events.Add($"inserted {nest}");
        machine.EventReadBarcode += (_, nest) => events.Add($"barcode {nest}");
        machine.EventCleanup += _ => events.Add("clean");
        machine.EventUnitRemoved += (_, nest) => events.Add($"removed {nest}");
        var culture = CultureInfo.DefaultThreadCurrentCulture;
        // The German culture picks the "de-DE" text for the nest status.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
        try { _device.FeedSignal(0x0100, 1); }
        finally { CultureInfo.DefaultThreadCurrentCulture = culture; }
        Assert.Equal("Tür offen", _tms.GetSingleNestStatus(1));

        var manager = _tms.TestManagers[1];
        // A serial and a paused status are set so the reset by the signals below becomes visible.
        manager.SerialCode = "SN1";
        manager.SetStatusAndProgress(ScriptRunnerStatus.Paused, 50);
        // 0x0200 is not in the signals file, so it raises the unknown event, while the earlier
        // 0x0100 raised the custom event. The X format renders 0x0100 as "100".
        foreach (var signal in new uint[] { 0x0200, (uint)INSERTED, (uint)READ_BARCODE, (uint)CLEAN, (uint)REMOVED })
            _device.FeedSignal(signal, 1);
        Assert.Equal(["custom 1 100", "unknown 1 200", "inserted 1", "barcode 1", "clean", "removed 1"], events);
        Assert.Equal(("", ScriptRunnerStatus.Ready, 0), (manager.SerialCode, manager.Status, manager.Progress));

        // Turning barcode on writes 1 to address 0, which is the first device memory write. The
        // two words written at address 8 read back in order.
        machine.SetBarcodeState(true);
        machine.WriteMemory(8, [5u, 6u]);
        Assert.Equal((0, 1u), _device.MemoryWrites[0]);
        Assert.Equal([1u, 5u, 6u], [machine.ReadMemory(0), .. machine.ReadMemory(8, 2)]);

        // With no state machine among the devices the machine has no device and reports it unconnected.
        Assert.True(machine.IsConnected());
        string devices = AppDataPath.GetFilename(DeviceServiceManager.DevicesFileName);
        // An empty device list leaves no state-machine device, so a new machine reports that it is
        // not connected. The finally block restores the devices.
        File.WriteAllText(devices, "[]");
        DeviceServiceManager.Instance.Reload();
        try { Assert.False(new StateMachineBase(_tms).IsConnected()); }
        finally { File.Delete(devices); DeviceServiceManager.Instance.Reload(); }
    }

    [Fact]
    public void Statistics_are_stored_count_panel_units_once_and_clear_after_yes()
    {
        // A fresh service reads the stored file, which shows that the counts were persisted.
        static PassFailStatistics Stored() => new StatisticsService().PassFailStatistics;
        _stats.IncreaseCount(true);
        _stats.IncreaseCount(false);
        Assert.Equal((1, 1), (Stored().Passed, Stored().Failed));

        var execution = Guid.NewGuid();
        // The first two calls add 2. The repeat with the same execution and unit adds nothing, so
        // the total is 3. The conflicting result throws.
        _stats.IncreasePanelCount(execution, 0, true);
        _stats.IncreasePanelCount(execution, 0, true);
        Assert.Throws<InvalidOperationException>(() => _stats.IncreasePanelCount(execution, 0, false));
        Assert.Equal(3, Stored().Total);

        var answer = MessageDialogResult.Negative;
        var view = new StatisticsViewModel(_stats, new LoginService());
        // The message handler returns the current answer. Negative keeps the counts, and
        // Affirmative clears them.
        DialogCoordinator.MessageHandler = _ => answer;
        try
        {
            view.ClearStatisticsCommand.Execute();
            Assert.Equal(3, Stored().Total);
            answer = MessageDialogResult.Affirmative;
            view.ClearStatisticsCommand.Execute();
        }
        finally { DialogCoordinator.MessageHandler = null; }
        Assert.Equal(0, Stored().Total);
    }

    [Fact]
    public async Task A_test_method_waiting_on_accept_reject_gets_the_operator_answer()
    {
        Station(TestManagerMode.SingleNestDefault, 1, "Decide");
        var service = new AcceptRejectService();
        _tms.TestManagers[0].AddOrReplaceService(service);
        // Accept and then Reject each answer one run. The sent-signal count taken before each
        // start lets the test wait for exactly that run's FINISHED and result signals.
        foreach (var answer in new[] { service.AcceptCommand, service.RejectCommand })
        {
            int sent = _device.SentSignals.Count;
            Start(0);
            await WaitFor(() => service.Enabled);
            answer.Execute();
            await WaitFor(() => _device.SentSignals.Count == sent + 2 && !_tms.IsBusy);
            Assert.False(service.Enabled);
        }
        // The accepted run sends PASS and the rejected run sends FAIL.
        Assert.Equal([Sig(FINISHED), Sig(PASS), Sig(FINISHED), Sig(FAIL)], _device.SentSignals);
    }
}
