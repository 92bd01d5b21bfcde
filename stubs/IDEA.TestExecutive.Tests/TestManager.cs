// Stand-in for the maker's test engine (IDEA.TestExecutive.Tests): TestManager runs a script's steps on one nest.
using System.Diagnostics;
using System.Reflection;
using IDEA.CommonModels.Interfaces;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Services;
using IDEA.TestExecutive.Tests.Interfaces;
using IDEA.TestExecutive.Tests.Models;
using IDEA.TestExecutive.Tests.Results;
using IDEA.TestExecutive.Tests.Services;
using IDEA.TestExecutive.Tests.Synchronization;
using Microsoft.EntityFrameworkCore;

namespace IDEA.TestExecutive.Tests;

// Base for a station's test methods: reaches the manager's services (TestManager.AddOrReplaceService).
public class TestMethodsBase : IExplicitTestMethods
{
    public TestManager? Manager { get; internal set; }
    public int Nest => Manager?.Nest ?? -1;
    public string? SerialCode => Manager?.SerialCode;
    public T? GetService<T>() where T : class => Manager?.GetService<T>();
}

/// <summary>
/// Runs the loaded script on one nest: each step calls the public method named by Step.Method on the
/// test-methods owner; a bool result is the verdict (void passes), an exception fails the step.
/// A run parks at pauses, breakpoints (debug runs) and step ends until the next command.
/// </summary>
public class TestManager : NotifyingModel, ITestManager
{
    public delegate void _OnCycleTimerTick(double cycleTimeInSeconds);
    public delegate void SequenceEventHandler(object context);

    private enum Go { Continue, Step, StepOut }

    private const int TickMilliseconds = 100;
    private readonly object _lock = new();
    private readonly object? _owner;
    private readonly Dictionary<Type, object> _services = new();
    private readonly Serilog.ILogger _log;
    private readonly MultiTestScriptStatusService? _statusReporter;
    private readonly Stopwatch _cycle = new();
    private Timer? _timer;
    private List<Step> _steps = new();
    private Step? _currentStep;
    private int _index, _resumeIndex, _executed;
    private bool _inRun, _parked, _debugRun, _pauseRequested, _cancelRequested, _panelRunning;
    private Go _go;
    private long _stops;
    private PanelExecutionPlan? _plan;
    private PanelExecutionCoordinator? _coordinator;
    private VirtualNestContext? _currentUnit;
    private SynchronizationContext? _inspectionContext;
    private Script _script;

    public TestManager(int nest, Type? explicitTestMethodsType, object? testLogger = null,
        MultiTestScriptStatusService? multiScriptStatusReporter = null)
        : this(nest, (IExplicitTestMethods?)null, testLogger, multiScriptStatusReporter)
    {
        if (explicitTestMethodsType is null) return;
        _owner = explicitTestMethodsType.GetConstructor([typeof(TestManager)]) is not null
            ? Activator.CreateInstance(explicitTestMethodsType, this)
            : Activator.CreateInstance(explicitTestMethodsType);
        if (_owner is TestMethodsBase methods) methods.Manager = this;
    }

    private TestManager(int nest, IExplicitTestMethods? methods, object? testLogger,
        MultiTestScriptStatusService? reporter)
    {
        Nest = nest;
        _owner = methods;
        if (methods is TestMethodsBase owned) owned.Manager = this;
        _log = (testLogger as Serilog.ILogger ?? Serilog.Log.Logger).ForContext("Nest", nest);
        _statusReporter = reporter;
        ModelProvider = new ScriptModelProvider(this);
    }

    public static TestManager Create(int nest, IExplicitTestMethods methods, object? testLogger = null,
        MultiTestScriptStatusService? multiScriptStatusReporter = null)
        => new(nest, methods ?? throw new ArgumentNullException(nameof(methods)), testLogger, multiScriptStatusReporter);

    public event _OnCycleTimerTick? EventOnCycleTimerTick;
    public event SequenceEventHandler? EventSequenceStart;
    public event SequenceEventHandler? EventSequenceEnd;
    public event Action<FinishedTestResult>? TestFinished;
    public event Action<ResolvedPanelScan, PanelExecutionResult>? PanelTestFinished;

