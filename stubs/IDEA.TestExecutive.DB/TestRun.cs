// Stand-in for the maker's IDEA.TestExecutive.DB.Models test-run rows: one unit's stored run
// (table test_run) and its step results (table step_result).
namespace IDEA.TestExecutive.DB.Models;

public class TestRun
{
    public int Id { get; set; }
    public Guid ExecutionId { get; set; }
    public int UnitIndex { get; set; }
    public int Nest { get; set; }
    public string Serial { get; set; } = "";
    public int ScriptId { get; set; }
    public string ScriptName { get; set; } = "";
    public string TesterName { get; set; } = "";
    public string TesterSerial { get; set; } = "";
    public string ProductionLine { get; set; } = "";
    public bool Passed { get; set; }
    public DateTime TestStart { get; set; }
    public DateTime TestEnd { get; set; }
    public List<TestRunStep> Steps { get; set; } = new();
}

public class TestRunStep
{
    public int Id { get; set; }
    public int TestRunId { get; set; }
    public int StepOrder { get; set; }
    public string StepName { get; set; } = "";
    public bool Passed { get; set; }
    public string? Value { get; set; }
    public string? Message { get; set; }
}
