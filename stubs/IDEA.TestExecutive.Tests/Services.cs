// Stand-in for the maker's test engine services, interfaces and synchronization (IDEA.TestExecutive.Tests.*).
using IDEA.CommonModels.TestRuns.Panel;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.Tests.Models;

namespace IDEA.TestExecutive.Tests.Interfaces
{
    // Marker for the object whose public methods a script's steps call (see TestManager).
    public interface IExplicitTestMethods
    {
    }
}

namespace IDEA.TestExecutive.Tests.Synchronization
{
    // Lets a caller wait until every manager of a synchronized start has finished its run.
    public sealed class TestManagerSynchronizationManager
    {
        private CountdownEvent _pending = new(0);

        public void StartNewSynchronization(int count) => _pending = new CountdownEvent(Math.Max(0, count));

        public void Signal()
        {
            var pending = _pending;
            if (!pending.IsSet) pending.Signal();
        }

        public void Wait() => _pending.Wait();
    }
}

namespace IDEA.TestExecutive.Tests.Services
{
    public interface ITestManager
    {
        int Nest { get; }
        string SerialCode { get; }
    }

    // The latest status and progress of every nest.
    public sealed class MultiTestScriptStatusService
    {
        private (ScriptRunnerStatus Status, int Progress)[] _nests = [];

        public void Initialize(int nestCount)
        {
            lock (this) _nests = new (ScriptRunnerStatus, int)[Math.Max(0, nestCount)];
        }

        public void Update(int nest, ScriptRunnerStatus status, int progress)
        {
            lock (this)
                if (nest >= 0 && nest < _nests.Length) _nests[nest] = (status, progress);
        }

        public IReadOnlyList<(ScriptRunnerStatus Status, int Progress)> Nests { get { lock (this) return _nests.ToArray(); } }
    }

    // Turns finished runs into what the result database stores: one PanelUnitTestRun per unit.
    public static class PanelUploadFactory
    {
        public static PanelUpload Create(FinishedTestResult result, PanelTester tester)
        {
            ArgumentNullException.ThrowIfNull(result);
            var run = result.Run;
            return new PanelUpload(result.ExecutionId, [new PanelUnitTestRun
            {
                ExecutionId = result.ExecutionId, UnitIndex = 0, Nest = run.Nest, SerialCode = run.SerialCode, ScriptId = run.ScriptId,
                ScriptName = run.ScriptName, Passed = run.Passed, StartTime = run.StartTime, EndTime = run.EndTime,
                Tester = tester, StepResults = run.Steps.ToArray()
            }]);
        }

        // A unit run in portions by several nests becomes one unit: steps joined, passed only if every portion passed.
        public static PanelUpload Create(ResolvedPanelScan scan, PanelExecutionResult result,
            IReadOnlyList<PanelUploadMetadata> metadata)
        {
            ArgumentNullException.ThrowIfNull(scan);
            ArgumentNullException.ThrowIfNull(result);
            ArgumentNullException.ThrowIfNull(metadata);
            if (scan.ExecutionId != result.ExecutionId)
                throw new ArgumentException("The result belongs to another panel execution.", nameof(result));
            var parts = result.PhysicalResults.SelectMany(panel =>
            {
                var meta = metadata.FirstOrDefault(item => item.Nest == panel.Nest) ??
                           throw new ArgumentException($"No metadata for nest {panel.Nest}.", nameof(metadata));
                return panel.Result.VirtualNests.Select(unit => (Nest: panel.Nest, Meta: meta, Unit: unit));
            }).ToArray();
            var units = parts.GroupBy(part => part.Unit.UnitIndex).OrderBy(group => group.Key).Select(group =>
            {
                var first = group.First();
                var runs = group.Select(part => part.Unit.Run).OfType<TestRunResult>().ToArray();
                return new PanelUnitTestRun
                {
                    ExecutionId = result.ExecutionId, UnitIndex = group.Key, Nest = first.Nest, ScriptId = scan.ScriptId,
                    SerialCode = group.Select(part => part.Unit.SerialCode).FirstOrDefault(code => code is not null),
                    ScriptName = first.Meta.ScriptName, Tester = first.Meta.Tester,
                    Passed = group.All(part => part.Unit.Passed == true),
                    StartTime = runs.Length > 0 ? runs.Min(run => run.StartTime) : DateTime.Now,
                    EndTime = runs.Length > 0 ? runs.Max(run => run.EndTime) : DateTime.Now,
                    StepResults = group.SelectMany(part => part.Unit.StepResults).ToArray()
                };
            });
            return new PanelUpload(result.ExecutionId, units);
        }
    }
}