    public int Nest { get; }
    public ITEModelDataProvider ModelProvider { get; }
    public Script ScriptToRun { get => _script; private set => Set(ref _script, value); }
    public ScriptRunnerStatus Status { get; private set => Set(ref field, value); }
    public int Progress { get; private set => Set(ref field, value); }
    public string SerialCode { get; set => Set(ref field, value); } = "";
    public string NestStatus { get; set => Set(ref field, value); } = "";
    public double CycleTimeInSeconds { get; private set => Set(ref field, value); }
    public Guid CurrentExecutionId { get; private set => Set(ref field, value); }
    public TestRunResult? LastRun { get; private set => Set(ref field, value); }
    public bool InSyncronizedRun { get; private set => Set(ref field, value); }
    public bool IsBusy => _inRun || _panelRunning;
    public PanelContext? Panel { get; private set => Set(ref field, value); }
    public PanelResult? LastPanelResult { get; private set => Set(ref field, value); }
    public ResolvedPanelScan? PreparedPanelScan { get; private set => Set(ref field, value); }
    public bool IsSelectedDebug { get; private set => Set(ref field, value); }
    public VirtualNestContext? SelectedVirtualNest { get; set => Set(ref field, value); }
    public bool SelectedDebugSharedScope => IsSelectedDebug && _currentUnit is null;
    public string SelectedDebugInstruction =>
        _currentStep is { } step ? $"{step.Order}: {step.Name} ({step.Method})" : string.Empty;

    public IReadOnlyDictionary<string, string> SelectedDebugVariables
    {
        get
        {
            var values = new Dictionary<string, string>();
            if (_currentUnit is not { } unit) return values;
            values["SerialCode"] = unit.SerialCode ?? "";
            values["UnitIndex"] = unit.UnitIndex.ToString();
            values["VirtualNestIndex"] = unit.VirtualNestIndex.ToString();
            values["Portion"] = unit.Portion;
            values["Step"] = $"{_index + 1}/{_steps.Count}";
            foreach (var step in unit.Results.GetOrderedPositionedResultsCopy(false))
                values[step.Name] = step.Passed ? "PASS" : "FAIL: " + step.ErrorMessage;
            return values;
        }
    }

    public T? GetService<T>() where T : class => FindService(typeof(T)) as T;

    public void AddOrReplaceService(object service)
    {
        ArgumentNullException.ThrowIfNull(service);
        lock (_services) _services[service.GetType()] = service;
    }

    private object? FindService(Type type)
    {
        lock (_services) return _services.Values.FirstOrDefault(type.IsInstanceOfType);
    }

    public void LoadScript(int scriptId, bool keepBreakpointData, bool keepIsExpandedData)
    {
        using var database = new TEDatabaseService();
        var script = database.Scripts.AsNoTracking().Include(item => item.Steps)
            .FirstOrDefault(item => item.Id == scriptId) ?? throw new InvalidOperationException($"Script {scriptId} was not found.");
        script.Steps = script.Steps.OrderBy(step => step.Order).ToList();
        lock (_lock)
        {
            if (IsBusy) throw new InvalidOperationException("Cannot load a script while the nest is running.");
            if (keepBreakpointData && _script?.Id == scriptId)
                foreach (var step in script.Steps)
                    step.HasBreakpoint = _script.Steps.Any(old => old.Id == step.Id && old.HasBreakpoint);
            ScriptToRun = script;
        }
        Raise(nameof(ModelProvider));
    }

    public void CleanBreakpointData()
    {
        foreach (var step in _script?.Steps ?? []) step.HasBreakpoint = step.IsHit = false;
    }

    public void SetInspectionSynchronizationContext(SynchronizationContext context)
    {
        _inspectionContext = context;
        Panel?.SetContext(context);
    }

    public void SetStatusAndProgress(ScriptRunnerStatus status, int progress)
    {
        Status = status;
        Progress = Math.Clamp(progress, 0, 100);
        _statusReporter?.Update(Nest, status, Progress);
    }

    public void PrepareNewRun(bool firstFlag, bool keepIsExpandedData)
    {
        lock (_lock)
        {
            if (IsBusy) throw new InvalidOperationException($"Nest {Nest} is already running.");
            _pauseRequested = _cancelRequested = false;
            foreach (var step in _script?.Steps ?? []) step.IsHit = false;
            if (firstFlag) { LastRun = null; CycleTimeInSeconds = 0; }
            SetStatusAndProgress(ScriptRunnerStatus.Ready, 0);
        }
    }

