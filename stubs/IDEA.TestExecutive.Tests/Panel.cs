// Stand-in for the maker's panel execution models (IDEA.TestExecutive.Tests.Models/.Results): virtual nests, plans, results.
using IDEA.CommonModels.Interfaces;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.Tests.Results;

namespace IDEA.TestExecutive.Tests.Results
{
    public enum VirtualNestExecutionState
    {
        Pending,
        Running,
        Paused,
        Completed,
        Failed
    }

    public sealed record VirtualNestStateResult(VirtualNestExecutionState State, DateTime Time);

    // The finished state of one virtual nest (one unit's run of the plan).
    public sealed class VirtualNestResult
    {
        internal VirtualNestResult(Models.VirtualNestContext context)
        {
            VirtualNestIndex = context.VirtualNestIndex;
            UnitIndex = context.UnitIndex;
            Portion = context.Portion;
            SerialCode = context.SerialCode;
            State = context.State;
            Passed = context.Passed;
            ErrorDetails = context.ErrorDetails;
            Run = context.Run;
            StepResults = context.Results.GetOrderedPositionedResultsCopy(true).ToArray();
            StateResults = context.StateHistory;
        }

        public int VirtualNestIndex { get; }
        public int UnitIndex { get; }
        public string Portion { get; }
        public string? SerialCode { get; }
        public VirtualNestExecutionState State { get; }
        public bool? Passed { get; }
        public string? ErrorDetails { get; }
        public Models.TestRunResult? Run { get; }
        public IEnumerable<ITEStepResult> StepResults { get; }
        public IReadOnlyList<VirtualNestStateResult>? StateResults { get; }
    }
}

namespace IDEA.TestExecutive.Tests.Models
{
    // Which steps each virtual nest of a nest runs; a null step list means the whole script.
    public sealed class PanelExecutionPlan
    {
        public const string FullScriptPortion = PanelAssignment.DefaultPortion;

        public PanelExecutionPlan(string portion, IReadOnlyList<string>? stepNames = null)
        {
            Portion = portion ?? throw new ArgumentNullException(nameof(portion));
            StepNames = stepNames;
        }

        public string Portion { get; }
        public IReadOnlyList<string>? StepNames { get; }

        internal List<Step> SelectSteps(Script script) => script.Steps.OrderBy(step => step.Order)
            .Where(step => StepNames is null || StepNames.Contains(step.Name)).ToList();
    }

    // One unit run by a nest within a panel.
    public sealed class VirtualNestContext : NotifyingModel
    {
        private readonly List<Results.VirtualNestStateResult> _history = new();
        private VirtualNestExecutionState _state;
        private bool? _passed;
        private string? _errorDetails;

        public VirtualNestContext(int virtualNestIndex, int unitIndex, string portion, string? serialCode)
        {
            VirtualNestIndex = virtualNestIndex;
            UnitIndex = unitIndex;
            Portion = portion;
            SerialCode = serialCode;
            _history.Add(new(VirtualNestExecutionState.Pending, DateTime.Now));
        }

        public int VirtualNestIndex { get; }
        public int UnitIndex { get; }
        public string Portion { get; }
        public string? SerialCode { get; }
        public StepResultCollection Results { get; } = new();
        public TestRunResult? Run { get; private set; }
        public IReadOnlyList<Results.VirtualNestStateResult> StateHistory { get { lock (_history) return _history.ToArray(); } }
        public VirtualNestExecutionState State => _state;
        public bool? Passed { get => _passed; private set => Set(ref _passed, value); }
        public string? ErrorDetails { get => _errorDetails; private set => Set(ref _errorDetails, value); }

        internal void SetState(VirtualNestExecutionState state)
        {
            if (_state == state) return;
            _state = state;
            lock (_history) _history.Add(new(state, DateTime.Now));
            Raise(nameof(State));
        }

        internal void Complete(TestRunResult? run, string? error)
        {
            Run = run;
            Passed = run is not null && error is null && run.Passed;
            ErrorDetails = error ?? run?.ErrorDetails;
            SetState(run is null || run.Cancelled || error is not null
                ? VirtualNestExecutionState.Failed : VirtualNestExecutionState.Completed);
        }

        public VirtualNestResult ToResult() => new(this);
    }

