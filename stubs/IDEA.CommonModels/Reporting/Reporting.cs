// Stand-in for the maker's report builder (IDEA.CommonModels.Reporting): plain-text test report for the printer.
using System.Text;
using IDEA.CommonModels.Interfaces;
using IDEA.CommonModels.TestRuns;

namespace IDEA.CommonModels.Reporting;

/// <summary>
/// Builds a plain-text report from a run. GenerateTestRunReport gives empty text when the print
/// mode excludes the run's verdict. Otherwise the text has the tester line, script, serial, date
/// and duration, then one line per step, indented two spaces per parent level (counting at most
/// 32), with error lines when asked, and the overall result.
/// </summary>
public class TestExecReport
{
    public TestExecReport(string text) => Text = text ?? "";

    public string Text { get; }
    public bool IsEmpty => string.IsNullOrEmpty(Text);
}

public static class TestRunReportUtilities
{
    // Empty when the print mode excludes the run's verdict.
    public static TestExecReport GenerateTestRunReport(ITETestRun run, TestRunPrintMode mode, ITesterDefinition tester, bool printError)
    {
        ArgumentNullException.ThrowIfNull(run);
        bool print = mode switch
        {
            TestRunPrintMode.Any => true,
            TestRunPrintMode.OnlyPass => run.Passed,
            TestRunPrintMode.OnlyFail => !run.Passed,
            _ => false
        };
        return new TestExecReport(print ? BuildText(run, tester, printError) : "");
    }

    // A sample report (test page) built from defaults.
    public static string GenerateDefaultReportText(ITesterDefinition? tester)
    {
        var now = DateTime.Now;
        var run = new SampleRun("Test page", "0000000000", 0, true, now, now,
            [new SampleStep(null, "Printer test", true, "OK", null)]);
        return BuildText(run, tester ?? new TesterDefinition("Tester", "0000", "Line"), true);
    }

    private static string BuildText(ITETestRun run, ITesterDefinition? tester, bool printError)
    {
        var text = new StringBuilder();
        if (tester is not null)
            text.AppendLine($"Tester: {tester.Name}  S/N: {tester.SerialNumber}  Line: {tester.ProductionLine}");
        text.AppendLine($"Script: {run.ScriptName}");
        text.AppendLine($"Serial: {run.SerialCode}  Nest: {run.Nest}");
        text.AppendLine($"Date: {run.EndTime:yyyy-MM-dd HH:mm:ss}  Time: {(run.EndTime - run.StartTime).TotalSeconds:0.0} s");
        foreach (var step in run.StepResults)
        {
            string indent = new(' ', 2 * Depth(step));
            text.AppendLine($"{indent}{step.Name}: {(step.Passed ? "PASS" : "FAIL")}{(string.IsNullOrEmpty(step.Value) ? "" : " " + step.Value)}");
            if (printError && !step.Passed && !string.IsNullOrEmpty(step.ErrorMessage))
                text.AppendLine($"{indent}  Error: {step.ErrorMessage}");
        }
        text.AppendLine($"Result: {(run.Passed ? "PASS" : "FAIL")}");
        return text.ToString();
    }

    private static int Depth(ITEStepResult step)
    {
        int depth = 0;
        for (var parent = step.Parent; parent is not null && depth < 32; parent = parent.Parent) depth++;
        return depth;
    }

    private sealed record SampleStep(ITEStepResult? Parent, string Name, bool Passed, string? Value, string? ErrorMessage) : ITEStepResult;

    private sealed record SampleRun(string ScriptName, string? SerialCode, int Nest, bool Passed, DateTime StartTime,
        DateTime EndTime, IEnumerable<ITEStepResult> StepResults) : ITETestRun;
}