    public Task PrepareNewRunAsync(bool firstFlag, bool keepIsExpandedData)
    {
        PrepareNewRun(firstFlag, keepIsExpandedData);
        return Task.CompletedTask;
    }

    // An ordinary run also drops a panel left from an earlier execution.
    public Task PrepareOrdinaryRunAsync(bool firstFlag, bool keepIsExpandedData)
    {
        PrepareNewRun(firstFlag, keepIsExpandedData);
        ResetPanel();
        return Task.CompletedTask;
    }

    // Drops a prepared or finished panel; an active run is left alone.
    public void DiscardPreparedRun()
    {
        lock (_lock)
            if (!IsBusy) ResetPanel();
    }

    public bool StartOrContinueRun() => Command(Go.Continue, false, true);
    public void DebugScript() => Command(Go.Continue, true, true);
    public bool StepInto() => Command(Go.Step, true, true);
    public bool StepOver() => Command(Go.Step, true, true);
    public bool StepOut() => Command(Go.StepOut, true, true);
    public void Continue() => Command(Go.Continue, false, false);

    public void Pause()
    {
        lock (_lock)
            if (IsBusy && !_parked) _pauseRequested = true;
    }

    public void Cancel()
    {
        lock (_lock)
        {
            if (!IsBusy) return;
            _cancelRequested = true;
            Monitor.PulseAll(_lock);
        }
    }

    public void CancelBlocking()
    {
        Cancel();
        lock (_lock)
            while (IsBusy) Monitor.Wait(_lock);
    }

    public void MoveTo(Step step)
    {
        ArgumentNullException.ThrowIfNull(step);
        lock (_lock)
        {
            if (!_parked) throw new InvalidOperationException("The next step can only be moved while paused.");
            int target = _steps.FindIndex(item => ReferenceEquals(item, step) || (step.Id != 0 && item.Id == step.Id));
            if (target < 0) throw new ArgumentException("The step is not part of the running script.", nameof(step));
            foreach (var item in _steps) item.IsHit = false;
            _index = _resumeIndex = target;
            _steps[target].IsHit = true;
            _currentStep = _steps[target];
        }
        Raise(nameof(SelectedDebugInstruction));
    }

    // Runs the whole script on the calling thread and then signals the synchronization.
    public void StartSyncRun(TestManagerSynchronizationManager syncManager)
    {
        ArgumentNullException.ThrowIfNull(syncManager);
        try
        {
            InSyncronizedRun = true;
            lock (_lock) Begin(Go.Continue, false, false, true, ScriptSteps());
            RunLoop(true);
        }
        finally
        {
            InSyncronizedRun = false;
            syncManager.Signal();
        }
    }

    // Resumes a parked run, or starts an ordinary run in the background; waits for its next stop when asked.
    private bool Command(Go go, bool debug, bool wait)
    {
        lock (_lock)
        {
            long stops = _stops;
            if (_parked)
            {
                _go = go;
                _debugRun |= debug;
                _parked = false;
                Monitor.PulseAll(_lock);
            }
            else if (!IsBusy)
            {
                if (!wait) return false;
                Begin(go, debug, false, true, ScriptSteps());
                Task.Factory.StartNew(() => RunLoop(true), TaskCreationOptions.LongRunning);
            }
            if (!wait) return false;
            while (_stops == stops) Monitor.Wait(_lock);
            return !_inRun;
        }
    }

    private List<Step> ScriptSteps() => (_script ?? throw new InvalidOperationException("Load a script first."))
        .Steps.OrderBy(step => step.Order).ToList();

    // Called under _lock: reserves the manager for one run of the given steps.
    private void Begin(Go go, bool debug, bool startPaused, bool newExecution, List<Step> steps)
    {
        if (_script is null) throw new InvalidOperationException("Load a script first.");
        if (_inRun || (newExecution && _panelRunning)) throw new InvalidOperationException($"Nest {Nest} is already running.");
        _inRun = true;
        _steps = steps;
        _index = _executed = 0;
        _resumeIndex = -1;
        _go = go;
        _debugRun = debug;
        foreach (var step in steps) step.IsHit = false;
        if (newExecution)
        {
            _pauseRequested = startPaused;
            _cancelRequested = false;
            CurrentExecutionId = Guid.NewGuid();
            LastRun = null;
            StartCycleTimer();
        }
        else _pauseRequested |= startPaused;
        SetStatusAndProgress(ScriptRunnerStatus.Running, 0);
        Raise(nameof(IsBusy));
    }

