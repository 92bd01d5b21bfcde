/*
 * Connects the barcode state machine to the test managers. A barcode-read event stores the latest
 * scan and then either publishes its panels to PanelScans or writes serial codes into nests.
 * Unit-inserted events, which are subscribed only in panel modes, consume a published panel or
 * apply the latest scan to one nest. The test-notification callbacks decide whether a single-nest
 * or all-nest start is cancelled. scanGeneration is incremented by startup, model change, script
 * change and ClearPendingScans, so a barcode read still in flight when one of these resets happens
 * discards its result.
 */
using IDEA.CommonModels.Interfaces.Tests;
using IDEA.CommonModels.Models;
using IDEA.Hardware.Interfaces;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Models.ScriptChanger;
using IDEA.TestExecutive.App.ScriptChanger;
using IDEA.TestExecutive.Core;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.Interfaces;
using IDEA.TestExecutive.Interfaces.Tests;
using IDEA.TestExecutive.Properties;
using Serilog;
using System.Linq;
using System.Threading.Tasks;
namespace IDEA.TestExecutive.App.Services
{
    public class ScriptChangerService : IScriptChangerService
    {
        /// <summary>
        /// Cancel reason for a start that has an assigned panel while the concrete test manager
        /// service does not report panel execution as configured.
        /// </summary>
        private const string PanelStartUnavailable =
            "Panel scan is resolved; panel result persistence and application output integration are required before starting.";
        /// <summary>
        /// Cancel reason for a nest that has a serial code while the script changer still requires
        /// a panel scan for it.
        /// </summary>
        private const string PanelScanMissing = "A validated panel scan must be assigned to this nest before starting.";
        public readonly IStateMachine StateMachine;
        private readonly IScriptChanger ScriptChanger;
        private readonly ITestManagerService TestManagerService;
        /// <summary>
        /// Set for the whole of a ReadBarcode await. Read requests that arrive in the meantime are
        /// dropped, not queued.
        /// </summary>
        private bool readingBarcode;
        /// <summary>
        /// Incremented on each reset. A read compares the value it captured before its await to
        /// detect that a reset happened while it waited.
        /// </summary>
        private int scanGeneration;
        /// <summary>Gets whether last scanned barcode is valid</summary>
        /// <returns>True/False</returns>
        private static bool IsScanValid(ScriptChangerResult scriptChangerResult)
        {
            // Only Ok and ModelChanged are valid. Null and every other result, including Aborted,
            // are invalid.
            return
                scriptChangerResult != null &&
                scriptChangerResult.Result is BarcodeResult.Ok or BarcodeResult.ModelChanged;
        }
        /// <summary>Cancels a panel start when panel execution is not configured.</summary>
        private void ValidatePanelStart(TestCancelEventArgs cancelEvent)
        {
            // Passing requires the concrete TestManagerService. Any other ITestManagerService
            // implementation always gets the start cancelled.
            if (TestManagerService is TestManagerService manager && manager.PanelExecutionConfigured)
            {
                return;
            }
            cancelEvent.SetCancel(PanelStartUnavailable);
        }
        /// <summary>Last scanned barcode</summary>
        public ScriptChangerResult? LatestScan { get; private set; }

