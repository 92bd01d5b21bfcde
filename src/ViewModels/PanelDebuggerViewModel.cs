/*
 * Mirrors a TestManager's panel execution for a debugger view. Bind attaches to a manager and
 * subscribes to change events from the service, the manager, the current panel and each of its
 * virtual nests. Every event posts Refresh onto the captured SynchronizationContext. Refresh
 * rebinds the panel when the manager holds a different instance, rebuilds the unit view models
 * when the execution or panel changes, feeds each unit its result and re-raises every derived
 * flag. The launch and step methods check those flags before forwarding to the service. Debug
 * targets are re-read from the service only while the count is editable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Tests;
using IDEA.TestExecutive.Tests.Models;
using IDEA.TestExecutive.Tests.Results;
using Prism.Commands;
using Prism.Mvvm;

namespace IDEA.TestExecutive.App.ViewModels;

public sealed class PanelDebuggerViewModel : BindableBase, IDisposable
{
    private readonly TestManagerService _service;
    private readonly System.Threading.SynchronizationContext _context;
    private TestManager? _manager;
    private PanelContext? _panel;
    private IReadOnlyList<DebugUnitViewModel> _units = Array.Empty<DebugUnitViewModel>();
    private bool _inspectPanel;
    /// <summary>
    /// Execution the current units were built for. A change in Refresh rebuilds the units, and
    /// CanStepSelected compares the paused run against it.
    /// </summary>
    private Guid? _executionId;
    private DebugUnitViewModel? _selectedUnit;
    private int _unitCount = DefaultUnitCount;
    private const int DefaultUnitCount = 20;
    private IReadOnlyList<PanelDebugTarget> _targets = Array.Empty<PanelDebugTarget>();
    private PanelDebugTarget? _selectedTarget;
    /// <summary>
    /// Target of the selected-test run that was launched here or restored in Bind. It is kept apart
    /// from _selectedTarget so a running step session does not follow later edits to the selector.
    /// </summary>
    private PanelDebugTarget? _activeTarget;
    private string? _debugTargetError;
    public string? DebugTargetError
    {
        get => _debugTargetError;
        private set => SetProperty(ref _debugTargetError, value);
    }

    public IReadOnlyList<PanelDebugTarget> Targets => _targets;

    /// <summary>
    /// Selected unit/nest/portion pair.
    /// </summary>
    public PanelDebugTarget? SelectedTarget
    {
        get => _selectedTarget;
        set
        {
            // While a run or the service is busy the assignment is dropped without raising
            // PropertyChanged, so the selected target cannot change mid-run.
            if (!CanEditCount) return;
            SetProperty(ref _selectedTarget, value);
            RaisePropertyChanged(nameof(CanDebugSelected));
        }
    }

    public bool CanDebugSelected => CanLaunchDebug && SelectedTarget != null;

    public bool CanStepSelected
    {
        get
        {
            // Stepping needs an active target, a selected-test debug on the manager and a paused
            // status.
            if (_activeTarget == null || _manager?.IsSelectedDebug != true ||
                _manager.Status != ScriptRunnerStatus.Paused) return false;
            var actual = _manager.Panel?.ExecutionId;
            // A paused panel with no execution yet cannot be stepped. Once SP/SR returns a
            // GUID, the same selected-test run must never be restarted.
            return actual.HasValue && actual == _executionId;
        }
    }

    public string SelectedInstruction => _manager?.SelectedDebugInstruction;

    public IReadOnlyDictionary<string, string> SelectedVariables => _manager?.SelectedDebugVariables;

    public string SelectedInstructionScope => _manager?.SelectedDebugSharedScope == true
        ? Properties.Resource.PanelSharedResults
        : Properties.Resource.PanelUnitResults;

    /// <summary>
    /// Single() throws unless the selected-test panel has exactly one virtual nest.
    /// </summary>
    public int? ActiveVirtualNestIndex => _manager?.IsSelectedDebug == true
        ? _manager.Panel?.VirtualNests.Single().VirtualNestIndex : null;
    public PanelDebuggerViewModel(TestManagerService service, System.Threading.SynchronizationContext context)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        ToggleModeCommand = new DelegateCommand(ToggleMode, () => CanChangeMode);
    }

    public DelegateCommand ToggleModeCommand { get; }
    /// <summary>
    /// Panel mode is forced on whenever the service requires a panel start for the nest.
    /// CanChangeMode is false in that case, so the toggle cannot switch it off.
    /// </summary>
    public bool IsPanelMode => _inspectPanel || HasPanelIntent;
    public bool HasPanelIntent => _manager is not null && _service.RequiresPanelStart(_manager.Nest);
    public bool IsActive =>
        _manager?.IsBusy == true || (_manager?.Status is ScriptRunnerStatus.Running or ScriptRunnerStatus.Paused);
    public bool CanChangeMode => !IsActive && !_service.IsBusy && !HasPanelIntent;
    public bool CanEditCount => !IsActive && !_service.IsBusy;
    /// <summary>
    /// UnitCount must be between 1 and 1024 inclusive.
    /// </summary>
    public bool CanLaunchDebug => _manager?.ScriptToRun != null && !IsActive && !_service.IsBusy &&
                                  UnitCount > 0 && UnitCount <= 1024;

    /// <summary>
    /// Play resumes an interactive instance, but also allows a fresh breakpoint
    /// run to be checked without stepping manually to the breakpoint first.
    /// </summary>
    public bool CanPlayDebug => CanLaunchDebug || (_manager?.Panel?.IsDebugExecution == true &&
        _manager.Status == ScriptRunnerStatus.Paused);
    public bool CanPause => _manager?.Status == ScriptRunnerStatus.Running;
    /// <summary>
    /// Run either resumes a paused script or starts an idle panel that needs a panel start and is
    /// not a debug execution.
    /// </summary>
    public bool CanRun => _manager != null && (_manager.Status == ScriptRunnerStatus.Paused ||
        (!IsActive && !_service.IsBusy && _manager.Panel?.IsDebugExecution != true && HasPanelIntent));
    public bool CanStop => IsActive;

    public int UnitCount
    {
        get => _unitCount;
        set
        {
            SetProperty(ref _unitCount, value);
            RefreshTargets();
            RaisePropertyChanged(nameof(CanLaunchDebug));
            RaisePropertyChanged(nameof(CanPlayDebug));
        }
    }
    public IReadOnlyList<DebugUnitViewModel> Units => _units;
    public DebugUnitViewModel? SelectedUnit
    {
        get => _selectedUnit;
        set => SetProperty(ref _selectedUnit, value);
    }

    public PanelResult? Result => CurrentResult;
    public Guid? ExecutionId => _executionId;
    public bool IsDebugExecution => _panel?.IsDebugExecution ?? CurrentResult?.IsDebugExecution ?? false;
    public string? CurrentGroup => _panel?.CurrentGroupKey;
    public string? ErrorDetails => CurrentResult?.ErrorDetails ?? _panel?.ErrorDetails;

    private PanelResult? CurrentResult => _panel != null ? _panel.FinalizedResult : _manager?.LastPanelResult;
    [Obsolete("Use PlayPanelAsync.")]
    public Task PlaySerialFreeAsync() => PlayPanelAsync();

    [Obsolete("All finished tests use database delivery.")]
    public bool IsLocalOnly => false;

    public async Task PlayPanelAsync()
    {
        // Order matters here. A paused selected-test run with a matching execution is continued
        // first. A paused debug panel is resumed with Start. Otherwise a fresh panel debug runs
        // with UnitCount units. For example, with 20 units and an idle manager,
        // RunPanelDebugAsync(nest, 20, null) is called.
        if (CanStepSelected)
        {
            ControlSelected(ScriptOperation.Continue);
            return;
        }
        if (!CanPlayDebug) return;
        if (_manager!.Status == ScriptRunnerStatus.Paused)
            await _service.ScriptCommand(_manager.Nest, ScriptOperation.Start);
        else await _service.RunPanelDebugAsync(_manager.Nest, UnitCount, null);
    }

    public async Task DebugSelectedAsync()
    {
        if (!CanDebugSelected) return;
        // The target is recorded before awaiting the launch, so once the run pauses
        // CanStepSelected already has a target to compare.
        _activeTarget = SelectedTarget;
        await _service.RunSelectedPanelDebugAsync(_activeTarget!, UnitCount);
    }

    public void ControlSelected(ScriptOperation operation)
    {
        if (!CanStepSelected) return;
        // The null-forgiving accesses rely on CanStepSelected, which has just confirmed that both
        // the target and the execution id exist.
        _service.ControlSelectedPanelDebug(_activeTarget!, _executionId!.Value, operation);
    }

    public void Bind(TestManager manager)
    {
        // The previous execution, selection and mode are captured before Dispose and the resets
        // below clear them.
        var previousExecution = _executionId;
        var previousIndex = SelectedUnit?.VirtualNestIndex;
        var wasInspecting = _inspectPanel;
        // Dispose unsubscribes from the old manager and the service and detaches the panel.
        // Because of that, the subscriptions added next are never doubled.
        Dispose(); _manager = manager; _activeTarget = null; RefreshTargets(); _inspectPanel = false;
        _executionId = null;
        _units = Array.Empty<DebugUnitViewModel>(); SelectedUnit = null; RaisePropertyChanged(nameof(Units));
        _service.PropertyChanged += OnChanged;

        if (_manager != null) _manager.PropertyChanged += OnChanged;
        Refresh();
        // This runs after Refresh, so _executionId already reflects the new manager when the
        // restored target is judged.
        RestoreActiveTarget();
        // Inspect mode and unit selection survive only if the new manager is on the same
        // execution. For example, rebinding during execution X keeps nest 3 selected, or falls
        // back to the first unit if nest 3 is gone.
        if (previousExecution.HasValue && previousExecution == _executionId)
        {
            _inspectPanel = wasInspecting;
            SelectedUnit = _units.FirstOrDefault(unit => unit.VirtualNestIndex == previousIndex) ?? _units.FirstOrDefault();
            RaisePropertyChanged(nameof(IsPanelMode));
        }
    }

    public void Dispose()
    {
        _service.PropertyChanged -= OnChanged;
        if (_manager != null) _manager.PropertyChanged -= OnChanged;
        DetachPanel(); _manager = null;
    }

    private void ToggleMode()
    {
        if (!CanChangeMode) return;
        _inspectPanel = !_inspectPanel; Refresh();
    }

    /// <summary>
    /// Events can arrive from any thread. Each one posts a separate Refresh, so several changes
    /// queue several refreshes.
    /// </summary>
    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) =>
        _context.Post(_ => Refresh(), null);
    private void DetachPanel()
    {
        if (_panel == null) return; _panel.PropertyChanged -= OnChanged;
        foreach (var unit in _panel.VirtualNests) unit.PropertyChanged -= OnChanged;
        _panel = null;
    }
    public void Refresh()
    {
        // Reference comparison detects a new panel object even when its contents look equal.
        bool panelChanged = !ReferenceEquals(_panel, _manager?.Panel);
        if (panelChanged) RebindPanel();
        var execution = _panel?.ExecutionId ?? CurrentResult?.ExecutionId;
        var result = CurrentResult;
        if (_executionId != execution || panelChanged)
        {
            // The old selection is kept only when the panel changed but the execution did not. A
            // new execution selects the first unit.
            var selectedIndex = _executionId == execution ? SelectedUnit?.VirtualNestIndex : null;
            _executionId = execution; _units = CreateUnits(); RaisePropertyChanged(nameof(Units));
            SelectedUnit = _units.FirstOrDefault(unit => unit.VirtualNestIndex == selectedIndex) ?? _units.FirstOrDefault();
        }
        // Units and result nests are paired by position. A null result passes null, which keeps
        // each unit's earlier result.
        for (int i = 0; i < _units.Count; i++)
            _units[i].Refresh(result?.VirtualNests[i]);
        RaisePropertyChanged(nameof(IsPanelMode)); RaisePropertyChanged(nameof(CanChangeMode));
        RaisePropertyChanged(nameof(CanEditCount)); RaisePropertyChanged(nameof(CanLaunchDebug));
        RaisePropertyChanged(nameof(CanPlayDebug));
        RaisePropertyChanged(nameof(CanRun)); RaisePropertyChanged(nameof(CanPause));
        RaisePropertyChanged(nameof(CanStop)); RaisePropertyChanged(nameof(Result));
        RaisePropertyChanged(nameof(ExecutionId)); RaisePropertyChanged(nameof(IsDebugExecution));
        RaisePropertyChanged(nameof(CurrentGroup)); RaisePropertyChanged(nameof(ErrorDetails));
        RaisePropertyChanged(nameof(CanDebugSelected));
        RaisePropertyChanged(nameof(CanStepSelected));
        RaisePropertyChanged(nameof(SelectedInstruction));
        RaisePropertyChanged(nameof(SelectedInstructionScope));
        RaisePropertyChanged(nameof(SelectedVariables));
        RaisePropertyChanged(nameof(ActiveVirtualNestIndex));
        RefreshTargets();
        ToggleModeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Targets are recomputed only before starting. Updating the selectors while
    /// Inspect, Play or selected-test stepping is already busy must not reset it.
    /// </summary>
    private void RefreshTargets()
    {
        // Nothing is re-read while a run or the service is busy, so the selectors stay stable
        // during Inspect, Play or stepping.
        if (_manager == null || !CanEditCount) return;
        var values = ReadTargets();
        // An element-wise equal list is ignored, so the selection and its notifications stay
        // untouched.
        if (_targets.SequenceEqual(values)) return;
        var previous = _selectedTarget;
        _targets = values;
        // Restore by stable identity: list identity changes after every resize,
        // but the selected unit/nest/portion may be unchanged and valid.
        _selectedTarget = _targets.FirstOrDefault(target =>
            target.ScriptId == previous?.ScriptId && target.UnitIndex == previous.UnitIndex &&
            target.Nest == previous.Nest && target.Portion == previous.Portion);
        RaisePropertyChanged(nameof(Targets));
        RaisePropertyChanged(nameof(SelectedTarget));
        RaisePropertyChanged(nameof(CanDebugSelected));
    }

    private IReadOnlyList<PanelDebugTarget> ReadTargets()
    {
        try
        {
            var values = _service.GetPanelDebugTargets(_manager!.Nest, UnitCount);
            DebugTargetError = null;
            return values;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
                                      NotSupportedException)
        {
            DebugTargetError = ex.Message;
            return Array.Empty<PanelDebugTarget>();
        }
    }

    private void RestoreActiveTarget()
    {
        if (_manager?.IsSelectedDebug != true) return;
        // This runs only when IsSelectedDebug is true. The prepared scan must hold exactly one
        // unit and one assignment, or Single() throws.
        var prepared = _manager.PreparedPanelScan!;
        var unit = prepared.Units.Single();
        var assignment = prepared.Configuration.Assignments.Single();
        // The target is rebuilt from the prepared scan so that a view re-bound during a
        // selected-test run can still step it.
        _activeTarget = new PanelDebugTarget(prepared.ScriptId, assignment.Nest, unit.UnitIndex,
            unit.VirtualNestIndex, assignment.Portion, unit.SerialCode);
        RaisePropertyChanged(nameof(CanStepSelected));
    }

    private void RebindPanel()
    {
        // The old panel and its nests are unsubscribed first, so events from a replaced panel no
        // longer trigger refreshes.
        DetachPanel();
        _panel = _manager?.Panel;
        if (_panel == null) return;
        _panel.PropertyChanged += OnChanged;
        foreach (var unit in _panel.VirtualNests) unit.PropertyChanged += OnChanged;
    }
    private IReadOnlyList<DebugUnitViewModel> CreateUnits()
    {
        // A live panel takes precedence. Otherwise units come from the finished result, or the
        // list is empty when neither exists.
        if (_panel != null)
            return _panel.VirtualNests.Select(unit => new DebugUnitViewModel(unit)).ToArray();
        var result = CurrentResult;
        return result?.VirtualNests.Select(unit => new DebugUnitViewModel(unit)).ToArray() ??
               Array.Empty<DebugUnitViewModel>();
    }
}

/// <summary>
/// Exposes one virtual nest either from its live context or from a finished result, preferring the
/// result once one is present.
/// </summary>
public sealed class DebugUnitViewModel : BindableBase
{
    private readonly VirtualNestContext? _context;
    private VirtualNestResult? _result;
    private bool _hasSteps;
    private IEnumerable<CommonModels.Interfaces.ITEStepResult> _steps = Array.Empty<CommonModels.Interfaces.ITEStepResult>();
    public DebugUnitViewModel(VirtualNestContext context) => _context = context;
    public DebugUnitViewModel(VirtualNestResult result) => _result = result;

    /// <summary>
    /// Each getter prefers _result. The null-forgiving context access assumes a unit built from a
    /// context when no result has arrived.
    /// </summary>
    public int VirtualNestIndex => _result?.VirtualNestIndex ?? _context!.VirtualNestIndex;
    public string? SerialCode => _result?.SerialCode ?? _context?.SerialCode;
    public VirtualNestExecutionState State => _result?.State ?? _context!.State;
    public bool? Passed => _result?.Passed ?? _context?.Passed;
    public string? ErrorDetails => _result?.ErrorDetails ?? _context?.ErrorDetails;
    public IEnumerable<CommonModels.Interfaces.ITEStepResult> StepResults =>
        _result?.StepResults ?? _steps;
    public IReadOnlyList<VirtualNestStateResult>? StateResults => _result?.StateResults;
    public void Refresh(VirtualNestResult? result)
    {
        // A null argument keeps the previous result, so a unit never falls back to live context
        // data once a result was set.
        _result = result ?? _result;
        CaptureTerminalSteps();
        RaisePropertyChanged(nameof(State)); RaisePropertyChanged(nameof(Passed));
        RaisePropertyChanged(nameof(ErrorDetails)); RaisePropertyChanged(nameof(StepResults));
        RaisePropertyChanged(nameof(StateResults));
    }

    private void CaptureTerminalSteps()
    {
        // Steps are captured at most once. This happens only for a live context that reached
        // Completed or Failed without a result.
        if (_result is not null || _hasSteps ||
            _context?.State is not (VirtualNestExecutionState.Completed or VirtualNestExecutionState.Failed))
            return;
        // Share immutable step snapshots; do not duplicate every measurement for
        // all panel units simply because DebugWindow needs the selected unit.
        _steps = _context!.Results.GetOrderedPositionedResultsCopy(false)
            .Where(step => step.Parent is null).ToArray();
        // The flag prevents a second copy on later refreshes after the state stays terminal.
        _hasSteps = true;
    }
}