    private TestRunResult RunLoop(bool newExecution)
    {
        var script = _script;
        var start = DateTime.Now;
        var results = new List<StepResult>();
        bool cancelled = false;
        if (newExecution) RaiseSafely(() => EventSequenceStart?.Invoke(this));
        while (true)
        {
            Step step;
            lock (_lock)
            {
                if (_cancelRequested) { cancelled = true; break; }
                if (_index >= _steps.Count) break;
                step = _steps[_index];
                _currentStep = step;
                bool breakpoint = (_debugRun || _go == Go.StepOut) && step.HasBreakpoint && _index != _resumeIndex;
                if (_pauseRequested || (_go == Go.Step && _executed > 0) || breakpoint)
                {
                    Park(step);
                    continue;
                }
            }
            var result = RunStep(step);
            results.Add(result);
            _currentUnit?.Results.Add(result);
            lock (_lock)
            {
                _index++;
                _executed++;
                SetStatusAndProgress(ScriptRunnerStatus.Running, _steps.Count == 0 ? 100 : _index * 100 / _steps.Count);
            }
            Raise(nameof(SelectedDebugVariables));
        }
        var run = new TestRunResult(CurrentExecutionId, Nest, script, SerialCode, start, DateTime.Now, results, cancelled);
        _log.Information("Run {ExecutionId} finished: {Result}", run.ExecutionId, run.Passed ? "PASS" : "FAIL");
        if (newExecution)
        {
            StopCycleTimer();
            lock (_lock)
            {
                LastRun = run;
                SetStatusAndProgress(ScriptRunnerStatus.Ready, cancelled ? Progress : 100);
            }
            RaiseSafely(() => EventSequenceEnd?.Invoke(this));
            RaiseSafely(() => TestFinished?.Invoke(new FinishedTestResult(run)));
        }
        lock (_lock)
        {
            _inRun = false;
            _currentStep = null;
            _stops++;
            Monitor.PulseAll(_lock);
        }
        Raise(nameof(IsBusy));
        Raise(nameof(SelectedDebugInstruction));
        return run;
    }

    // Called under _lock: waits (lock released) until a command resumes the run or it is cancelled.
    private void Park(Step step)
    {
        _pauseRequested = false;
        _parked = true;
        step.IsHit = true;
        _currentUnit?.SetState(VirtualNestExecutionState.Paused);
        SetStatusAndProgress(ScriptRunnerStatus.Paused, Progress);
        Raise(nameof(SelectedDebugInstruction));
        _stops++;
        Monitor.PulseAll(_lock);
        while (_parked && !_cancelRequested) Monitor.Wait(_lock);
        _parked = false;
        foreach (var item in _steps) item.IsHit = false;
        _resumeIndex = _index;
        _executed = 0;
        _currentUnit?.SetState(VirtualNestExecutionState.Running);
        SetStatusAndProgress(ScriptRunnerStatus.Running, Progress);
    }