        /// <summary>Currently published panel scans used by persisting script changers.</summary>
        public PanelScanSession PanelScans { get; } = new PanelScanSession();
        /// <summary>
        /// Registers for test notifications before the Dummy check. With a disabled changer the
        /// start and finish callbacks therefore still run, but no state machine events are
        /// subscribed.
        /// </summary>
        public ScriptChangerService(ITestManagerService testManagerService, IScriptChanger scriptChanger, IStateMachine stateMachine)
        {
            TestManagerService = testManagerService;
            ScriptChanger = scriptChanger;
            StateMachine = stateMachine;
            LatestScan = new ScriptChangerResult();
            // Subscribe test notification
            TestManagerService.AddNotification(this);
            // If is DummyScriptChanger
            if (ScriptChanger is DummyScriptChanger)
            {
                Log.Verbose("Script changer is disabled");
                return;
            }
            if (ScriptChanger.Type is TestManagerMode.BasicPanel or TestManagerMode.CustomPanel)
            {
                // Removing before adding keeps a single subscription if this handler is already
                // attached.
                StateMachine.EventUnitInserted -= UnitInserted;
                StateMachine.EventUnitInserted += UnitInserted;
            }
            StateMachine.EventReadBarcode -= ReadBarcode;
            StateMachine.EventReadBarcode += ReadBarcode;
        }
        /// <inheritdoc />
        public void ClearPendingScans()
        {
            // Performs the same reset as the configure methods, without reconfiguring the changer.
            scanGeneration++;
            LatestScan = null;
            PanelScans.Reset();
        }
        /// <summary>Configures the tester on app startup.</summary>
        public Task ConfigureTesterOnStartup()
        {
            scanGeneration++;
            LatestScan = null;
            PanelScans.Reset();
            return ScriptChanger.ConfigureTesterOnStartup(StateMachine, TestManagerService.GetModelProvider());
        }
        /// <summary>Configures the tester when the model changes.</summary>
        public Task ConfigureTesterOnModelChanged()
        {
            scanGeneration++;
            LatestScan = null;
            PanelScans.Reset();
            return ScriptChanger.ConfigureTesterOnModelChanged(StateMachine, TestManagerService.GetModelProvider());
        }
        public async void SetCurrentScript(DB.Script script)
        {
            scanGeneration++;
            LatestScan = null;
            PanelScans.Reset();
            // The scan state is reset before the validity check, so even a rejected script change
            // discards pending scans.
            if (!ScriptChanger.ScriptChangerValid())
            {
                Log.Warning("Cannot set current script, invalid script changer.");
                return;
            }
            ScriptChanger.SetCurrentScript(script);
        }
        /// <summary>Sets last barcode reader state machine ready</summary>
        public void StateMachineReady()
        {
            StateMachine.Ready();
        }
        /// <summary>Event: Barcode read requested for a nest.</summary>
        private async void ReadBarcode(IStateMachine sender, int nest)
        {
            if (readingBarcode)
            {
                return;
            }
            if (!ScriptChanger.ScriptChangerValid())
            {
                Log.Warning("Cannot read barcode, invalid script changer.");
                return;
            }
            readingBarcode = true;
            // Captured before the await so that the check below can detect a reset during the
            // read.
            var generation = scanGeneration;
            LatestScan = null;
            PanelScans.InvalidatePending();
            try
            {
                var scan = await ScriptChanger.ReadBarcode(sender, TestManagerService, nest);
                // A stale read returns without touching LatestScan, which the reset has already
                // set to null.
                if (generation != scanGeneration)
                {
                    return;
                }
                // An aborted read leaves LatestScan null, so neither insertion handling nor start
                // checks can use an earlier scan.
                if (scan.Result == BarcodeResult.Aborted)
                {
                    return;
                }
                Log.Information("Scan Result: {@SerialNumber}", scan);
                LatestScan = scan;
                // If scan holds panels, publish them
                if (IsScanValid(scan) && scan.Panels.Count > 0)
                {
                    // Panel scans return here and never reach the serial assignment below. The
                    // flag tells Publish whether the changer runs in a panel mode.
                    PanelScans.Publish(scan.Panels,
                        ScriptChanger.Type is TestManagerMode.BasicPanel or TestManagerMode.CustomPanel);
                    return;
                }
            }
            catch (System.Exception ex)
            {
                LatestScan = null;
                PanelScans.InvalidatePending();
                Log.Error(ex, "Could not read barcode");
                return;
            }
            finally
            {
                readingBarcode = false;
            }
            // Runs after the finally block, so readingBarcode is already cleared while serial
            // codes are assigned.
            if (!IsScanValid(LatestScan)) { Log.Warning("Scan is not valid, skipping serial code assignment to nest"); return; }
            switch (ScriptChanger.Type)
            {
                case TestManagerMode.SinglePanel:
                    // Only the first barcode is used. An empty barcode list passes null as the
                    // serial code.
                    SetScanInNest(nest, LatestScan.Barcodes.FirstOrDefault());
                    break;
                case TestManagerMode.MultiPanel or TestManagerMode.AllInOne:
                    // Set 1 unique serial number for all managers
                    nest = 0;
                    foreach (var _ in LatestScan.Barcodes)
                    {
                        TestManagerService.SetSingleNestSerialCode(nest, LatestScan.Barcodes[nest]);
                        nest++;
                    }
                    break;
                case TestManagerMode.BasicPanel or TestManagerMode.CustomPanel:
                    // Panel control commands never create ordinary serial assignments.
                    break;
            }
        }
        /// <summary>Event: Unit inserted in nest.</summary>
        /// <param name="sender"></param>
        /// <param name="nest">Nest</param>
        private void UnitInserted(IStateMachine sender, int nest)
        {
            // A published panel for this nest takes priority. When Consume reports that it handled
            // the nest, the latest scan is left untouched.
            if (PanelScans.Consume(nest))
            {
                return;
            }
            if (LatestScan?.Panels.Count > 0)
            {
                // Panel scans are bound only by the explicit start process.
                return;
            }
            if (!IsScanValid(LatestScan))
            {
                return;
            }
            SetScanInNest(nest, LatestScan.Barcodes.FirstOrDefault());
            // Cleared after use so the next inserted unit cannot reuse the same serial code. A
            // further insertion needs a new scan.
            LatestScan = null;
        }
        private void SetScanInNest(int nest, string serialNumber)
        {
            TestManagerService.SetSingleNestSerialCode(nest, serialNumber);
        }