    // The virtual nests one nest runs for one panel execution.
    public sealed class PanelContext : NotifyingModel
    {
        private PanelResult? _finalizedResult;
        private string? _currentGroupKey;
        private string? _errorDetails;

        public PanelContext(Guid executionId, bool isDebugExecution, IReadOnlyList<VirtualNestContext> virtualNests)
        {
            ExecutionId = executionId;
            IsDebugExecution = isDebugExecution;
            VirtualNests = virtualNests;
        }

        public Guid ExecutionId { get; }
        public bool IsDebugExecution { get; }
        public IReadOnlyList<VirtualNestContext> VirtualNests { get; }
        public PanelResult? FinalizedResult { get => _finalizedResult; internal set => Set(ref _finalizedResult, value); }
        public string? CurrentGroupKey { get => _currentGroupKey; internal set => Set(ref _currentGroupKey, value); }
        public string? ErrorDetails { get => _errorDetails; internal set => Set(ref _errorDetails, value); }

        internal void SetContext(SynchronizationContext? context)
        {
            Context = context;
            foreach (var unit in VirtualNests) unit.Context = context;
        }
    }

    // One nest's result of a panel execution, virtual nests in the order of PanelContext.VirtualNests.
    public sealed class PanelResult
    {
        public PanelResult(Guid executionId, bool isDebugExecution, IReadOnlyList<VirtualNestResult> virtualNests, bool cancelled)
        {
            ExecutionId = executionId;
            IsDebugExecution = isDebugExecution;
            VirtualNests = virtualNests;
            Cancelled = cancelled;
            Passed = !cancelled && virtualNests.Count > 0 && virtualNests.All(unit => unit.Passed == true);
            ErrorDetails = cancelled ? "Cancelled" : virtualNests.Where(unit => unit.ErrorDetails is not null)
                .Select(unit => $"VirtualNest {unit.VirtualNestIndex}: {unit.ErrorDetails}").FirstOrDefault();
        }

        public Guid ExecutionId { get; }
        public bool IsDebugExecution { get; }
        public IReadOnlyList<VirtualNestResult> VirtualNests { get; }
        public bool Cancelled { get; }
        public bool Passed { get; }
        public string? ErrorDetails { get; }
    }

    public sealed class PhysicalPanelResult
    {
        public PhysicalPanelResult(int nest, PanelResult result)
        {
            Nest = nest;
            Result = result;
        }

        public int Nest { get; }
        public PanelResult Result { get; }
    }

    // A whole panel execution: the results of every contributing nest.
    public sealed class PanelExecutionResult
    {
        public PanelExecutionResult(Guid executionId, IReadOnlyList<PhysicalPanelResult> physicalResults, bool completedNormally)
        {
            ExecutionId = executionId;
            PhysicalResults = physicalResults;
            CompletedNormally = completedNormally;
        }

        public Guid ExecutionId { get; }
        public IReadOnlyList<PhysicalPanelResult> PhysicalResults { get; }
        public bool CompletedNormally { get; }
        public bool Passed => CompletedNormally && PhysicalResults.All(panel => panel.Result.Passed);
    }

    // Collects the results of the nests sharing one panel; finalized when every assigned nest reported.
    public sealed class PanelExecutionCoordinator
    {
        private readonly HashSet<int> _expected;
        private readonly Dictionary<int, (PanelResult Result, bool Normal)> _reported = new();

        public PanelExecutionCoordinator(ResolvedPanelScan scan)
        {
            Scan = scan ?? throw new ArgumentNullException(nameof(scan));
            _expected = scan.Configuration.Assignments?.Select(item => item.Nest).ToHashSet() ?? new HashSet<int>();
        }

        public ResolvedPanelScan Scan { get; }
        public PanelExecutionResult? FinalizedResult { get; private set; }
        public bool Passed => FinalizedResult?.Passed == true;

        internal PanelExecutionResult? Report(int nest, PanelResult result, bool completedNormally)
        {
            lock (_reported)
            {
                _reported[nest] = (result, completedNormally);
                if (FinalizedResult is not null || !_expected.IsSubsetOf(_reported.Keys)) return null;
                FinalizedResult = new PanelExecutionResult(Scan.ExecutionId,
                    _reported.OrderBy(item => item.Key).Select(item => new PhysicalPanelResult(item.Key, item.Value.Result)).ToArray(),
                    _reported.Values.All(item => item.Normal));
                return FinalizedResult;
            }
        }
    }
}
