// Stand-in for the maker's panel result types (IDEA.CommonModels.TestRuns.Panel): what one execution uploads, unit by unit.
using IDEA.CommonModels.Interfaces;
using IDEA.CommonModels.TestRuns;

namespace IDEA.CommonModels.TestRuns.Panel;

public enum PanelCommitResult
{
    Committed,
    AlreadyCommitted
}

public enum PanelReportPolicy
{
    Disabled,
    PerUnit
}

// The tester frozen when an execution starts.
public sealed class PanelTester : TesterDefinition
{
    public PanelTester(string name, string serialNumber, string productionLine)
        : base(name, serialNumber, productionLine) { }
}

public sealed class PanelUploadMetadata
{
    public PanelUploadMetadata(int nest, string scriptName, PanelTester tester)
    {
        Nest = nest;
        ScriptName = scriptName ?? "";
        Tester = tester ?? throw new ArgumentNullException(nameof(tester));
    }

    public int Nest { get; }
    public string ScriptName { get; }
    public PanelTester Tester { get; }
}

// One logical unit's run within an execution (a single-nest test is an execution of one unit).
public sealed class PanelUnitTestRun : ITETestRun
{
    public Guid ExecutionId { get; init; }
    public int UnitIndex { get; init; }
    public int Nest { get; init; }
    public string? SerialCode { get; init; }
    public int ScriptId { get; init; }
    public string ScriptName { get; init; } = "";
    public bool Passed { get; init; }
    public DateTime StartTime { get; init; }
    public DateTime EndTime { get; init; }
    public PanelTester Tester { get; init; } = new("", "", "");
    public IReadOnlyList<ITEStepResult> StepResults { get; init; } = [];
    IEnumerable<ITEStepResult> ITETestRun.StepResults => StepResults;

    // The upload's units in unit order.
    public static IReadOnlyList<PanelUnitTestRun> Create(PanelUpload upload)
    {
        ArgumentNullException.ThrowIfNull(upload);
        return upload.Units.OrderBy(unit => unit.UnitIndex).ToArray();
    }
}

// Everything one execution stores: its id and one run per unit.
public sealed class PanelUpload
{
    public PanelUpload(Guid executionId, IEnumerable<PanelUnitTestRun> units)
    {
        ExecutionId = executionId;
        Units = units?.ToArray() ?? throw new ArgumentNullException(nameof(units));
    }

    public Guid ExecutionId { get; }
    public IReadOnlyList<PanelUnitTestRun> Units { get; }
}
