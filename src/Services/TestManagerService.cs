/*
 * Drives a set of per-nest TestManager objects. It loads scripts into them, starts single-nest
 * runs or synchronized all-nest runs, handles manual step and debug commands, and runs panel
 * executions in which one resolved scan spans one or more physical nests. Each start request goes
 * first through TryStartPanelsAsync, and the ordinary nest path runs only when that method returns
 * false. Finished results, whether raised by manager events or produced by panel runs, become
 * PanelResultDelivery objects held in concurrent dictionaries until delivery succeeds. Their
 * execution ids are then recorded as completed, so repeated events or retries for the same id are
 * ignored. Registered ITestNotification objects may cancel a start and are told when a nest or all
 * nests finish, while GlobalStatus and the lighting service show progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.CommonModels.Interfaces.Tests;
using IDEA.CommonModels.Models;
using IDEA.Hardware.Interfaces;
using IDEA.Hardware.Models;
using IDEA.Hardware.Services;
using IDEA.Hardware.Services.Interfaces;
using IDEA.Settings.Database;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Properties;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Models;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Interfaces.Tests;
using IDEA.TestExecutive.Tests;
using IDEA.TestExecutive.Tests.Interfaces;
using IDEA.TestExecutive.Tests.Models;
using IDEA.TestExecutive.Tests.Services;
using IDEA.TestExecutive.Tests.Synchronization;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.CommonModels.TestRuns.Panel;
using IDEA.TestRuns.DB;
using IDEA.TestRuns.Services;
using IDEA.CommonModels.Reporting;
using Microsoft.EntityFrameworkCore;

namespace IDEA.TestExecutive.App.Services
{
    public class TestManagerService : BindableBase, ITestManagerService
    {
        /// <summary>
        /// Notifications consulted before starts and informed after finishes. Being a HashSet,
        /// adding the same instance twice keeps one entry, and the order in which notifications run
        /// follows set enumeration rather than registration order.
        /// </summary>
        private readonly HashSet<ITestNotification> _testNotifications;
        /// <summary>
        /// Synchronization context current when the service was constructed.
        /// StartStateMachineTestAsync posts its work back here when called from another context;
        /// when it is null, starts run on the caller's context.
        /// </summary>
        private readonly SynchronizationContext? _ownerContext;
        /// <summary>
        /// When true and the mode is one of the single-nest modes, both lighting helpers return
        /// without touching the lighting service.
        /// </summary>
        private bool _isSharedLighting;

        private bool _isbusy;
        private string _globalStatus;
        /// <summary>
        /// Set only by ConfigurePanelExecution. While null, PanelExecutionConfigured is false,
        /// configured panels are not resolved, and PreparePanelAsync refuses to launch application
        /// panels.
        /// </summary>
        private Func<TestManager, PanelExecutionPlan>? _panelPlanFactory;
        private PanelReportPolicy _panelReportPolicy;
        /// <summary>
        /// Commit delegate used for application panel deliveries. ConfigurePanelExecution points it
        /// at CommitPanelAsync, and ExecutePanelAsync falls back to CommitPanelAsync while it is
        /// still null.
        /// </summary>
        private Func<PanelUpload, CancellationToken, Task<PanelCommitResult>>? _panelCommit;
        /// <summary>
        /// Deliveries built from manager completion events, keyed by execution id. An entry stays
        /// here until its delivery reports IsComplete, so a failed upload can be retried with
        /// RetryFinishedTestAsync.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, PanelResultDelivery> _finishedDeliveries = new();
        /// <summary>
        /// Ordinary results whose preparation threw. They are kept so RetryFinishedTestPreparation
        /// can replay them, and they keep HasUnresolvedFinishedTests true meanwhile.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, FinishedTestResult> _unpreparedFinishedTests = new();
        /// <summary>
        /// Panel counterpart of the pending-test map. It holds the scan and result pair so a failed
        /// PrepareFinishedPanel can be replayed with the same inputs.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, (ResolvedPanelScan Scan, PanelExecutionResult Result)> _unpreparedFinishedPanels = new();
        /// <summary>
        /// Used as a set, and the byte value is ignored. It holds execution ids whose event-driven
        /// delivery completed, so later events or retries for those ids return at once.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> _completedFinishedTests = new();
        /// <summary>
        /// Managers whose completion events are already subscribed. Access is under a lock on the
        /// set itself, because subscription can be requested from several entry points.
        /// </summary>
        private readonly HashSet<TestManager> _completionManagers = [];
        /// <summary>
        /// Metadata captured when a sequence starts, keyed by execution id and nest. Preparation
        /// looks it up and then removes it, so a missing entry makes preparation throw and leaves
        /// the result pending.
        /// </summary>
        private readonly ConcurrentDictionary<(Guid ExecutionId, int Nest), PanelUploadMetadata> _completionMetadata = new();
        /// <summary>
        /// Application panel runs started by this service, keyed by scan execution id. An entry is
        /// removed only by TryRetirePanel after delivery completes, or by DiscardPanel for a failed
        /// run.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, PanelApplicationRun> _panelRuns = new();
        /// <summary>
        /// Execution ids of retired panel runs. PreparePanelAsync uses it to refuse relaunching an
        /// id, and RetryPanelAsync uses it to treat a retry as already done.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> _completedPanelIds = new();
        /// <summary>
        /// Maps each physical nest to the panel run currently using it. Several nests map to the
        /// same run when one scan spans them, and an entry is removed when that run finishes
        /// executing.
        /// </summary>
        private readonly ConcurrentDictionary<int, PanelApplicationRun> _activePanels = new();
        /// <summary>
        /// Allows one panel launch preparation at a time, so two start requests cannot both prepare
        /// runs for the same scans or nests.
        /// </summary>
        private readonly SemaphoreSlim _panelLaunchGate = new(1, 1);
        /// <summary>
        /// Per nest, the unit count and scan used by the last selected VirtualNest debug.
        /// DebugSource can reuse it so repeated resolutions keep the same serial codes.
        /// </summary>
        private readonly ConcurrentDictionary<int, (int UnitCount, ResolvedPanelScan Scan)> _selectedDebugSources = new();
        /// <summary>
        /// Subscribes the completion handlers once per manager. It is called when managers are
        /// created and again before panel and debug starts. Because the set rejects a manager it
        /// already holds, repeated calls never attach the handlers a second time.
        /// </summary>
        private void EnsureCompletionSubscription(TestManager manager)
        {
            lock (_completionManagers)
            {
                if (!_completionManagers.Add(manager))
                {
                    return;
                }

                manager.TestFinished += OnTestFinished;
                manager.PanelTestFinished += OnPanelTestFinished;
                manager.EventSequenceStart += CaptureCompletionMetadata;
            }
        }
        /// <summary>
        /// Records the nest, script name and tester identity at sequence start, so a later settings
        /// change does not alter what the finished result reports. Panel runs already tracked in
        /// _panelRuns are skipped because PreparePanelAsync builds their metadata itself. TryAdd
        /// keeps only the first capture for each execution id and nest pair. The cast throws if the
        /// event context is not a TestManager.
        /// </summary>
        private void CaptureCompletionMetadata(object context)
        {
            var manager = (TestManager)context;
            if (manager.Panel is not null && _panelRuns.ContainsKey(manager.Panel.ExecutionId))
            {
                return;
            }

            var tester = GetTesterDefinitionFromSettings();
            _completionMetadata.TryAdd((manager.CurrentExecutionId, manager.Nest),
                new PanelUploadMetadata(manager.Nest, manager.ScriptToRun.Name,
                    new CommonModels.TestRuns.Panel.PanelTester(tester.Name, tester.SerialNumber, tester.ProductionLine)));
        }
        /// <summary>
        /// Handles a panel that finished outside the application panel path. It ignores ids that
        /// are already completed, already prepared, or owned by a run in _panelRuns
        /// (ExecutePanelAsync delivers those), and runs that did not complete normally. The result
        /// is stored as pending before preparation, so if preparation throws the evidence stays
        /// available for RetryFinishedTestPreparation and the error is shown in GlobalStatus.
        /// </summary>
        private void OnPanelTestFinished(ResolvedPanelScan scan, PanelExecutionResult result)
        {
            if (_completedFinishedTests.ContainsKey(scan.ExecutionId) ||
                _finishedDeliveries.ContainsKey(scan.ExecutionId) ||
                _panelRuns.ContainsKey(scan.ExecutionId) || !result.CompletedNormally)
            {
                return;
            }

            _unpreparedFinishedPanels.TryAdd(result.ExecutionId, (scan, result));
            try { PrepareFinishedPanel(scan, result); }
            catch (Exception ex)
            {
                GlobalStatus = "Finished panel preparation requires attention: " + ex.Message;
                Serilog.Log.Error(ex, "Finished panel evidence retained for {ExecutionId}", result.ExecutionId);
            }
        }
        /// <summary>
        /// Builds the upload and delivery for an event-driven panel result. It needs captured
        /// metadata for every physical nest in the result, and the dictionary indexer throws when
        /// one is missing, so the caller's handler keeps the result pending. Debug executions are
        /// still uploaded, but their report policy becomes Disabled and CountFinishedPanelUnit
        /// skips their statistics.
        /// </summary>
        private void PrepareFinishedPanel(ResolvedPanelScan scan, PanelExecutionResult result)
        {
            PanelUploadMetadata[] metadata = result.PhysicalResults
                .Select(panel => _completionMetadata[(result.ExecutionId, panel.Nest)]).ToArray();
            PanelUpload upload = PanelUploadFactory.Create(scan, result, metadata);
            bool productionOutputs = !scan.IsDebugExecution;
            TestRunPrintMode printMode = SettingsManager.Instance.TestRunPrintMode;
            bool printError = SettingsManager.Instance.PrinterSettings?.PrintErrorNode ?? false;
            var policy = productionOutputs ? _panelReportPolicy : PanelReportPolicy.Disabled;
            var delivery = new PanelResultDelivery(upload, CommitPanelAsync, (executionId, unitIndex, passed) =>
                CountFinishedPanelUnit(productionOutputs, executionId, unitIndex, passed),
                units => PrintPanelReport(units, policy, printMode, printError));
            // Only the caller that inserts the delivery goes on to clear pending state and start
            // delivery. The delivery is registered before the pending entry and metadata are
            // removed, so the result is always held somewhere.
            if (!_finishedDeliveries.TryAdd(result.ExecutionId, delivery)) return;
            _unpreparedFinishedPanels.TryRemove(result.ExecutionId, out _);
            foreach (var panel in result.PhysicalResults)
            {
                _completionMetadata.TryRemove((result.ExecutionId, panel.Nest), out _);
            }
            // Delivery is started without awaiting it. RetryFinishedTestAsync catches its own
            // delivery failures and reports them through GlobalStatus.
            _ = RetryFinishedTestAsync(delivery.Upload.ExecutionId);
        }
        /// <summary>
        /// Statistics callback for event-driven panels. When productionOutputs is false (a debug
        /// execution), units are delivered but never counted.
        /// </summary>
        private void CountFinishedPanelUnit(bool productionOutputs, Guid executionId, int unitIndex, bool passed)
        {
            if (!productionOutputs) return;
            CountPanelUnit(executionId, unitIndex, passed);
        }

        /// <summary>
        /// Snapshot array, so callers can enumerate it while deliveries are being added or retired.
        /// </summary>
        public IReadOnlyList<PanelResultDelivery> FinishedDeliveries => _finishedDeliveries.Values.ToArray();
        /// <summary>
        /// True while any ordinary or panel result awaits preparation or any event-driven delivery
        /// is incomplete. RunSelectedPanelDebugAsync refuses to start while this holds.
        /// </summary>
        public bool HasUnresolvedFinishedTests =>
            !_unpreparedFinishedTests.IsEmpty || !_unpreparedFinishedPanels.IsEmpty ||
            _finishedDeliveries.Values.Any(delivery => !delivery.IsComplete);

        /// <summary>
        /// Ordinary counterpart of OnPanelTestFinished. It ignores ids already completed or already
        /// turned into a delivery, and stores the result as pending before preparation so a failure
        /// leaves it available for retry.
        /// </summary>
        private void OnTestFinished(FinishedTestResult result)
        {
            if (_completedFinishedTests.ContainsKey(result.ExecutionId) ||
                _finishedDeliveries.ContainsKey(result.ExecutionId))
                return;
            _unpreparedFinishedTests.TryAdd(result.ExecutionId, result);
            try { PrepareFinishedTest(result); }
            catch (Exception ex)
            {
                GlobalStatus = "Finished test preparation requires attention: " + ex.Message;
                Serilog.Log.Error(ex, "Finished test evidence retained for {ExecutionId}", result.ExecutionId);
            }
        }
        /// <summary>
        /// Replays every pending result through the original handlers, panels first, so their
        /// duplicate checks still apply. ToArray snapshots each map first, because the handlers
        /// remove entries during the loop.
        /// </summary>
        public void RetryFinishedTestPreparation()
        {
            foreach (var pending in _unpreparedFinishedPanels.Values.ToArray())
                OnPanelTestFinished(pending.Scan, pending.Result);
            foreach (var pending in _unpreparedFinishedTests.Values.ToArray()) OnTestFinished(pending);
        }

        /// <summary>
        /// Same flow as PrepareFinishedPanel for a single-nest result. The metadata lookup throws
        /// when nothing was captured for this execution id and nest. This path counts units with
        /// CountPanelUnit directly, so no debug filter applies, and it prints with the tester
        /// frozen in the metadata.
        /// </summary>
        private void PrepareFinishedTest(FinishedTestResult result)
        {
            PanelUploadMetadata metadata = _completionMetadata[(result.ExecutionId, result.Nest)];
            PanelUpload upload = PanelUploadFactory.Create(result, metadata.Tester);
            var reportRun = result.CreateReportRun();
            var printMode = SettingsManager.Instance.TestRunPrintMode;
            bool printError = SettingsManager.Instance.PrinterSettings?.PrintErrorNode ?? false;
            var delivery = new PanelResultDelivery(upload, CommitPanelAsync, CountPanelUnit,
                units => PrintFinishedReport(reportRun, metadata.Tester, printMode, printError));
            if (!_finishedDeliveries.TryAdd(result.ExecutionId, delivery))
            {
                return;
            }

            _unpreparedFinishedTests.TryRemove(result.ExecutionId, out _);
            _completionMetadata.TryRemove((result.ExecutionId, result.Nest), out _);
            _ = RetryFinishedTestAsync(delivery.Upload.ExecutionId);
        }
        /// <summary>
        /// Generates a report for the finished run and prints it only when the report is not empty.
        /// </summary>
        private void PrintFinishedReport(ITETestRun run, ITesterDefinition tester, TestRunPrintMode mode,
            bool printError)
        {
            TestExecReport report = TestRunReportUtilities.GenerateTestRunReport(run, mode, tester, printError);
            if (!report.IsEmpty) PrinterService.Print(report.Text);
        }
        /// <summary>
        /// Does nothing until the delivery is complete. The id is marked completed before the
        /// delivery is removed, so a concurrent event or retry always finds the id in one of the
        /// two maps and is ignored.
        /// </summary>
        private void RetireFinishedDelivery(PanelResultDelivery delivery)
        {
            if (!delivery.IsComplete) return;
            _completedFinishedTests.TryAdd(delivery.Upload.ExecutionId, 0);
            _finishedDeliveries.TryRemove(delivery.Upload.ExecutionId, out _);
        }
        /// <summary>
        /// Retries delivery for one event-driven result. A completed id returns at once. An id that
        /// is neither completed nor pending makes the task fault with KeyNotFoundException, because
        /// the lookup sits outside the try. A failed delivery stays in _finishedDeliveries and is
        /// reported through GlobalStatus.
        /// </summary>
        public async Task RetryFinishedTestAsync(Guid executionId)
        {
            if (_completedFinishedTests.ContainsKey(executionId)) return;
            PanelResultDelivery delivery = _finishedDeliveries[executionId];
            try
            {
                await delivery.DeliverAsync();
                RetireFinishedDelivery(delivery);
                UpdateResultDeliveryStatus();
            }
            catch (Exception ex)
            {
                GlobalStatus = "Finished test delivery requires attention: " + ex.Message;
                Serilog.Log.Error(ex, "Finished test delivery retained for {ExecutionId}", executionId);
            }
        }
        /// <summary>
        /// Reports the first manager's script, and null when no managers exist. The managers
        /// normally share a script, since LoadScript applies the same id to all of them.
        /// </summary>
        public Script LoadedScript => TestManagers.Count > 0 ? TestManagers[0].ScriptToRun : null;
        public List<TestManager> TestManagers { get; private set; }
        /// <summary>
        /// Explicit interface view over the same list, so callers of ITestManagerService see the
        /// managers as ITestManager.
        /// </summary>
        IEnumerable<ITestManager> ITestManagerService.TestManagers => TestManagers;

        public int NestCount => TestManagers?.Count ?? 0;
        public TestManagerMode TestManagerMode { get; set; }

        public bool IsBusy
        {
            get => _isbusy;
            set => SetProperty(ref _isbusy, value);
        }

        public string GlobalStatus
        {
            get => _globalStatus;
            set => SetProperty(ref _globalStatus, value);
        }

        public IPrinterService PrinterService { get; }
        public IStatisticsService StatisticsService { get; }
        public MultiTestScriptStatusService MultiStatusReporterService { get; }
        public BlockingCollection<TestRun> TestRunsCollection { get; set; }

        /// <summary>
        /// Captures SynchronizationContext.Current, which is null when the service is built outside
        /// a context such as a UI thread. The default mode is MultipleNest, and lighting starts out
        /// per nest rather than shared.
        /// </summary>
        public TestManagerService(IPrinterService printerService,
            IStatisticsService statisticsService)
        {
            _ownerContext = SynchronizationContext.Current;
            TestManagerMode = TestManagerMode.MultipleNest;
            TestManagers = new List<TestManager>();
            MultiStatusReporterService = new MultiTestScriptStatusService();

            PrinterService = printerService;
            StatisticsService = statisticsService;

            SetSharedLighting(false);

            _testNotifications = new HashSet<ITestNotification>();

            TestRunsCollection = new BlockingCollection<TestRun>();
        }

        /// <summary>
        /// Adding an instance that is already registered leaves the set unchanged but still logs
        /// the call.
        /// </summary>
        public void AddNotification(ITestNotification testNotification)
        {
            _testNotifications.Add(testNotification);
            Serilog.Log.Verbose("added TestManager notification of type: {Type}", testNotification.GetType());
        }

        /// <summary>
        /// Logs only when the instance was actually registered, and returns whether it was.
        /// </summary>
        public bool RemoveNotification(ITestNotification testNotification)
        {
            var removed = _testNotifications.Remove(testNotification);
            if (removed)
            {
                Serilog.Log.Verbose("removed TestManager notification of type: {Type}", testNotification.GetType());
            }

            return removed;
        }

        /// <summary>
        /// Returns the first registered notification assignable to the type, subclasses included,
        /// or null. When several match, which one is returned follows set enumeration order.
        /// </summary>
        public TTestNotification GetNotification<TTestNotification>()
            where TTestNotification : class, ITestNotification
        {
            return _testNotifications.FirstOrDefault(x => x is TTestNotification) as TTestNotification;
        }

        /// <summary>
        /// Only the upper bound is checked here. A negative index still fails, through the list
        /// indexer's own ArgumentOutOfRangeException.
        /// </summary>
        public string GetSerialCode(int nestIndex)
        {
            if (nestIndex >= TestManagers.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(nestIndex), nestIndex,
                    $"Invalid nest index {nestIndex}. Range: [0, {TestManagers.Count - 1}].");
            }

            return TestManagers[nestIndex].SerialCode;
        }
        public Task<bool> LoadScriptAsync(Script script, bool keepBreakpointData = false,
            bool keepIsExpandedData = false)
        {
            ArgumentNullException.ThrowIfNull(script);
            return LoadScriptAsync(script.Id, keepBreakpointData, keepIsExpandedData);
        }
        /// <summary>
        /// Reloads the model id stored in settings through the synchronous LoadScript. Nothing
        /// happens when no id is stored.
        /// </summary>
        public void RestoreLastLoadedScript()
        {
            var id = SettingsManager.Instance.GetLastLoadedModelId();
            if (id != null)
            {
                LoadScript(id.Value);
            }
        }
        /// <summary>
        /// Loads the script into every manager in parallel on the thread pool. One failure makes
        /// the whole call return false, but managers whose load succeeded keep the new script.
        /// IsBusy is cleared in every case.
        /// </summary>
        public async Task<bool> LoadScriptAsync(int scriptId, bool keepBreakpointData = false,
            bool keepIsExpandedData = false)
        {
            IsBusy = true;
            var tasks = new List<Task>();
            try
            {
                foreach (var testManager in TestManagers)
                {
                    tasks.Add(Task.Run(() =>
                    {
                        testManager.LoadScript(scriptId, keepBreakpointData, keepIsExpandedData);
                    }));
                }

                await Task.WhenAll(tasks);
                return true;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Unable to load script");
                return false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Synchronous variant. It stops at the first manager that throws, so later managers keep
        /// their previous script. It clears IsBusy on exit but never sets it.
        /// </summary>
        public bool LoadScript(int scriptId, bool keepBreakpointData = false, bool keepIsExpandedData = false)
        {
            try
            {
                foreach (var testManager in TestManagers)
                {
                    testManager.LoadScript(scriptId, keepBreakpointData, keepIsExpandedData);
                }

                return true;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Unable to load script");
                return false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        [Obsolete(
            "Use CreateExplicitTestManagers with a factory returning a new IExplicitTestMethods owner for each nest.")]
        public void CreateTestManagers(int nestCount, Type? explicitTestMethodsType = null)
        {
            CreateManagers(nestCount, nest => new TestManager(nest, explicitTestMethodsType,
                testLogger: null, multiScriptStatusReporter: MultiStatusReporterService));
        }

        /// <summary>
        /// A nest count of zero is accepted and leaves the manager list empty. With no factory,
        /// each nest gets its own TestMethodsBase instance.
        /// </summary>
        public void CreateExplicitTestManagers(int nestCount,
            Func<int, IExplicitTestMethods>? methodsFactory = null)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(nestCount);
            CreateManagers(nestCount, nest =>
                TestManager.Create(nest, CreateMethods(nest, methodsFactory),
                    testLogger: null,
                    multiScriptStatusReporter: MultiStatusReporterService));
        }
        /// <summary>
        /// A factory that returns null is reported as an error instead of being passed on to the
        /// manager.
        /// </summary>
        private IExplicitTestMethods CreateMethods(int nest, Func<int, IExplicitTestMethods>? factory)
        {
            if (factory is null) return new TestMethodsBase();
            return factory(nest) ?? throw new InvalidOperationException("The method factory returned no owner.");
        }
        /// <summary>
        /// Each manager is created with its list position as its nest number. Other methods rely on
        /// this when they index TestManagers by nest. The status reporter is sized before the
        /// managers are built. The two sequence handlers added here have empty bodies.
        /// </summary>
        private void CreateManagers(int nestCount, Func<int, TestManager> factory)
        {
            TestManagers?.Clear();

            MultiStatusReporterService.Initialize(nestCount);

            for (int i = 0; i < nestCount; i++)
            {
                var manager = factory(i);
                TestManagers.Add(manager);
                EnsureCompletionSubscription(manager);
                manager.EventSequenceStart += TestManager_EventSequenceStart;
                manager.EventSequenceEnd += TestManager_EventSequenceEnd;
            }
        }

        public void SetAllNestStatus(string status)
        {
            foreach (var testManager in TestManagers)
            {
                testManager.NestStatus = status;
            }

            GlobalStatus = status;
        }

        /// <summary>
        /// GlobalStatus is updated even when the nest index is out of range. Only the per-nest
        /// status is skipped then.
        /// </summary>
        public void SetSingleNestStatus(int nest, string status)
        {
            GlobalStatus = status;
            if (nest >= TestManagers.Count)
            {
                return;
            }

            TestManagers[nest].NestStatus = status;
        }

        public void SetSingleNestSerialCode(int nest, string serialCode)
        {
            if (nest >= TestManagers.Count)
            {
                return;
            }

            Serilog.Log.Verbose("Setting serial code at nest '{Nest}': {Code}", nest, serialCode);
            TestManagers[nest].SerialCode = serialCode;
        }

        /// <summary>
        /// Returns an empty string for an out-of-range nest instead of throwing.
        /// </summary>
        public string GetSingleNestStatus(int nest)
        {
            if (nest >= TestManagers.Count)
            {
                return string.Empty;
            }

            return TestManagers[nest].NestStatus;
        }

        public string GetAllNestStatus()
        {
            return GlobalStatus;
        }

        /// <summary>
        /// Runs the start on the owner context. When already on that context, or when none was
        /// captured, it runs inline. Otherwise the work is posted, and the outcome is sent through
        /// a TaskCompletionSource. RunContinuationsAsynchronously keeps the caller's continuation
        /// from running inside SetResult on the owner context, and the catch forwards failures,
        /// because the posted async lambda has no caller to observe them.
        /// </summary>
        public Task StartStateMachineTestAsync(IStateMachine stateMachine, int nest)
        {
            if (_ownerContext is null || ReferenceEquals(_ownerContext, SynchronizationContext.Current))
            {
                return StartStateMachineTestCoreAsync(stateMachine, nest);
            }

            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _ownerContext.Post(async _ =>
            {
                try
                {
                    await StartStateMachineTestCoreAsync(stateMachine, nest);
                    completion.SetResult();
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            }, null);
            return completion.Task;
        }
        /// <summary>
        /// Any mode other than the two single-nest modes is treated as all-nest. The panel path is
        /// tried first and returns when it handled the request. Otherwise notifications may cancel
        /// the start: for example, in MultipleNest mode a cancel shows the description on the given
        /// nest and reports TestFinished(false) for the whole machine.
        /// </summary>
        private async Task StartStateMachineTestCoreAsync(IStateMachine stateMachine, int nest)
        {
            bool isAllNests = TestManagerMode is not (TestManagerMode.SingleNestDefault or TestManagerMode.SingleNestIndividualTestStand);

            var nests = isAllNests
                ? TestManagers.Select(manager => manager.Nest).ToArray() : [nest];
            if (await TryStartPanelsAsync(nests, stateMachine, isAllNests)) return;
            var cancelEvent = await ExecuteNotifications(nest);

            if (cancelEvent.Cancel)
            {
                Serilog.Log.Error("Test was canceled for nest {Nest}", nest);
                await NotifySequenceCancelledNestAsync(nest, cancelEvent.Description);

                if (isAllNests) stateMachine?.TestFinished(false);
                else stateMachine?.TestFinishedInNest(false, (byte)nest);
                return;
            }

            if (TestManagerMode is TestManagerMode.SingleNestDefault or TestManagerMode.SingleNestIndividualTestStand)
            {
                await StartNestAsync(nest, stateMachine);
                return;
            }

            await StartAllNestsAsync(stateMachine);
        }

        /// <summary>
        /// Runs each notification on the thread pool, using OnNestStarting in single-nest modes and
        /// OnAllNestsStarting otherwise, and stops at the first cancel. Unlike
        /// RunOnStartingNotifications, a throwing notification propagates to the caller.
        /// </summary>
        private async Task<TestCancelEventArgs> ExecuteNotifications(int nest)
        {
            var cancelEvent = new TestCancelEventArgs();
            foreach (var notification in _testNotifications)
            {
                switch (TestManagerMode)
                {
                    case TestManagerMode.SingleNestDefault:
                    case TestManagerMode.SingleNestIndividualTestStand:
                        await Task.Run(() => notification.OnNestStarting(nest, cancelEvent));
                        break;
                    default:
                        await Task.Run(() => notification.OnAllNestsStarting(cancelEvent));
                        break;
                }

                if (cancelEvent.Cancel)
                {
                    break;
                }
            }

            return cancelEvent;
        }

        /// <summary>
        /// Per-nest start check used by manual and panel paths. A notification that throws is
        /// logged and turned into a cancel carrying Resource.StatusFAIL, so an error blocks the
        /// start instead of being ignored.
        /// </summary>
        private async Task<TestCancelEventArgs> RunOnStartingNotifications(int nest)
        {
            var cancelEvent = new TestCancelEventArgs();
            foreach (var notification in _testNotifications)
            {
                try
                {
                    await Task.Run(() => notification.OnNestStarting(nest, cancelEvent));
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error while notifying object in start");
                    cancelEvent.SetCancel(Resource.StatusFAIL);
                }

                if (cancelEvent.Cancel)
                {
                    break;
                }
            }

            return cancelEvent;
        }

        /// <summary>
        /// Every notification is informed, even when an earlier one throws. Failures and null
        /// entries are logged and skipped.
        /// </summary>
        private async Task RunOnFinishedNotifications(int nest, bool result)
        {
            Serilog.Log.Information("Running {Count} OnNestFinished notification(s) for nestIndex: {NestIndex} with result: {Result}",
                _testNotifications.Count, nest, result);
            
            foreach (var notification in _testNotifications)
            {
                if (notification is null)
                {
                    Serilog.Log.Error("Cannot process a null {NameOf}, in list: {@List}", nameof(ITestNotification), _testNotifications);
                    continue;
                }

                try
                {
                    await Task.Run(() => notification.OnNestFinished(nest, result));
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error while notifying object at finished object: {Name}", notification.GetType().Name);
                }
            }

            Serilog.Log.Information("Finishe OnNestFinished notification(s) for nestIndex: {NestIndex}", nest);
        }

        /// <summary>
        /// Asks each manager to clear its breakpoint data. Nothing happens when there are no
        /// managers.
        /// </summary>
        public void CleanBreakpointData()
        {
            if (!TestManagers.Any())
            {
                return;
            }

            foreach (var testManager in TestManagers)
            {
                testManager.CleanBreakpointData();
            }
        }

        /// <summary>
        /// Shows the cancel reason on the nest for delayMs milliseconds (1500 by default) and then
        /// restores the previous text. Because SetSingleNestStatus also writes GlobalStatus, the
        /// global status ends as the nest's old status.
        /// </summary>
        private async Task NotifySequenceCancelledNestAsync(int nest, string description, int delayMs = 1500)
        {
            var old = GetSingleNestStatus(nest);
            Serilog.Log.Error("Test was cancelled: {Desc}", description);
            SetSingleNestStatus(nest, description);
            await Task.Delay(delayMs);
            SetSingleNestStatus(nest, old);
        }
        /// <summary>
        /// Only Start and Debug need preparation, and a paused manager is continuing an existing
        /// run. When a start notification cancels, it shows the reason and returns false.
        /// </summary>
        private async Task<bool> PrepareManualRunAsync(
            TestManager manager, ScriptOperation operation)
        {
            if (operation is not (ScriptOperation.Start or ScriptOperation.Debug) ||
                manager.Status == ScriptRunnerStatus.Paused)
            {
                return true;
            }

            await manager.PrepareOrdinaryRunAsync(true,
                SettingsManager.Instance.KeepIsExpandedData);
            var cancel = await RunOnStartingNotifications(manager.Nest);
            if (!cancel.Cancel)
            {
                return true;
            }

            Serilog.Log.Error("Test was canceled");
            await NotifySequenceCancelledNestAsync(manager.Nest, cancel.Description);
            return false;
        }

        [Obsolete("Use RunPanelDebugAsync. Finished debug tests now use normal database delivery.")]
        public Task<PanelResult> RunSerialFreePanelAsync(int index, int unitCount)
            => RunPanelDebugAsync(index, unitCount);
        /// <summary>
        /// Runs a panel debug on one physical nest. unitCount must be between 1 and 1024, and
        /// serialCodes, when given, must hold exactly one entry per unit. The finally discards the
        /// prepared run whether RunPanelAsync succeeded or threw.
        /// </summary>
        public async Task<PanelResult> RunPanelDebugAsync(
            int index, int unitCount, IReadOnlyList<string>? serialCodes = null)
        {
            if (index < 0 || index >= TestManagers.Count) throw new ArgumentOutOfRangeException(nameof(index));
            if (unitCount is <= 0 or > 1024)
                throw new ArgumentOutOfRangeException(nameof(unitCount), "Choose a supported VirtualNest count.");
            if (serialCodes is not null && serialCodes.Count != unitCount)
                throw new ArgumentException("Supply one optional serial per logical unit.", nameof(serialCodes));
            if (IsBusy) throw new InvalidOperationException("The tester is busy.");

            var manager = TestManagers[index];
            IsBusy = true;
            try
            {
                EnsureCompletionSubscription(manager);
                await manager.PrepareNewRunAsync(true,
                    SettingsManager.Instance.KeepIsExpandedData);
                // With no configured factory the plan stays null. PrepareConfiguredDebug then uses
                // PreparePanel or ConfigurePanelDebug instead of BeginPanel. A factory that
                // returns null is an error.
                var plan = _panelPlanFactory is null
                    ? null
                    : _panelPlanFactory(manager) ?? throw new InvalidOperationException(
                        "The configured panel plan factory returned null.");
                PrepareConfiguredDebug(manager, unitCount, plan, serialCodes);
                // Pending scans held by any IScriptChangerService notification are cleared before
                // the debug run starts.
                foreach (var service in _testNotifications.OfType<IScriptChangerService>())
                {
                    service.ClearPendingScans();
                }
                SetSingleNestStatus(index, "Panel debug");
                var result = await manager.RunPanelAsync();
                SetSingleNestStatus(index, $"Panel debug finished with {result.VirtualNests.Count} results");
                return result;
            }
            finally
            {
                manager.DiscardPreparedRun();
                IsBusy = false;
            }
        }
        /// <summary>
        /// Like PrepareManualRunAsync, but also prepares for the step operations. On a cancel it
        /// clears IsBusy itself before returning false.
        /// </summary>
        private async Task<bool> PrepareManualOperationAsync(
            TestManager manager, ScriptOperation operation)
        {
            if (operation is not (ScriptOperation.Start or ScriptOperation.Debug or
                    ScriptOperation.StepInto or ScriptOperation.StepOut or ScriptOperation.StepOver) ||
                manager.Status == ScriptRunnerStatus.Paused)
                return true;
            await manager.PrepareOrdinaryRunAsync(true,
                SettingsManager.Instance.KeepIsExpandedData);
            var cancel = await RunOnStartingNotifications(manager.Nest);
            if (!cancel.Cancel) return true;
            Serilog.Log.Error("Test was canceled");
            await NotifySequenceCancelledNestAsync(manager.Nest, cancel.Description);
            IsBusy = false;
            return false;
        }
        /// <summary>
        /// A manual run that reports finished must have produced LastRun. Otherwise it throws, and
        /// ScriptCommand logs the error.
        /// </summary>
        private async Task CompleteManualRunAsync(TestManager manager)
        {
            var testRun = manager.LastRun ?? throw new InvalidOperationException(
                $"Test manager nest '{manager.Nest}' has not finished properly.");
            await RunOnFinishedNotifications(manager.Nest, testRun.Passed);
        }
        /// <summary>
        /// Applies one manual operation to a nest. Panel nests are handled by TryPanelCommandAsync
        /// first. Whether the manager was in a synchronized run is read before the operation. For
        /// such managers, finished notifications and clearing IsBusy are skipped here. Debug never
        /// marks the run finished, and Cancel always does.
        /// </summary>
        public async Task ScriptCommand(int index, ScriptOperation operation)
        {
            if (index >= TestManagers.Count)
            {
                throw new InvalidOperationException(
                    $"Test Manager index is out of bounds. Count: {TestManagers.Count}. Index: {index}.");
            }
            if (await TryPanelCommandAsync(index, operation)) return;
            IsBusy = true;
            var manager = TestManagers[index];
            var isSyncronized = manager.InSyncronizedRun;
            try
            {
                var finished = false;
                
                if (!await PrepareManualOperationAsync(manager, operation)) return;
                
                switch (operation)
                {
                    case ScriptOperation.Start:
                        SetLightingThemeNest(ChromaPresetType.Running, index);
                        finished = await Task.Run(manager.StartOrContinueRun);
                        break;
                    case ScriptOperation.Debug:
                        await Task.Run(manager.DebugScript);
                        break;
                    case ScriptOperation.StepInto:
                        finished = await Task.Run(manager.StepInto);
                        break;
                    case ScriptOperation.StepOut:
                        finished = await Task.Run(manager.StepOut);
                        break;
                    case ScriptOperation.StepOver:
                        finished = await Task.Run(manager.StepOver);
                        break;
                    case ScriptOperation.Cancel:
                        await Task.Run(manager.CancelBlocking);
                        finished = true;
                        break;
                    default:
                        throw new InvalidOperationException($"Script operation '{operation}' is not supported.");
                }

                if (!isSyncronized && finished)
                {
                    await CompleteManualRunAsync(manager);
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Could not apply script manual operation");
            }
            finally
            {
                manager.DiscardPreparedRun();
                if (!isSyncronized)
                {
                    IsBusy = false;
                }
            }
        }
        /// <summary>
        /// Runs one nest through a synchronization of one contributor. StartSyncRun and the wait
        /// share a thread-pool task so the caller's thread is never blocked. An out-of-range index
        /// reports failure to the state machine and then throws. Any later failure reports failure
        /// for the nest. The prepared run is discarded and IsBusy cleared in every case.
        /// </summary>
        public async Task StartNestAsync(int index, IStateMachine? stateMachine)
        {
            if (index >= TestManagers.Count)
            {
                Serilog.Log.Error(
                    "Cannot run a non-existent nestIndex: {Index} nestCount: {Count}", index, TestManagers.Count);
                stateMachine?.TestFinishedInNest(false);
                
                throw new IndexOutOfRangeException(
                    $"Test Manager index is out of bounds. Count: {TestManagers.Count}. Index: {index}.");
            }
            if (await TryStartPanelsAsync([index], stateMachine, false)) return;

            Serilog.Log.Information("Starting test for nest {NestIndex}", index);

            IsBusy = true;
            SetLightingThemeNest(ChromaPresetType.Running, index);
            var manager = TestManagers[index];

            try
            {
                var syncManager = new TestManagerSynchronizationManager();
                syncManager.StartNewSynchronization(1);
                await manager.PrepareOrdinaryRunAsync(true, SettingsManager.Instance.KeepIsExpandedData);

                await Task.Run(() =>
                {
                    manager.StartSyncRun(syncManager);
                    syncManager.Wait();
                });

                Serilog.Log.Information("Test finished for nest {NestIndex}", index);
                var testRun = manager.LastRun;
                
                if (testRun is null)
                {
                    throw new InvalidOperationException(
                        $"Test manager nest '{manager.Nest}' has not finished properly.");
                }

                SetLightingThemeNest(testRun.Passed ? ChromaPresetType.Passed : ChromaPresetType.Failed, index);
                await RunOnFinishedNotifications(manager.Nest, testRun.Passed);
                stateMachine?.TestFinishedInNest(testRun.Passed, (byte)manager.Nest);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Could not run nest with index {Nest}.", manager.Nest);
                stateMachine?.TestFinishedInNest(false, (byte)manager.Nest);
            }
            finally
            {
                manager.DiscardPreparedRun();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Checks every manager for idleness and prepares them one after another before any of them
        /// starts, so one busy nest aborts the launch before anything runs. All managers then start
        /// in parallel against one synchronization sized to the manager count, and the wait runs as
        /// an extra task. A notification that throws during OnAllNestsFinished lands in the catch,
        /// so the state machine receives false.
        /// </summary>
        public async Task StartAllNestsAsync(IStateMachine stateMachine)
        {
            if (await TryStartPanelsAsync(
                    TestManagers.Select(manager => manager.Nest).ToArray(), stateMachine, true)) return;
            IsBusy = true;

            try
            {
                SetLightingThemeAllNests(ChromaPresetType.Running);

                var syncManager = new TestManagerSynchronizationManager();
                syncManager.StartNewSynchronization(TestManagers.Count);
                foreach (var manager in TestManagers)
                {
                    var status = manager.Status;
                    if (status is ScriptRunnerStatus.Running or ScriptRunnerStatus.Paused || manager.IsBusy)
                        throw new InvalidOperationException("A synchronized contributor is already active.");
                    await manager.PrepareOrdinaryRunAsync(true, SettingsManager.Instance.KeepIsExpandedData);
                }
                var tasks = TestManagers.Select(manager => Task.Run(() =>
                {
                    Serilog.Log.Verbose("Started Manager in Thread {Thread}", Environment.CurrentManagedThreadId);
                    manager.StartSyncRun(syncManager);
                })).ToList();

                Serilog.Log.Information("Starting test for {Count} manager(s)", TestManagers.Count);
                tasks.Add(Task.Run(syncManager.Wait));
                
                await Task.WhenAll(tasks);
                Serilog.Log.Information("All tests finished for {Count} manager(s)", TestManagers.Count);

                var results = TestManagers.Select(x => x.LastRun);
                
                if (results.Any(tr => tr is null))
                {
                    throw new InvalidOperationException("At least one test manager nest has not finished properly.");
                }

                var result = results.All(x => x.Passed);
                SetLightingThemeAllNests(result ? ChromaPresetType.Passed : ChromaPresetType.Failed);

                Serilog.Log.Information("Invoking {Count} notification(s)", _testNotifications.Count);
                foreach (var notification in _testNotifications)
                {
                    await notification.OnAllNestsFinished(result);
                }

                Serilog.Log.Information("Finished Invoking test notification(s)");
                
                Serilog.Log.Information("Send sm testFinished signal with result: {Result}", result);
                stateMachine.TestFinished(result);
                Serilog.Log.Information("Finished sending sm testFinished signal, test is done?");
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Could not run all nests.");
                stateMachine.TestFinished(false);
            }
            finally
            {
                foreach (var manager in TestManagers) manager.DiscardPreparedRun();
                IsBusy = false;
            }
        }

        [Obsolete("Finished results are delivered through manager completion events; mutable queue injection is unsupported.")]
        public void UploadResultTasks() => throw new NotSupportedException("Use finished-result completion and recovery.");

        /// <summary>
        /// Fills empty tester fields with the TesterSettings defaults and trims them to their
        /// length limits before building the definition. When settings are absent, a new
        /// TesterSettings instance supplies the defaults.
        /// </summary>
        private static ITesterDefinition GetTesterDefinitionFromSettings()
        {
            var settings = SettingsManager.Instance.TesterSettings;
            settings ??= new TesterSettings();

            if (string.IsNullOrEmpty(settings.Name))
            {
                settings.Name = TesterSettings.DefaultTesterName;
            }

            if (string.IsNullOrEmpty(settings.ProductionLine))
            {
                settings.ProductionLine = TesterSettings.DefaultProductionLine;
            }

            if (string.IsNullOrEmpty(settings.SerialNumber))
            {
                settings.SerialNumber = TesterSettings.DefaultSerialNumber;
            }

            ValidateTesterSettingsLength(ref settings);

            var (testerName, serialNumber, productionLine) = settings;

            return new CommonModels.TestRuns.TesterDefinition(testerName, serialNumber, productionLine);
        }

        /// <summary>
        /// Cuts the name to 100 characters, the serial number to 50 and the production line to 20,
        /// logging an error for each field that was cut. For example, a 120-character name keeps
        /// its first 100 characters.
        /// </summary>
        private static void ValidateTesterSettingsLength(ref TesterSettings testerSettings)
        {
            if (testerSettings.Name.Length > 100)
            {
                testerSettings.Name = testerSettings.Name.Substring(0, 100);
                Serilog.Log.Error("Tester name has been cut to its max allowed length {MaxLength}.", 100);
            }

            if (testerSettings.SerialNumber.Length > 50)
            {
                testerSettings.SerialNumber = testerSettings.SerialNumber.Substring(0, 50);
                Serilog.Log.Error("Tester serial number has been cut to its max allowed length {MaxLength}.", 50);
            }

            if (testerSettings.ProductionLine.Length > 20)
            {
                testerSettings.ProductionLine = testerSettings.ProductionLine.Substring(0, 20);
                Serilog.Log.Error("Tester production line has been cut to its max allowed length {MaxLength}.", 20);
            }
        }

        /// <summary>
        /// Single-nest modes reset only the given nest. Every other mode resets all nests, since
        /// their units are handled together.
        /// </summary>
        public void ClearDataUnitRemoved(int nest)
        {
            switch (TestManagerMode)
            {
                case TestManagerMode.SingleNestDefault:
                case TestManagerMode.SingleNestIndividualTestStand:
                    ClearDataUnitRemovedSingleNest(nest);
                    break;
                default:
                    ClearDataUnitRemovedAllNest();
                    break;
            }
        }

        public void ClearDataOnInitialize()
        {
            ClearDataUnitRemovedAllNest();
        }

        private void ClearDataUnitRemovedAllNest()
        {
            foreach (var testManager in TestManagers)
            {
                ClearDataUnitRemovedSingleNest(testManager.Nest);
            }
        }

        /// <summary>
        /// Resets a removed unit's nest: the runner goes back to Ready with zero progress and the
        /// serial code is cleared. Lighting goes to index 0 when lighting is shared, and in every
        /// mode except SingleNestDefault. Out-of-range nests are ignored.
        /// </summary>
        private void ClearDataUnitRemovedSingleNest(int nest)
        {
            if (nest >= TestManagers.Count)
            {
                return;
            }

            var useSharedLighting = _isSharedLighting || TestManagerMode is not TestManagerMode.SingleNestDefault;
            SetLightingUnitRemoved(useSharedLighting ? 0 : nest);
            TestManagers[nest].SetStatusAndProgress(ScriptRunnerStatus.Ready, 0);
            TestManagers[nest].SerialCode = string.Empty;
        }

        public void SetSharedLighting(bool isShared)
        {
            _isSharedLighting = isShared;
        }

        /// <summary>
        /// While any manager is busy the nest shows Running instead of NoUnit.
        /// </summary>
        private void SetLightingUnitRemoved(int nest)
        {
            var presetType = TestManagers.Any(x => x.IsBusy)
                ? ChromaPresetType.Running
                : ChromaPresetType.NoUnit;

            SetLightingThemeNest(presetType, nest);
        }

        private void TestManager_EventSequenceEnd(object context)
        {
        }

        private void TestManager_EventSequenceStart(object context)
        {
        }

        /// <summary>
        /// Requires every manager that has a model to report the same model id, ignoring managers
        /// without one, and then returns the first manager's provider. Zero models or several
        /// distinct ones throw.
        /// </summary>
        public ITEModelDataProvider GetModelProvider()
        {
            if (TestManagers == null || TestManagers.Count == 0)
            {
                throw new InvalidOperationException("Cannot get model provider. No test managers registered.");
            }

            var distinct = TestManagers
                .Select(s => s.ModelProvider?.Model?.Id)
                .Where(s => s != null)
                .Distinct()
                .Count();

            if (distinct != 1)
            {
                throw new InvalidOperationException(
                    $"More or less defined scripts in test manager model providers. Total models: {distinct}. Expected: 1.");
            }

            return TestManagers[0].ModelProvider;
        }

        /// <summary>
        /// In single-nest modes with shared lighting this returns without change. A missing
        /// lighting service is logged rather than thrown, so lighting never interrupts a test.
        /// </summary>
        private void SetLightingThemeNest(ChromaPresetType presetType, int nest)
        {
            if (TestManagerMode is TestManagerMode.SingleNestDefault or TestManagerMode.SingleNestIndividualTestStand)
            {
                if (_isSharedLighting)
                {
                    return;
                }
            }

            var lightingService =
                DeviceServiceManager.Instance.GetFirstAssignableService<ILightingService>();

            if (lightingService is null)
            {
                Serilog.Log.Error("Could not set theme. Lighting service not found.");
                return;
            }

            lightingService.SetLightingTheme(0, presetType, nest);
        }

        /// <summary>
        /// Whole-machine counterpart of SetLightingThemeNest, with the same shared-lighting and
        /// missing-service rules, but no nest argument.
        /// </summary>
        private void SetLightingThemeAllNests(ChromaPresetType presetType)
        {
            if (TestManagerMode is TestManagerMode.SingleNestDefault or TestManagerMode.SingleNestIndividualTestStand)
            {
                if (_isSharedLighting)
                {
                    return;
                }
            }

            var lightingService =
                DeviceServiceManager.Instance.GetFirstAssignableService<ILightingService>();

            if (lightingService is null)
            {
                Serilog.Log.Error("Could not set theme. Lighting service not found.");
                return;
            }

            lightingService.SetLightingTheme(0, presetType);
        }
        /// <summary>
        /// Builds fresh MySQL options from the connection string registered for the test-run
        /// database each time it is called.
        /// </summary>
        private static DbContextOptions CreatePanelOptions()
        {
            var builder = new DbContextOptionsBuilder<TestRunDbContext>();
            builder.UseMySQL(DatabaseConnectionsManager.Instance.GetConnectionString(
                TestRunDbContext.ConnSettingNameStr));
            return builder.Options;
        }
        /// <summary>
        /// Without a configured topology, the manager is configured with the given serials, or with
        /// unitCount null entries. With a topology, the debug count must equal its unit count and a
        /// script must be loaded. SerialCode is set to null before resolving and again after
        /// PreparePanel or BeginPanel, so the nest ends preparation with no serial code whatever
        /// those calls assign.
        /// </summary>
        private void PrepareConfiguredDebug(
            TestManager manager, int unitCount, PanelExecutionPlan? plan, IReadOnlyList<string>? serialCodes)
        {
            var topology = PanelScanConfiguration.FromSettings(SettingsManager.Instance, false);
            if (topology is null)
            {
                manager.ConfigurePanelDebug(serialCodes ?? new string[unitCount], plan);
                return;
            }
            if (topology.UnitCount != unitCount)
                throw new ArgumentException("Debug count must match app-testExecutive.panelExecution.unitCount.", nameof(unitCount));
            if (manager.ScriptToRun is null)
                throw new InvalidOperationException("Load a script before preparing panel debug execution.");
            manager.SerialCode = null;
            var scan = PanelScanResolver.ResolveDebug(
                topology.ForPhysicalNest(manager.Nest),
                manager.ScriptToRun.Id,
                Guid.NewGuid(),
                TestManagers.Select(item => item.Nest).ToArray(),
                serialCodes);
            if (plan is null)
            {
                manager.PreparePanel(scan);
                manager.SerialCode = null;
            }
            else
            {
                manager.BeginPanel(scan, plan, null);
                manager.SerialCode = null;
            }
        }

        /// <summary>
        /// Resolves operator-entered serials against the configured topology for one physical nest.
        /// Each call creates a new execution id, so resolving the same serials twice gives two
        /// distinct executions. The manager is found by its Nest value, and a missing nest throws.
        /// </summary>
        public ResolvedPanelScan ResolvePanelSerials(int nest, IReadOnlyList<string> serials)
        {
            ArgumentNullException.ThrowIfNull(serials);
            var manager = TestManagers.SingleOrDefault(item => item.Nest == nest) ??
                          throw new ArgumentOutOfRangeException(nameof(nest));
            if (manager.ScriptToRun is null)
                throw new InvalidOperationException("Load a script before preparing panel serials.");
            var topology = PanelScanConfiguration.FromSettings(SettingsManager.Instance, false) ??
                           throw new InvalidOperationException(
                               "Configure panel topology before preparing application panel serials.");
            return PanelScanResolver.ResolveExplicit(
                topology.ForPhysicalNest(nest), serials, manager.ScriptToRun.Id, Guid.NewGuid(),
                TestManagers.Select(item => item.Nest).ToArray());
        }

        /// <summary>
        /// Refuses panel launches until the panel result migration has been applied to the test-run
        /// database. It is virtual so a subclass can replace the check.
        /// </summary>
        protected virtual async Task ValidatePanelStorageAsync()
        {
            await using var context = new TestRunDbContext(CreatePanelOptions());
            var applied = await context.Database.GetAppliedMigrationsAsync();
            if (!applied.Contains("20261120225856_PanelResultPersistence"))
                throw new InvalidOperationException("Apply the panel result migration before enabling panel testing.");
        }

        /// <summary>
        /// Creates a new persistence service for every commit, so each delivery attempt uses its
        /// own context.
        /// </summary>
        protected virtual Task<PanelCommitResult> CommitPanelAsync(PanelUpload upload, CancellationToken token)
            => new PanelPersistenceService(CreatePanelOptions()).CreateTestRunsAsync(upload, token);
        public IReadOnlyList<PanelApplicationRun> PanelExecutions => _panelRuns.Values.ToArray();
        /// <summary>
        /// A run whose Delivery is still null, either still executing or failed, counts as
        /// unresolved just like an incomplete delivery.
        /// </summary>
        public bool HasUnresolvedPanels => _panelRuns.Values.Any(run => run.Delivery?.IsComplete != true);
        public bool PanelExecutionConfigured => _panelPlanFactory is not null;
        /// <summary>
        /// Can only change while no panel is active. It requires a statistics service that
        /// implements IPanelStatisticsService, because panel counts are keyed by execution id and
        /// unit so a retried delivery can be counted safely.
        /// </summary>
        public void ConfigurePanelExecution(
            Func<TestManager, PanelExecutionPlan> planFactory,
            PanelReportPolicy reportPolicy)
        {
            ArgumentNullException.ThrowIfNull(planFactory);
            if (!Enum.IsDefined(reportPolicy) || !_activePanels.IsEmpty)
                throw new InvalidOperationException("Choose a supported reporting policy while panels are idle.");
            if (StatisticsService is not IPanelStatisticsService)
                throw new InvalidOperationException(
                    "Panel testing requires retry-safe IPanelStatisticsService statistics.");
            _panelPlanFactory = planFactory;
            _panelReportPolicy = reportPolicy;
            _panelCommit = CommitPanelAsync;
        }

        /// <summary>
        /// Reads the scan assigned to the nest from the first registered ScriptChangerService.
        /// Returns null when no such service or no assignment exists.
        /// </summary>
        private ResolvedPanelScan? AssignedPanel(int nest)
            => GetNotification<ScriptChangerService>()?.PanelScans.GetAssigned(nest);

        /// <summary>
        /// A nest needs the panel path when panels are configured with a topology, a scan is
        /// assigned, the manager already holds a panel, or the script changer requires a scan. It
        /// also makes sure the nest's completion events are subscribed.
        /// </summary>
        public bool RequiresPanelStart(int nest)
        {
            if (nest < 0 || nest >= TestManagers.Count) throw new ArgumentOutOfRangeException(nameof(nest));
            EnsureCompletionSubscription(TestManagers[nest]);
            return (PanelExecutionConfigured &&
                    PanelScanConfiguration.FromSettings(SettingsManager.Instance, false) is not null) ||
                   AssignedPanel(nest) is not null || TestManagers[nest].Panel is not null ||
                   GetNotification<ScriptChangerService>()?.RequiresPanelScan(nest) == true;
        }

        /// <summary>
        /// Debug panel executions are handled separately. Without an active run, a nest that does
        /// not need panels falls back to the ordinary path. Step and debug operations are rejected.
        /// Cancel with nothing active does nothing, and any other operation starts a panel. On an
        /// active run, Cancel cancels it and any other remaining operation resumes it.
        /// </summary>
        private async Task<bool> TryPanelCommandAsync(int nest, ScriptOperation operation)
        {
            if (TestManagers[nest].Panel?.IsDebugExecution == true)
            {
                ApplyDebugPanelCommand(TestManagers[nest], operation);
                return true;
            }
            var hasActive = _activePanels.TryGetValue(nest, out var run);
            if (!hasActive && !RequiresPanelStart(nest)) return false;
            if (operation is ScriptOperation.Debug or ScriptOperation.StepInto or ScriptOperation.StepOut or ScriptOperation.StepOver)
                throw new NotSupportedException("Panel step and debug operations are unsupported.");
            if (!hasActive && operation == ScriptOperation.Cancel) return true;
            if (!hasActive)
                return await TryStartPanelsAsync([nest], null, false);
            if (operation == ScriptOperation.Cancel) run!.Cancel(); else run!.Resume();
            return true;
        }
        /// <summary>
        /// Cancel works in any debug mode. Selected VirtualNest sessions pass the operation through
        /// after the access check. A whole-panel debug run accepts only Start, and only to continue
        /// a paused run.
        /// </summary>
        private void ApplyDebugPanelCommand(TestManager manager, ScriptOperation operation)
        {
            if (operation == ScriptOperation.Cancel) { CancelDebugPanel(manager); return; }

            if (manager.IsSelectedDebug)
            {
                EnsureSelectedDebugAccess();
                ApplySelectedDebugOperation(manager, operation);
                return;
            }
            if (operation != ScriptOperation.Start) throw new NotSupportedException("Panel step and debug operations are unsupported.");
            if (manager.Status == ScriptRunnerStatus.Paused) manager.Continue();
            else throw new InvalidOperationException("Use Run panel to start a new execution.");
        }
        /// <summary>
        /// Single throws unless the prepared panel holds exactly one VirtualNest, the shape a
        /// selected debug session has.
        /// </summary>
        private static void ApplySelectedDebugOperation(TestManager manager, ScriptOperation operation) =>
            manager.ControlSelectedDebug(manager.Panel!.ExecutionId,
                manager.Panel.VirtualNests.Single().VirtualNestIndex, operation);

        /// <summary>
        /// A cancel is sent only while the manager is running or paused, so cancelling an idle
        /// debug nest does nothing.
        /// </summary>
        private void CancelDebugPanel(TestManager manager)
        {
            var status = manager.Status;
            if (status is not (ScriptRunnerStatus.Running or ScriptRunnerStatus.Paused)) return;
            manager.Cancel();
        }
        /// <summary>
        /// Debug panels pause their own manager. Application panels pause the run occupying the
        /// nest, and a nest with no run throws.
        /// </summary>
        public void PausePanel(int nest)
        {
            if (nest < 0 || nest >= TestManagers.Count) throw new ArgumentOutOfRangeException(nameof(nest));
            if (TestManagers[nest].Panel?.IsDebugExecution == true)
            {
                TestManagers[nest].Pause();
                return;
            }
            if (!_activePanels.TryGetValue(nest, out var run))
                throw new InvalidOperationException("No panel is running in this nest.");
            run.Pause();
        }
        /// <summary>
        /// Checks the launched scan against the scan assigned to the nest, when one is assigned.
        /// </summary>
        private void ValidateAssignedPanel(ResolvedPanelScan scan, int nest)
        {
            var assigned = AssignedPanel(nest);
            if (assigned is null) return;
            scan.ValidateCorrelation(assigned);
        }
        /// <summary>
        /// Registers an application panel run. Contributors are the distinct nests named by the
        /// scan's assignments, and each must match exactly one manager. Each contributor is checked
        /// against its assigned scan and for idleness, then prepared. The tester identity is frozen
        /// once and shared by every contributor's metadata. TryAdd guards against a concurrent
        /// launch of the same id, and the losing run is disposed.
        /// </summary>
        private async Task<PanelApplicationRun> PreparePanelAsync(ResolvedPanelScan scan)
        {
            if (_panelPlanFactory is null)
                throw new InvalidOperationException("Register panel plans before starting application panel execution.");
            if (_panelRuns.ContainsKey(scan.ExecutionId) || _completedPanelIds.ContainsKey(scan.ExecutionId))
                throw new InvalidOperationException("This panel execution was already launched; rescan for a retest.");
            var contributors = scan.Configuration.Assignments.Select(item => item.Nest).Distinct()
                .Select(nest => TestManagers.Single(manager => manager.Nest == nest)).ToArray();
            foreach (var manager in contributors)
            {
                ValidateAssignedPanel(scan, manager.Nest);
                if (_activePanels.ContainsKey(manager.Nest) || manager.IsBusy)
                    throw new InvalidOperationException("A panel contributor is already running.");
                await manager.PrepareNewRunAsync(true,
                    SettingsManager.Instance.KeepIsExpandedData);
            }
            var tester = GetTesterDefinitionFromSettings();
            PanelTester frozenTester = new(tester.Name, tester.SerialNumber, tester.ProductionLine);
            var metadata = contributors.Select(manager => new PanelUploadMetadata(manager.Nest,
                manager.ScriptToRun.Name, frozenTester)).ToArray();
            var run = new PanelApplicationRun(scan, contributors,
                _panelPlanFactory ?? (manager => manager.CreateFullScriptPanelPlan()), metadata);
            if (!_panelRuns.TryAdd(scan.ExecutionId, run))
            { run.Dispose(); throw new InvalidOperationException("This panel execution was already launched; rescan for a retest."); }
            foreach (var manager in contributors) _activePanels[manager.Nest] = run;
            return run;
        }
        /// <summary>
        /// Returns true whenever the request was handled, including a rejected start. With no
        /// assigned scan and no topology, panels already prepared on every nest are run directly.
        /// Otherwise configured panels are resolved. If still no scan exists but any nest requires
        /// one, the start is rejected. No scan at all returns false, and the caller takes the
        /// ordinary path.
        /// </summary>
        private async Task<bool> TryStartPanelsAsync(int[] nests, IStateMachine? stateMachine, bool allNests)
        {
            foreach (var nest in nests) EnsureCompletionSubscription(TestManagers[nest]);
            // Nests that share one assigned scan contribute it once, so a panel spanning nests 0
            // and 1 is launched a single time.
            var scans = nests.Select(AssignedPanel).Where(scan => scan is not null)
                .DistinctBy(scan => scan!.ExecutionId).Cast<ResolvedPanelScan>().ToArray();
            if (scans.Length == 0 && PanelScanConfiguration.FromSettings(SettingsManager.Instance, false) is null &&
                nests.All(nest => TestManagers[nest].Panel is not null && TestManagers[nest].Panel.FinalizedResult is null))
            {
                await RunPreparedPanelsAsync(nests, stateMachine, allNests);
                return true;
            }
            if (scans.Length == 0) scans = ResolveConfiguredPanels(nests);
            if (scans.Length == 0 && nests.Any(RequiresPanelStart))
            {
                Serilog.Log.Warning("Panel start rejected: missing scan for nests {Nests}", nests);
                GlobalStatus = "Assign a validated panel scan before starting.";
                SignalRejectedPanelStart(nests, stateMachine, allNests);
                return true;
            }
            if (scans.Length == 0) return false;
            // A launch failure reports failure for every nest named in the scans' assignments, not
            // only the requested nests.
            try { await StartPanelsCoreAsync(scans, nests, stateMachine, allNests); }
            catch (Exception failure)
            {
                GlobalStatus = "Panel start failed: " + failure.Message;
                Serilog.Log.Warning(failure, "Panel start rejected before execution {PanelExecutionIds}",
                    scans.Select(scan => scan.ExecutionId).ToArray());
                SignalRejectedPanelStart(scans.SelectMany(scan => scan.Configuration.Assignments)
                    .Select(item => item.Nest).Distinct(), stateMachine, allNests);
            }
            return true;
        }
        /// <summary>
        /// Runs the prepared panels in parallel, then reports each nest's result in request order.
        /// For all-nest starts, one combined result follows, which passes only if every nest
        /// passed.
        /// </summary>
        private async Task RunPreparedPanelsAsync(int[] nests, IStateMachine? stateMachine, bool allNests)
        {
            IsBusy = true;
            try
            {
                await Task.WhenAll(nests.Select(nest => TestManagers[nest].RunPanelAsync()));
                foreach (var nest in nests)
                {
                    var passed = TestManagers[nest].LastPanelResult!.Passed;
                    await NotifyFinishedPanelAsync(nest, passed);
                    SignalPanelNest(stateMachine, allNests, nest, passed);
                }
                if (allNests) stateMachine?.TestFinished(nests.All(nest => TestManagers[nest].LastPanelResult!.Passed));
            }
            finally { IsBusy = false; }
        }
        /// <summary>
        /// Builds scans from settings only when panels are configured and no requested nest has an
        /// assigned scan. Without topology assignments, each nest gets its own scan with UnitCount
        /// empty serials. With assignments, a single scan covers every requested nest: assignments
        /// over nests 0 and 1 with a start for [0] throw, while [0, 1] yields one scan using nest
        /// 0's topology and script.
        /// </summary>
        private ResolvedPanelScan[] ResolveConfiguredPanels(int[] nests)
        {
            var topology = PanelScanConfiguration.FromSettings(SettingsManager.Instance, false);
            if (topology is null || !PanelExecutionConfigured ||
                nests.Any(nest => AssignedPanel(nest) is not null))
                return [];
            if (topology.Assignments is null)
                return nests.Select(nest => PanelScanResolver.ResolveExplicit(topology.ForPhysicalNest(nest),
                        new string[topology.UnitCount], TestManagers[nest].ScriptToRun.Id, Guid.NewGuid(), new[] { nest })).ToArray();
            var assigned = topology.Assignments.Select(assignment => assignment.Nest).Distinct().ToArray();
            var physical = topology.ForPhysicalNest(nests[0]);
            if (assigned.Length != 0 && assigned.Except(nests).Any())
                throw new InvalidOperationException("Start every required physical contributor together.");
            return [PanelScanResolver.ResolveExplicit(physical, new string[physical.UnitCount],
                TestManagers[nests[0]].ScriptToRun.Id, Guid.NewGuid(), nests)];
        }
        /// <summary>
        /// An all-nest start reports one failure to the state machine. Otherwise each nest reports
        /// its own failure.
        /// </summary>
        private void SignalRejectedPanelStart(
            IEnumerable<int> nests, IStateMachine? stateMachine, bool allNests)
        {
            if (allNests) { stateMachine?.TestFinished(false); return; }
            foreach (var nest in nests) SignalPanelNest(stateMachine, false, nest, false);
        }

        /// <summary>
        /// Under the launch gate, a request whose scans all already have runs still handing off
        /// only waits for those handoffs. This lets a second nest of the same panel join instead of
        /// launching again. If any scan is new, all scans are prepared, and on failure prepared
        /// runs are abandoned, their nests freed and reset, and prepared manager runs discarded.
        /// Execution happens after the gate is released, so other launches can proceed meanwhile.
        /// </summary>
        private async Task StartPanelsCoreAsync(IReadOnlyList<ResolvedPanelScan> scans, int[] nests,
            IStateMachine? stateMachine, bool allNests)
        {
            var runs = new List<PanelApplicationRun>();
            PanelApplicationRun[] joined = [];
            await _panelLaunchGate.WaitAsync();
            try
            {
                var active = scans.Select(scan => _panelRuns.GetValueOrDefault(scan.ExecutionId))
                    .Where(run => run is not null && !run.HandoffCompleted.IsCompleted).ToArray();
                if (active.Length == scans.Count) joined = active!;
                if (joined.Length == 0)
                {
                    await PreparePanelLaunchAsync(scans, nests, allNests, runs);
                }
            }
            catch
            {
                foreach (var run in runs)
                {
                    run.Abandon();
                    foreach (var manager in run.Managers)
                    {
                        _activePanels.TryRemove(manager.Nest, out _);
                        manager.ResetPanel();
                    }
                }
                foreach (var manager in TestManagers.Where(manager => scans.Any(scan =>
                    scan.Configuration.Assignments.Any(item => item.Nest == manager.Nest))))
                    manager.DiscardPreparedRun();
                throw;
            }
            finally { _panelLaunchGate.Release(); }
            if (joined.Length > 0)
            {
                await Task.WhenAll(joined.Select(run => run.HandoffCompleted));
                return;
            }
            IsBusy = true;
            try
            {
                await Task.WhenAll(runs.Select(run => ExecutePanelAsync(run, stateMachine, allNests)));
                if (allNests) await CompleteAllPanelsAsync(runs, stateMachine);
            }
            finally
            {
                // IsBusy stays true while panels from other launches still occupy nests.
                // CompleteHandoff releases callers that joined these runs.
                IsBusy = !_activePanels.IsEmpty;
                foreach (var run in runs) run.CompleteHandoff();
            }
        }
        /// <summary>
        /// Checks run before anything is prepared: database migration, and nest coverage for
        /// all-nest launches. Notifications are then consulted. Runs are added to the caller's list
        /// as soon as each is prepared, so a later failure lets the caller undo the partial launch.
        /// </summary>
        private async Task PreparePanelLaunchAsync(IReadOnlyList<ResolvedPanelScan> scans, int[] nests,
            bool allNests, List<PanelApplicationRun> runs)
        {
            await ValidatePanelStorageAsync();
            if (allNests && nests.Any(nest => !scans.Any(scan =>
                    scan.Configuration.Assignments.Any(item => item.Nest == nest))))
                throw new InvalidOperationException(
                    "A synchronized launch requires an assigned panel at every physical nest.");
            await ValidateAllPanelNotificationsAsync(allNests);
            foreach (var scan in scans)
            {
                await ValidatePanelNotificationsAsync(scan, allNests);
                runs.Add(await PreparePanelAsync(scan));
            }
        }
        /// <summary>
        /// All-nest launches consult OnAllNestsStarting once for the whole machine. The first
        /// cancel aborts with its description as the error.
        /// </summary>
        private async Task ValidateAllPanelNotificationsAsync(bool allNests)
        {
            if (!allNests) return;
            var cancel = new TestCancelEventArgs();
            foreach (var notification in _testNotifications)
            {
                await notification.OnAllNestsStarting(cancel);
                if (cancel.Cancel) throw new InvalidOperationException(cancel.Description);
            }
        }
        /// <summary>
        /// Single-nest launches run the per-nest start checks for every nest the scan covers. A
        /// cancel on any of them aborts the whole panel.
        /// </summary>
        private async Task ValidatePanelNotificationsAsync(ResolvedPanelScan scan, bool allNests)
        {
            if (allNests) return;
            foreach (var nest in scan.Configuration.Assignments.Select(item => item.Nest).Distinct())
            {
                var cancel = await RunOnStartingNotifications(nest);
                if (cancel.Cancel) throw new InvalidOperationException(cancel.Description);
            }
        }

        /// <summary>
        /// Runs one panel and then builds its delivery. The report settings are read before the
        /// run, so the report uses the settings in force at start. Delivery is started without
        /// awaiting it. If the run or upload building throws, the failure is recorded and the run
        /// keeps a null Delivery, so it must later be discarded. The finally always frees the
        /// nests, sets lighting, notifies and signals each contributor, then tries to retire the
        /// run.
        /// </summary>
        private async Task ExecutePanelAsync(PanelApplicationRun run, IStateMachine? stateMachine, bool allNests)
        {
            try
            {
                try
                {
                    foreach (var manager in run.Managers)
                        SetLightingThemeNest(ChromaPresetType.Running, manager.Nest);
                    var policy = _panelReportPolicy;
                    var printMode = SettingsManager.Instance.TestRunPrintMode;
                    bool printError = SettingsManager.Instance.PrinterSettings?.PrintErrorNode ?? false;
                    await run.RunAsync();
                    var upload = PanelUploadFactory.Create(run.Scan, run.Coordinator.FinalizedResult!, run.Metadata);
                    void PrintReport(IReadOnlyList<PanelUnitTestRun> units) => PrintPanelReport(units, policy, printMode, printError);
                    run.Delivery = new PanelResultDelivery(upload, 
                        _panelCommit ?? CommitPanelAsync, CountPanelUnit, PrintReport);
                    Serilog.Log.Information("Panel delivery enqueued {PanelExecutionId}", run.Scan.ExecutionId);
                    _ = DeliverPanelAsync(run);
                }
                catch (Exception ex)
                {
                    run.RecordFailure(ex);
                    GlobalStatus = "Panel results require attention: " + ex.Message;
                    Serilog.Log.Error(ex, "Panel {PanelExecutionId} retained for disposition", run.Scan.ExecutionId);
                }
            }
            finally
            {
                foreach (var manager in run.Managers)
                {
                    _activePanels.TryRemove(manager.Nest, out _);
                    SetPanelCompletionLighting(manager.Nest, run.Coordinator.Passed);
                    await NotifyFinishedPanelAsync(manager.Nest, run.Coordinator.Passed);
                    SignalPanelNest(stateMachine, allNests, manager.Nest, run.Coordinator.Passed);
                }
                TryRetirePanel(run);
            }
        }
        /// <summary>
        /// Notification errors are only logged, so one failing nest does not stop completion
        /// handling for the other contributors.
        /// </summary>
        private async Task NotifyFinishedPanelAsync(int nest, bool passed)
        {
            try { await RunOnFinishedNotifications(nest, passed); }
            catch (Exception ex) { Serilog.Log.Error(ex, "Panel completion notification failed for nest {Nest}", nest); }
        }
        /// <summary>
        /// Panel-aware statistics receive the execution id and unit index with each count. Other
        /// services only get a pass or fail increment.
        /// </summary>
        private void CountPanelUnit(Guid executionId, int unitIndex, bool passed)
        {
            if (StatisticsService is IPanelStatisticsService panelStatistics)
                panelStatistics.IncreasePanelCount(executionId, unitIndex, passed);
            else
                StatisticsService.IncreaseCount(passed);
        }
        /// <summary>
        /// A run is retired only once its delivery is complete and no nest still maps to it. Both
        /// ExecutePanelAsync and DeliverPanelAsync call this, because either may finish last. The
        /// id is recorded as completed before the run is removed and disposed.
        /// </summary>
        private void TryRetirePanel(PanelApplicationRun run)
        {
            if (run.Delivery?.IsComplete != true || _activePanels.Values.Contains(run)) return;
            _completedPanelIds.TryAdd(run.Scan.ExecutionId, 0);
            if (_panelRuns.TryRemove(run.Scan.ExecutionId, out _)) run.Dispose();
        }
        private void SetPanelCompletionLighting(int nest, bool passed)
        {
            try
            {
                SetLightingThemeNest(passed
                    ? ChromaPresetType.Passed
                    : ChromaPresetType.Failed, nest);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Could not set panel completion lighting for nest {Nest}", nest);
            }
        }
        /// <summary>
        /// All-nest launches report once through CompleteAllPanelsAsync instead. The checked cast
        /// throws for nests outside 0 to 255, and that error is logged instead of reaching the
        /// caller.
        /// </summary>
        private void SignalPanelNest(IStateMachine? stateMachine, bool allNests, int nest, bool passed)
        {
            if (allNests) return;
            try { stateMachine?.TestFinishedInNest(passed, checked((byte)nest)); }
            catch (Exception ex) { Serilog.Log.Error(ex, "Panel completion signal failed for nest {Nest}; operator intervention required", nest); }
        }
        /// <summary>
        /// The combined result passes only if every run passed. Each notification and the final
        /// signal are guarded separately, so one failure does not skip the rest.
        /// </summary>
        private async Task CompleteAllPanelsAsync(IReadOnlyList<PanelApplicationRun> runs, IStateMachine? stateMachine)
        {
            var passed = runs.All(run => run.Coordinator.Passed);
            foreach (var notification in _testNotifications)
            {
                try { await notification.OnAllNestsFinished(passed); }
                catch (Exception ex) { Serilog.Log.Error(ex, "Panel completion notification failed"); }
            }
            try { stateMachine?.TestFinished(passed); }
            catch (Exception ex) { Serilog.Log.Error(ex, "Panel completion signal failed; operator intervention required"); }
        }

        /// <summary>
        /// A retired id counts as already delivered. An unknown id throws KeyNotFoundException. A
        /// run with no delivery failed before its upload was built, so it can only be discarded.
        /// </summary>
        public Task RetryPanelAsync(Guid executionId)
        {
            if (_completedPanelIds.ContainsKey(executionId)) return Task.CompletedTask;
            var run = _panelRuns[executionId];
            if (run.Delivery is null)
                throw new InvalidOperationException("Incomplete panel evidence requires disposition; it cannot be uploaded.");
            return DeliverPanelAsync(run);
        }
        /// <summary>
        /// On success the run may retire and the status is refreshed. On failure the run stays in
        /// _panelRuns with its delivery, ready for RetryPanelAsync.
        /// </summary>
        private async Task DeliverPanelAsync(PanelApplicationRun run)
        {
            try
            {
                await run.Delivery!.DeliverAsync();
                TryRetirePanel(run);
                UpdateResultDeliveryStatus();
            }
            catch (Exception ex)
            {
                GlobalStatus = "Panel results pending; retry required: " + ex.Message;
                Serilog.Log.Error(ex, "Panel delivery retained for {PanelExecutionId}", run.Scan.ExecutionId);
            }
        }

        /// <summary>
        /// Shows a pending message while any panel or event-driven delivery is unresolved, and a
        /// saved message otherwise.
        /// </summary>
        private void UpdateResultDeliveryStatus()
        {
            if (HasUnresolvedPanels || HasUnresolvedFinishedTests)
            {
                GlobalStatus = "Test results remain pending; open the nest debugger and resolve pending deliveries.";
                return;
            }
            GlobalStatus = "Test results saved.";
        }
        /// <summary>
        /// Only a finished run that is no longer active and has no delivery, meaning one whose
        /// results could not be built, may be discarded. Runs that do have a delivery must be
        /// retried instead.
        /// </summary>
        public void DiscardPanel(Guid executionId)
        {
            var run = _panelRuns[executionId];
            if (!run.Finished || _activePanels.Values.Contains(run))
                throw new InvalidOperationException("Wait for panel completion before discarding retained evidence.");
            if (run.Delivery is not null)
                throw new InvalidOperationException("Pending delivery must be retried or its report outcome resolved.");
            _panelRuns.TryRemove(executionId, out _);
            run.Dispose();
            UpdateResultDeliveryStatus();
        }

        /// <summary>
        /// Builds one report per unit, joins them with newlines and prints them as one job. Nothing
        /// prints when the policy is Disabled or the combined text is blank.
        /// </summary>
        private void PrintPanelReport(IReadOnlyList<PanelUnitTestRun> units, PanelReportPolicy policy, TestRunPrintMode printMode, bool printError)
        {
            if (policy == PanelReportPolicy.Disabled) return;
            string text = string.Join(Environment.NewLine, units.Select(unit =>
                TestRunReportUtilities.GenerateTestRunReport(unit, printMode, unit.Tester, printError).Text));
            if (string.IsNullOrWhiteSpace(text)) return;
            PrinterService.Print(text);
        }
        /// <summary>
        /// Write-only access check for selected VirtualNest debugging. While it is unset, no access
        /// check is made.
        /// </summary>
        public Func<bool>? SelectedDebugAccess { private get; set; }
        private void EnsureSelectedDebugAccess()
        {
            if (SelectedDebugAccess is not null && !SelectedDebugAccess())
                throw new UnauthorizedAccessException("Debug access is required to control the selected VirtualNest.");
        }
        /// <summary>
        /// Chooses the scan a selected debug uses, in this order: the nest's assigned scan; the
        /// debug source when no topology is configured; otherwise a scan resolved from the
        /// topology, or from a one-off topology of unitCount units, with serials copied from the
        /// debug source.
        /// </summary>
        private ResolvedPanelScan ResolveDebugAssignments(int nest, int unitCount)
        {
            var manager = TestManagers[nest];
            var assigned = AssignedPanel(nest);
            if (assigned is not null) return assigned;
            var topology = PanelScanConfiguration.FromSettings(SettingsManager.Instance, false);
            var source = DebugSource(nest, unitCount);
            if (topology is null && source is not null) return source;
            topology ??= new() { Version = "selected-debug", UnitCount = unitCount, SerialInterval = 1 };
            var serials = DebugSerials(topology, source);
            return PanelScanResolver.ResolveDebug(
                topology.ForPhysicalNest(nest), manager.ScriptToRun.Id, Guid.NewGuid(),
                TestManagers.Select(item => item.Nest).ToArray(), serials);
        }
        /// <summary>
        /// Copies serials unit by unit from the source. With StartingUnitIndex 2 and UnitCount 3,
        /// units 2, 3 and 4 supply the serials, and a unit missing from the source leaves null in
        /// its slot. A missing source, or a unit count outside 1 to 1024, gives no serials.
        /// </summary>
        private static string[]? DebugSerials(PanelScanConfiguration topology, ResolvedPanelScan? source)
        {
            if (source is null || topology.UnitCount is < 1 or > 1024) return null;
            return Enumerable.Range(0, topology.UnitCount).Select(offset =>
                source.Units.SingleOrDefault(unit =>
                    unit.UnitIndex == topology.StartingUnitIndex + offset)?.SerialCode).ToArray()!;
        }
        /// <summary>
        /// A prepared panel scan for the loaded script that is not itself a selected debug takes
        /// priority. Otherwise the retained selected-debug source is reused only when its script
        /// and unit count still match and a debug session is running or preparing.
        /// </summary>
        private ResolvedPanelScan? DebugSource(int nest, int unitCount)
        {
            var manager = TestManagers[nest];
            if (manager.PreparedPanelScan is { IsSelectedDebug: false } prepared &&
                prepared.ScriptId == manager.ScriptToRun.Id) return prepared;
            if (_selectedDebugSources.TryGetValue(nest, out var retained) &&
                retained.Scan.ScriptId == manager.ScriptToRun.Id && retained.UnitCount == unitCount &&
                (IsBusy || manager.IsSelectedDebug)) return retained.Scan;
            return null;
        }
        /// <summary>
        /// Lists one target per assignment of this nest in the resolved scan. An invalid nest, no
        /// loaded script, or a unit count outside 1 to 1024 gives an empty list instead of an
        /// error.
        /// </summary>
        public IReadOnlyList<PanelDebugTarget> GetPanelDebugTargets(int nest, int unitCount)
        {
            if (nest < 0 || nest >= TestManagers.Count || TestManagers[nest].ScriptToRun is null ||
                unitCount is <= 0 or > 1024) return Array.Empty<PanelDebugTarget>();
            var scan = ResolveDebugAssignments(nest, unitCount);
            return scan.Configuration.Assignments.Where(assignment => assignment.Nest == nest).Select(assignment =>
            {
                var unit = scan.Units.Single(item => item.UnitIndex == assignment.UnitIndex);
                return new PanelDebugTarget(scan.ScriptId, nest, unit.UnitIndex, unit.VirtualNestIndex,
                    assignment.Portion, unit.SerialCode);
            }).ToArray();
        }
        /// <summary>
        /// Refuses while anything is busy or unresolved. The target is recomputed and compared with
        /// the caller's copy to reject stale selections. The source is retained before IsBusy is
        /// set, so the second resolution after preparation can fall back to it and keep the same
        /// serials. Access, script and portion are checked again after the await, because they may
        /// have changed while preparing.
        /// </summary>
        public async Task<PanelResult> RunSelectedPanelDebugAsync(PanelDebugTarget target, int unitCount)
        {
            ArgumentNullException.ThrowIfNull(target);
            EnsureSelectedDebugAccess();
            if (target.Nest < 0 || target.Nest >= TestManagers.Count || IsBusy ||
                HasUnresolvedFinishedTests || HasUnresolvedPanels)
                throw new InvalidOperationException(
                    "Finish the active execution and resolve pending deliveries before debugging a selected VirtualNest.");
            var manager = TestManagers[target.Nest];
            if (manager.IsBusy ||
                manager.Status is ScriptRunnerStatus.Running or ScriptRunnerStatus.Paused)
                throw new InvalidOperationException("The physical nest is already active.");
            var current = GetPanelDebugTargets(target.Nest, unitCount)
                .SingleOrDefault(item => SameDebugTarget(item, target)) ??
                throw new InvalidOperationException(
                    "The selected VirtualNest assignment no longer exists. Select a current assignment.");
            var debugSource = ResolveDebugAssignments(target.Nest, unitCount);
            _selectedDebugSources[target.Nest] = (unitCount, debugSource);
            IsBusy = true;
            try
            {
                EnsureCompletionSubscription(manager);
                await manager.PrepareNewRunAsync(true, SettingsManager.Instance.KeepIsExpandedData);
                var scan = ResolveDebugAssignments(target.Nest, unitCount);
                EnsureSelectedDebugAccess();
                if (manager.ScriptToRun.Id != target.ScriptId)
                    throw new InvalidOperationException("The script changed. Select the VirtualNest again.");
                var plan = _panelPlanFactory is null
                    ? manager.CreateFullScriptPanelPlan()
                    : _panelPlanFactory(manager) ?? throw new InvalidOperationException(
                        "The configured panel plan factory returned null.");
                if (plan.Portion != target.Portion)
                    throw new InvalidOperationException("The selected portion changed. Select a current assignment.");
                manager.BeginSelectedPanelDebug(scan, plan, current.UnitIndex, current.VirtualNestIndex);
                return await manager.RunPanelAsync();
            }
            finally { manager.DiscardPreparedRun(); IsBusy = false; }
        }
        /// <summary>
        /// The serial code is not compared, so a target still matches when only the unit's serial
        /// differs.
        /// </summary>
        private static bool SameDebugTarget(PanelDebugTarget first, PanelDebugTarget second) =>
            first.ScriptId == second.ScriptId && first.Nest == second.Nest &&
            first.UnitIndex == second.UnitIndex && first.VirtualNestIndex == second.VirtualNestIndex &&
            first.Portion == second.Portion;
        /// <summary>
        /// Forwards a step or run command only when the nest's prepared scan is still the selected
        /// debug session with this execution id and the same VirtualNest assignment. A changed
        /// session throws instead of controlling a different run.
        /// </summary>
        public void ControlSelectedPanelDebug(PanelDebugTarget target, Guid executionId, ScriptOperation operation)
        {
            ArgumentNullException.ThrowIfNull(target);
            EnsureSelectedDebugAccess();
            if (target.Nest < 0 || target.Nest >= TestManagers.Count)
                throw new InvalidOperationException("The selected physical nest no longer exists.");
            var manager = TestManagers[target.Nest];
            var scan = manager.PreparedPanelScan;
            if (manager.ScriptToRun?.Id != target.ScriptId || scan?.IsSelectedDebug != true ||
                scan.ExecutionId != executionId)
                throw new InvalidOperationException("The selected debug session changed.");
            var currentUnit = scan.Units.Single();
            var assignment = scan.Configuration.Assignments.Single();
            if (!SameDebugTarget(new PanelDebugTarget(scan.ScriptId, assignment.Nest, currentUnit.UnitIndex,
                currentUnit.VirtualNestIndex, assignment.Portion, currentUnit.SerialCode), target))
                throw new InvalidOperationException("The selected VirtualNest assignment changed.");
            manager.ControlSelectedDebug(executionId, target.VirtualNestIndex, operation);
        }
    }
}
