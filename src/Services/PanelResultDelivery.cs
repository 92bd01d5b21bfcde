/*
 * Pushes one panel upload through three resumable stages: a database commit, per-unit statistics
 * counting and external reporting. Flags remember which stages finished, so a retry of
 * DeliverAsync resumes at the first unfinished stage and does not repeat completed side effects. A
 * single-slot semaphore serializes DeliverAsync and ResolveReportAsync, so two attempts never run
 * stages at the same time. The caller supplies the commit, count and report actions as delegates,
 * and this class only sequences them and keeps the flags, State and Error up to date.
 */
using IDEA.CommonModels.TestRuns.Panel;
using IDEA.TestRuns.Services;
using Serilog;
using System.Threading.Tasks;
namespace IDEA.TestExecutive.App.Services
{
    /// <summary>
    /// Coordinates one idempotent panel result upload and its subsequent side effects.
    /// </summary>
    public sealed class PanelResultDelivery
    {
        /// <summary>
        /// Persists the upload. Its returned disposition is only logged, and any completion,
        /// whatever the disposition, marks the upload as committed.
        /// </summary>
        private readonly System.Func<PanelUpload,
            System.Threading.CancellationToken,
            Task<PanelCommitResult>> commit;
        /// <summary>
        /// Invoked once per unit with the execution id, unit index and pass flag. A unit whose call
        /// returned is never counted again on a retry.
        /// </summary>
        private readonly System.Action<System.Guid, int, bool> count;
        /// <summary>
        /// Receives the whole unit list in one call. If it throws, ReportUncertain stays set.
        /// </summary>
        private readonly System.Action<System.Collections.Generic.IReadOnlyList<PanelUnitTestRun>> report;
        private readonly System.Threading.SemaphoreSlim gate = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Index of the next unit to count, kept across failed attempts. With four units and a
        /// throw on index 2, the retry starts again at index 2.
        /// </summary>
        private int countedUnits;
        /// <summary>Groups the recoverable states of one delivery attempt.</summary>
        public PanelResultDelivery(PanelUpload upload,
            System.Func<PanelUpload, System.Threading.CancellationToken, Task<PanelCommitResult>> commit,
            System.Action<System.Guid, int, bool> count,
            System.Action<System.Collections.Generic.IReadOnlyList<PanelUnitTestRun>> report)
        {
            Upload = upload ?? throw new System.ArgumentNullException(nameof(upload));
            this.commit = commit ?? throw new System.ArgumentNullException(nameof(commit));
            this.count = count ?? throw new System.ArgumentNullException(nameof(count));
            this.report = report ?? throw new System.ArgumentNullException(nameof(report));
        }
        /// <summary>The canonical upload being committed.</summary>
        public PanelUpload Upload { get; }
        /// <summary>True when the database owns the exact upload.</summary>
        public bool Committed { get; private set; }
        /// <summary>Overall visible save state.</summary>
        public ResultDeliveryState State { get; private set; }
        /// <summary>Unit counts have been applied for recovery.</summary>
        public bool StatisticsCompleted { get; private set; }
        /// <summary>Printer, archive, relay, and socket actions have completed.</summary>
        public bool ReportCompleted { get; private set; }
        /// <summary>True while an external print result needs operator confirmation.</summary>
        public bool ReportUncertain { get; private set; }
        /// <summary>The most recent failure message.</summary>
        public System.Exception? Error { get; private set; }
        /// <summary>Committed, counted, and reported.</summary>
        public bool IsComplete => Committed && StatisticsCompleted && ReportCompleted;
        /// <summary>Continues from the first incomplete step and blocks duplicate attempts.</summary>
        public async Task DeliverAsync(System.Threading.CancellationToken token = default)
        {
            // The wait happens before the try block. A cancellation while waiting therefore throws
            // without releasing a slot it never took and without touching Error.
            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                Log.Information("Panel delivery attempt {PanelExecutionId} already committed {Committed}",
                    Upload.ExecutionId, Committed);
                // Clears the previous attempt's failure so that Error reflects only this attempt.
                Error = null;
                await CommitAsync(token).ConfigureAwait(false);
                // Units are rebuilt from Upload on every attempt. Resuming the count by index
                // assumes the same upload yields the same units in the same order.
                var units = PanelUnitTestRun.Create(Upload);
                // Counting comes before reporting, so report is never called in an attempt whose
                // counting threw.
                CountUnits(units);
                ReportUnits(units);
            }
            catch (System.OperationCanceledException cancelled)
            {
                Log.Information("Panel delivery cancelled {PanelExecutionId}",
                    Upload.ExecutionId);
                Error = cancelled;
                throw;
            }
            catch (System.Exception error)
            {
                Log.Error(error, "Panel delivery failed {PanelExecutionId} committed {Committed} statistics {StatisticsCompleted} report uncertain {ReportUncertain}",
                    Upload.ExecutionId, Committed, StatisticsCompleted, ReportUncertain);
                Error = error;
                throw;
            }
            finally
            {
                gate.Release();
            }
        }
        private async Task CommitAsync(System.Threading.CancellationToken token)
        {
            // A retry after a successful commit goes straight to counting and avoids a second
            // upload.
            if (Committed)
            {
                return;
            }
            State = ResultDeliveryState.Saving;
            PanelCommitResult disposition;
            try
            {
                disposition = await commit(Upload, token).ConfigureAwait(false);
            }
            catch
            {
                // Failed is only set for commit errors. Failures in later stages leave State at
                // Committed.
                State = ResultDeliveryState.Failed;
                throw;
            }
            Log.Information("Panel upload committed {PanelExecutionId} disposition {CommitDisposition}",
                    Upload.ExecutionId, disposition);
            Committed = true;
            State = ResultDeliveryState.Committed;
        }
        private void CountUnits(System.Collections.Generic.IReadOnlyList<PanelUnitTestRun> units)
        {
            while (countedUnits < units.Count)
            {
                var unit = units[countedUnits];
                count(unit.ExecutionId, unit.UnitIndex, unit.Passed);
                countedUnits++;
            }
            // Reached only when every unit's count call has returned. With zero units the loop is
            // skipped and the flag is set at once.
            StatisticsCompleted = true;
        }
        private void ReportUnits(System.Collections.Generic.IReadOnlyList<PanelUnitTestRun> units)
        {
            if (ReportCompleted)
            {
                return;
            }
            if (ReportUncertain)
            {
                throw new System.InvalidOperationException("Confirm the previous print outcome before retrying reporting.");
            }
            // Raised before the external call. If report throws, the outcome is treated as
            // unknown, and later attempts throw at the check above until ResolveReportAsync
            // settles it.
            ReportUncertain = true;
            report(units);
            Log.Information("Panel output handling completed {PanelExecutionId}",
                    Upload.ExecutionId);
            ReportCompleted = true;
            ReportUncertain = false;
        }
        /// <summary>Resolves a reported external print failure without changing canonical data.</summary>
        public async Task ResolveReportAsync(bool wasPrinted,
            System.Threading.CancellationToken token = default)
        {
            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (!ReportUncertain)
                {
                    throw new System.InvalidOperationException("There is no uncertain report to resolve.");
                }
                // True marks reporting as done, so the next DeliverAsync skips it. False only
                // clears the uncertainty, so the next attempt calls report again.
                ReportCompleted = wasPrinted;
                ReportUncertain = false;
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
