// Stand-in for the maker's test engine models (IDEA.TestExecutive.Tests.Models): run status, step and run results.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using IDEA.CommonModels.Interfaces;
using IDEA.TestExecutive.DB;

namespace IDEA.TestExecutive.Tests.Models;

public enum ScriptRunnerStatus
{
    Ready,
    Running,
    Paused
}

// Property-change notification; posted through Context when one is set and it is not the current one.
public abstract class NotifyingModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    internal SynchronizationContext? Context { get; set; }

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected internal void Raise([CallerMemberName] string? name = null)
    {
        var args = new PropertyChangedEventArgs(name);
        var context = Context;
        if (context is null || ReferenceEquals(context, SynchronizationContext.Current))
            PropertyChanged?.Invoke(this, args);
        else
            context.Post(_ => PropertyChanged?.Invoke(this, args), null);
    }
}

// One executed step. A step without a method is a label: it passes and is hidden.
public sealed class StepResult : ITEStepResult
{
    public StepResult(Step step, bool passed, string? errorMessage, string? value, TimeSpan duration)
    {
        StepId = step.Id;
        Order = step.Order;
        Name = step.Name;
        Method = step.Method;
        Passed = passed;
        ErrorMessage = errorMessage;
        Value = value;
        Duration = duration;
    }

    public int StepId { get; }
    public int Order { get; }
    public string Name { get; }
    public string Method { get; }
    public bool Passed { get; }
    public string? ErrorMessage { get; }
    public string? Value { get; }
    public TimeSpan Duration { get; }
    public bool IsHidden => string.IsNullOrWhiteSpace(Method);
    public ITEStepResult? Parent => null;
}

// The results of one run, in step order.
public sealed class StepResultCollection
{
    private readonly List<StepResult> _items = new();

    public int Count { get { lock (_items) return _items.Count; } }

    internal void Add(StepResult result) { lock (_items) _items.Add(result); }

    internal void Clear() { lock (_items) _items.Clear(); }

    public IEnumerable<ITEStepResult> GetOrderedPositionedResultsCopy(bool includeHidden)
    {
        lock (_items)
            return _items.Where(step => includeHidden || !step.IsHidden).OrderBy(step => step.Order).ToArray();
    }
}

// One finished run of the script on one unit.
public sealed class TestRunResult : ITETestRun
{
    public TestRunResult(Guid executionId, int nest, Script script, string? serialCode, DateTime startTime,
        DateTime endTime, IReadOnlyList<StepResult> steps, bool cancelled)
    {
        ExecutionId = executionId;
        Nest = nest;
        ScriptId = script.Id;
        ScriptName = script.Name;
        SerialCode = serialCode;
        StartTime = startTime;
        EndTime = endTime;
        Steps = steps;
        Cancelled = cancelled;
        Passed = !cancelled && steps.All(step => step.Passed);
    }

    public Guid ExecutionId { get; }
    public int Nest { get; }
    public int ScriptId { get; }
    public string ScriptName { get; }
    public string? SerialCode { get; }
    public DateTime StartTime { get; }
    public DateTime EndTime { get; }
    public IReadOnlyList<StepResult> Steps { get; }
    public bool Cancelled { get; }
    public bool Passed { get; }
    public string? ErrorDetails => Cancelled ? "Cancelled" : Steps.FirstOrDefault(step => !step.Passed)?.ErrorMessage;
    IEnumerable<ITEStepResult> ITETestRun.StepResults => Steps;
}

// What TestManager.TestFinished hands over when an ordinary run ends.
public sealed class FinishedTestResult
{
    public FinishedTestResult(TestRunResult run) => Run = run ?? throw new ArgumentNullException(nameof(run));

    public TestRunResult Run { get; }
    public Guid ExecutionId => Run.ExecutionId;
    public int Nest => Run.Nest;
    public bool Passed => Run.Passed;

    public ITETestRun CreateReportRun() => Run;
}