    private StepResult RunStep(Step step)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            if (string.IsNullOrWhiteSpace(step.Method)) return new StepResult(step, true, null, null, watch.Elapsed);
            var owner = _owner ?? throw new InvalidOperationException("This nest has no test methods.");
            object?[]? args = null;
            var method = owner.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(item => item.Name == step.Method && !item.IsGenericMethodDefinition)
                .OrderBy(item => item.GetParameters().Length)
                .FirstOrDefault(item => (args = Arguments(item)) is not null)
                ?? throw new MissingMethodException(owner.GetType().Name, step.Method);
            var value = method.Invoke(owner, args);
            if (value is Task task)
            {
                task.GetAwaiter().GetResult();
                value = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result")!.GetValue(task) : null;
            }
            bool passed = value is not bool verdict || verdict;
            return new StepResult(step, passed, passed ? null : $"{step.Method} returned false",
                value is null or bool ? null : value.ToString(), watch.Elapsed);
        }
        catch (Exception exception)
        {
            var error = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;
            _log.Warning("Step {Step} failed: {Message}", step.Name, error.Message);
            return new StepResult(step, false, error.Message, null, watch.Elapsed);
        }
    }

    private object?[]? Arguments(MethodInfo method)
    {
        var parameters = method.GetParameters();
        var args = new object?[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var type = parameters[i].ParameterType;
            var value = type.IsInstanceOfType(this) ? this : FindService(type);
            if (value is null && !parameters[i].HasDefaultValue) return null;
            args[i] = value ?? parameters[i].DefaultValue;
        }
        return args;
    }

    private void StartCycleTimer()
    {
        _cycle.Restart();
        CycleTimeInSeconds = 0;
        _timer?.Dispose();
        _timer = new Timer(_ => Tick(), null, TickMilliseconds, TickMilliseconds);
    }

    private void StopCycleTimer()
    {
        _timer?.Dispose();
        _timer = null;
        _cycle.Stop();
        Tick();
    }

    private void Tick()
    {
        CycleTimeInSeconds = Math.Round(_cycle.Elapsed.TotalSeconds, 1);
        RaiseSafely(() => EventOnCycleTimerTick?.Invoke(CycleTimeInSeconds));
    }

    private void RaiseSafely(Action raise)
    {
        try { raise(); }
        catch (Exception exception) { _log.Error(exception, "A test manager event handler failed"); }
    }

    // ---- panels: one virtual nest per assignment of this nest with the plan's portion ----

    public PanelExecutionPlan CreateFullScriptPanelPlan() => new(PanelExecutionPlan.FullScriptPortion);

    public void PreparePanel(ResolvedPanelScan scan) => BeginPanel(scan, CreateFullScriptPanelPlan(), null);

    public void BeginPanel(ResolvedPanelScan scan, PanelExecutionPlan plan, PanelExecutionCoordinator? coordinator)
    {
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(plan);
        if (_script is null) throw new InvalidOperationException("Load a script before preparing a panel.");
        if (scan.ScriptId != _script.Id) throw new InvalidOperationException("The panel was resolved for another script.");
        var units = (scan.Configuration.Assignments ?? [])
            .Where(assignment => assignment.Nest == Nest && assignment.Portion == plan.Portion)
            .Select(assignment =>
            {
                var unit = scan.Units.Single(item => item.UnitIndex == assignment.UnitIndex);
                return new VirtualNestContext(unit.VirtualNestIndex, unit.UnitIndex, assignment.Portion, unit.SerialCode);
            }).OrderBy(unit => unit.VirtualNestIndex).ToArray();
        var panel = new PanelContext(scan.ExecutionId, scan.IsDebugExecution, units);
        panel.SetContext(_inspectionContext);
        lock (_lock)
        {
            if (IsBusy) throw new InvalidOperationException($"Nest {Nest} is already running.");
            _plan = plan;
            _coordinator = coordinator;
            PreparedPanelScan = scan;
            IsSelectedDebug = scan.IsSelectedDebug;
            Panel = panel;
        }
    }

    // A serial-free (or given-serial) debug panel of this nest alone.
    public void ConfigurePanelDebug(IReadOnlyList<string> serialCodes, PanelExecutionPlan? plan)
    {
        ArgumentNullException.ThrowIfNull(serialCodes);
        if (_script is null) throw new InvalidOperationException("Load a script before preparing panel debug execution.");
        plan ??= CreateFullScriptPanelPlan();
        var topology = new PanelScanConfiguration
        {
            Version = "debug", UnitCount = serialCodes.Count, SerialInterval = 1,
            Assignments = Enumerable.Range(0, serialCodes.Count).Select(unit => new PanelAssignment(Nest, unit, plan.Portion)).ToArray()
        };
        var scan = PanelScanResolver.ResolveDebug(topology, _script.Id, Guid.NewGuid(), [Nest], serialCodes);
        BeginPanel(scan, plan, null);
    }

    // Debugs one unit of the scan: its run starts paused on the first step.
    public void BeginSelectedPanelDebug(ResolvedPanelScan scan, PanelExecutionPlan plan, int unitIndex, int virtualNestIndex)
    {
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(plan);
        var unit = scan.Units.Single(item => item.UnitIndex == unitIndex && item.VirtualNestIndex == virtualNestIndex);
        var assignment = (scan.Configuration.Assignments ?? []).Single(item =>
            item.Nest == Nest && item.UnitIndex == unitIndex && item.Portion == plan.Portion);
        BeginPanel(scan.SelectUnit(unit, assignment), plan, null);
    }

    public void ControlSelectedDebug(Guid executionId, int virtualNestIndex, ScriptOperation operation)
    {
        if (!IsSelectedDebug || Panel?.ExecutionId != executionId ||
            Panel.VirtualNests.All(unit => unit.VirtualNestIndex != virtualNestIndex))
            throw new InvalidOperationException("The selected debug session changed.");
        switch (operation)
        {
            case ScriptOperation.Cancel: Cancel(); break;
            case ScriptOperation.StepInto or ScriptOperation.StepOver: Command(Go.Step, true, false); break;
            case ScriptOperation.StepOut: Command(Go.StepOut, true, false); break;
            case ScriptOperation.Start or ScriptOperation.Debug or ScriptOperation.Continue: Command(Go.Continue, true, false); break;
            default: throw new NotSupportedException($"Script operation '{operation}' is not supported.");
        }
    }

    public void ResetPanel()
    {
        lock (_lock)
        {
            if (_panelRunning) throw new InvalidOperationException("The panel is still running.");
            Panel = null;
            PreparedPanelScan = null;
            IsSelectedDebug = false;
            _plan = null;
            _coordinator = null;
        }
    }

    // Runs the plan once per virtual nest with the unit's serial set; cancel stops between steps.
    public async Task<PanelResult> RunPanelAsync(CancellationToken token = default)
    {
        PanelContext panel;
        PanelExecutionPlan plan;
        ResolvedPanelScan scan;
        PanelExecutionCoordinator? coordinator;
        lock (_lock)
        {
            panel = Panel ?? throw new InvalidOperationException("Prepare a panel before running it.");
            if (panel.FinalizedResult is not null) throw new InvalidOperationException("This panel has already run.");
            if (IsBusy) throw new InvalidOperationException($"Nest {Nest} is already running.");
            if (_script is null) throw new InvalidOperationException("Load a script first.");
            (plan, scan, coordinator) = (_plan!, PreparedPanelScan!, _coordinator);
            _panelRunning = true;
            _pauseRequested = _cancelRequested = false;
            CurrentExecutionId = panel.ExecutionId;
        }
        Raise(nameof(IsBusy));
        var steps = plan.SelectSteps(_script);
        string serial = SerialCode;
        bool startPaused = IsSelectedDebug;
        StartCycleTimer();
        RaiseSafely(() => EventSequenceStart?.Invoke(this));
        using (token.Register(Cancel))
        {
            foreach (var unit in panel.VirtualNests)
            {
                if (_cancelRequested) { unit.Complete(null, "Cancelled"); continue; }
                panel.CurrentGroupKey = $"{unit.Portion}/{unit.VirtualNestIndex}";
                _currentUnit = unit;
                SerialCode = unit.SerialCode ?? "";
                unit.SetState(VirtualNestExecutionState.Running);
                try
                {
                    lock (_lock) Begin(Go.Continue, panel.IsDebugExecution, startPaused, false, steps);
                    unit.Complete(await Task.Run(() => RunLoop(false)), null);
                }
                catch (Exception exception) { unit.Complete(null, exception.Message); }
                _currentUnit = null;
            }
        }
        bool cancelled = _cancelRequested || token.IsCancellationRequested;
        var result = new PanelResult(panel.ExecutionId, panel.IsDebugExecution,
            panel.VirtualNests.Select(unit => unit.ToResult()).ToArray(), cancelled);
        StopCycleTimer();
        panel.CurrentGroupKey = null;
        panel.ErrorDetails = result.ErrorDetails;
        panel.FinalizedResult = result;
        lock (_lock)
        {
            SerialCode = serial;
            LastPanelResult = result;
            SetStatusAndProgress(ScriptRunnerStatus.Ready, cancelled ? Progress : 100);
            _panelRunning = false;
            Monitor.PulseAll(_lock);
        }
        Raise(nameof(IsBusy));
        RaiseSafely(() => EventSequenceEnd?.Invoke(this));
        var execution = coordinator is null
            ? new PanelExecutionResult(panel.ExecutionId, [new PhysicalPanelResult(Nest, result)], !cancelled)
            : coordinator.Report(Nest, result, !cancelled);
        if (coordinator is null) RaiseSafely(() => PanelTestFinished?.Invoke(scan, execution!));
        if (cancelled && (coordinator is not null || token.IsCancellationRequested))
            throw new OperationCanceledException("The panel execution was cancelled.", token);
        return result;
    }

    private sealed class ScriptModelProvider(TestManager manager) : ITEModelDataProvider
    {
        public Script? Model => manager.ScriptToRun;
    }
}
