using IDEA.CommonModels.TestRuns.Panel;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.Tests;
using IDEA.TestExecutive.Tests.Models;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace IDEA.TestExecutive.App.Services
{
    /// <summary>Coordinates one frozen panel across all of its application contributors.</summary>
    public sealed class PanelApplicationRun : System.IDisposable
    {
        private readonly System.Collections.Generic.IReadOnlyList<TestManager> managers;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly TaskCompletionSource handoff =
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private int started;
        /// <summary>Creates the run and begins all local contributors together.</summary>
        public PanelApplicationRun(ResolvedPanelScan scan,
            System.Collections.Generic.IReadOnlyList<TestManager> managers,
            System.Func<TestManager, PanelExecutionPlan> planFactory,
            System.Collections.Generic.IReadOnlyList<PanelUploadMetadata> metadata)
        {
            System.ArgumentNullException.ThrowIfNull(scan);
            System.ArgumentNullException.ThrowIfNull(managers);
            System.ArgumentNullException.ThrowIfNull(planFactory);
            System.ArgumentNullException.ThrowIfNull(metadata);
            if (!managers.Select(manager => manager.Nest).Order()
                .SequenceEqual(scan.Configuration.Assignments.Select(item => item.Nest).Distinct().Order()))
            {
                throw new System.ArgumentException(
                    "All required physical contributors must be ready before launch.");
            }
            Scan = scan;
            this.managers = System.Array.AsReadOnly(managers.ToArray());
            Metadata = System.Array.AsReadOnly(metadata.ToArray());
            Coordinator = new PanelExecutionCoordinator(scan);
            var startedManagers = new System.Collections.Generic.List<TestManager>();
            try
            {
                foreach (var manager in this.managers)
                {
                    manager.PrepareNewRun(true, true);
                }
                foreach (var manager in this.managers)
                {
                    manager.BeginPanel(scan, planFactory(manager), Coordinator);
                    startedManagers.Add(manager);
                }
                ValidateCoverage(scan, managers);
            }
            catch
            {
                foreach (var manager in startedManagers)
                {
                    manager.ResetPanel();
                }
                foreach (var manager in this.managers)
                {
                    manager.DiscardPreparedRun();
                }
                cancellation.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Ensures every frozen assignment is exactly one persisted panel unit.
        /// </summary>
        private static void ValidateCoverage(ResolvedPanelScan scan,
            System.Collections.Generic.IReadOnlyList<TestManager> managers)
        {
            if (scan.Configuration.Assignments.Any(assignment =>
                !managers.Single(manager => manager.Nest == assignment.Nest).Panel.VirtualNests.Any(unit =>
                    unit.VirtualNestIndex == scan.Units.Single(item => item.UnitIndex == assignment.UnitIndex)
                        .VirtualNestIndex && unit.Portion == assignment.Portion)))
            {
                throw new System.ArgumentException(
                    "Plans must cover every frozen assignment exactly once.");
            }
        }
        /// <summary>The immutable frozen panel being executed.</summary>
        public ResolvedPanelScan Scan { get; }
        /// <summary>Shared cooperative coordination for this panel.</summary>
        public PanelExecutionCoordinator Coordinator { get; }
        /// <summary>Exact accepted cohort metadata captured for results.</summary>
        public System.Collections.Generic.IReadOnlyList<PanelUploadMetadata> Metadata { get; }
        /// <summary>Managers participating in this one panel.</summary>
        public System.Collections.Generic.IReadOnlyList<TestManager> Managers => managers;
        /// <summary>True after cancellation, pass, fail, or fault.</summary>
        public bool Finished { get; private set; }
        /// <summary>Completes after every contributor reports its exact upload result.</summary>
        public Task HandoffCompleted => handoff.Task;
        /// <summary>Most recent shared execution fault.</summary>
        public System.Exception? Error { get; private set; }
        /// <summary>Durable result delivery attached by the caller before handoff completes.</summary>
        public PanelResultDelivery? Delivery { get; internal set; }
        /// <summary>Starts all local contributors together.</summary>
        public async Task RunAsync()
        {
            if (System.Threading.Interlocked.Exchange(ref started, 1) != 0)
            {
                throw new System.InvalidOperationException(
                    "A panel application execution can only launch once.");
            }
            // Each contributor runs on its own thread.
            var execution = managers
                .Select(manager => Task.Run(() => RunContributorAsync(manager)))
                .ToArray();
            try
            {
                await Task.WhenAll(execution).ConfigureAwait(false);
            }
            catch (System.Exception error)
            {
                Error = error;
                throw;
            }
            finally
            {
                Finished = true;
            }
        }
        private async Task RunContributorAsync(TestManager manager)
        {
            try
            {
                await manager.RunPanelAsync(cancellation.Token).ConfigureAwait(false);
            }
            catch
            {
                cancellation.Cancel();
                throw;
            }
        }
        /// <summary>Stops handoff waiters when preparation fails before hardware launch.</summary>
        internal void Abandon()
        {
            Error = new System.InvalidOperationException("Panel preparation failed before launch.");
            Finished = true;
            handoff.TrySetResult();
        }

        /// <summary>Captures an execution failure even when no result upload was delivered.</summary>
        internal void RecordFailure(System.Exception error)
        {
            Error = error;
            Finished = true;
        }

        /// <summary>Completes contributor handoff monitoring after durable result delivery.</summary>
        internal void CompleteHandoff()
        {
            handoff.TrySetResult();
        }
        /// <summary>Cooperatively cancels all managers and running tests.</summary>
        public void Cancel()
        {
            cancellation.Cancel();
        }
        /// <summary>Pauses all currently running contributors.</summary>
        public void Pause()
        {
            foreach (var manager in managers)
            {
                if (manager.Status == ScriptRunnerStatus.Running)
                {
                    manager.Pause();
                }
            }
        }
        /// <summary>Continues all currently paused contributors.</summary>
        public void Resume()
        {
            foreach (var manager in managers)
            {
                if (manager.Status == ScriptRunnerStatus.Paused)
                {
                    manager.Continue();
                }
            }
        }
        /// <inheritdoc />
        public void Dispose() { cancellation.Dispose(); }
    }
}