        /// <inheritdoc />
        public bool RequiresPanelScan(int nest)
        {
            // Only the concrete service can veto here. When it reports panel execution as
            // unconfigured, no nest requires a panel scan, while other service implementations
            // fall through to the changer check.
            if (TestManagerService is TestManagerService manager && !manager.PanelExecutionConfigured)
            {
                return false;
            }
            // Changers not derived from ScriptChangerBase never require a panel scan.
            return ScriptChanger is ScriptChangerBase changerBase && changerBase.RequiresPanelScan(nest);
        }

        /// <summary>Event: Nest is starting a test</summary>
        /// <param name="nest">Nest</param>
        /// <returns>Unit in nest has a valid serial number</returns>
        public Task OnNestStarting(int nest, TestCancelEventArgs cancelEvent)
        {
            // The checks run in priority order. An assigned panel decides on its own, then a nest
            // without a serial code starts freely, then a missing required panel cancels. After
            // that, disabled barcodes or a panel mode allow the start, and otherwise the latest
            // scan must be valid.
            if (PanelScans.GetAssigned(nest) != null)
            {
                ValidatePanelStart(cancelEvent);
                return Task.CompletedTask;
            }
            // If no serial number has been assigned, do not cancel test
            if (string.IsNullOrWhiteSpace(TestManagerService.GetSerialCode(nest)))
            {
                return Task.CompletedTask;
            }
            if (RequiresPanelScan(nest))
            {
                cancelEvent.SetCancel(PanelScanMissing);
                return Task.CompletedTask;
            }
            // If barcode is disabled, do not cancel test
            if (!SettingsManager.Instance.BarcodeSettings.Enabled)
            {
                return Task.CompletedTask;
            }
            // Panel modes do not validate the last scan at nest start.
            if (ScriptChanger.Type is TestManagerMode.BasicPanel or TestManagerMode.CustomPanel)
            {
                return Task.CompletedTask;
            }
            // Scan is not valid
            if (!IsScanValid(LatestScan))
            {
                cancelEvent.SetCancel(Resource.ModelInvalid);
            }
            return Task.CompletedTask;
        }
        /// <summary>Event: All nests are starting a test</summary>
        /// <param name="cancelEvent">Cancel event</param>
        /// <returns>Unit in nest has a valid serial number</returns>
        public Task OnAllNestsStarting(TestCancelEventArgs cancelEvent)
        {
            // Mirrors OnNestStarting across all managers. One nest with an assigned panel makes
            // the whole start depend on panel configuration, and one nest with a serial code but a
            // missing required panel cancels the start of every nest.
            if (TestManagerService.TestManagers.Any(manager => PanelScans.GetAssigned(manager.Nest) != null))
            {
                ValidatePanelStart(cancelEvent);
                return Task.CompletedTask;
            }
            // If no serial number has been assigned to any nest, do not cancel test
            if (TestManagerService.TestManagers.All(manager => string.IsNullOrWhiteSpace(manager.SerialCode)))
            {
                return Task.CompletedTask;
            }
            // Only nests that already have a serial code are checked for a required panel scan,
            // matching the empty-serial shortcut above.
            if (TestManagerService.TestManagers.Any(manager =>
                !string.IsNullOrWhiteSpace(manager.SerialCode) && RequiresPanelScan(manager.Nest)))
            {
                cancelEvent.SetCancel(PanelScanMissing);
                return Task.CompletedTask;
            }
            // If barcode is disabled, do not cancel test
            if (!SettingsManager.Instance.BarcodeSettings.Enabled)
            {
                return Task.CompletedTask;
            }
            // Panel modes do not validate the last scan at start.
            if (ScriptChanger.Type is TestManagerMode.BasicPanel or TestManagerMode.CustomPanel)
            {
                return Task.CompletedTask;
            }
            // Scan is not valid
            if (!IsScanValid(LatestScan))
            {
                // LatestScan is one shared value, so a single invalid or missing scan cancels the
                // start of all nests.
                cancelEvent.SetCancel(Resource.ModelInvalid);
            }
            return Task.CompletedTask;
        }
        /// <summary>Event: Nest test finished</summary>
        /// <param name="nest">Nest</param>
        /// <param name="result">Test result</param>
        public Task OnNestFinished(int nest, bool result)
        {
            // Called whenever a nest finishes, whether it passed or failed, so the nest's panel
            // entry is released for the next run.
            PanelScans.Release(nest);
            Log.Debug("On nest finished ScriptChanger. Nest:{Nest}, passed:{Result}", nest, result);
            return Task.CompletedTask;
        }
        /// <summary>Event: All nest test finished</summary>
        /// <param name="globalResult">Test result</param>
        /// <returns></returns>
        public Task OnAllNestsFinished(bool globalResult)
        {
            Log.Debug("On all nest finished ScriptChanger. Passed:{Result}", globalResult);
            return Task.CompletedTask;
        }
    }
}
