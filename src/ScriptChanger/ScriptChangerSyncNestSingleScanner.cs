/*
 * Reads one barcode per test manager, all from scanner index 0, and turns the set into one batch
 * result for a synchronous run. ReadBarcode walks the test managers in order, rereads while a
 * panel scan asks for more, rejects duplicates and mismatched models, then calls
 * CheckForChangeModel to load the scanned script before building the result. A read error or a
 * duplicate sends BarcodeNack and returns early. BarcodeAck follows only a loaded model and a
 * built result.
 */
using IDEA.Hardware.Interfaces;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Models.ScriptChanger;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Interfaces.Tests;
using IDEA.TestExecutive.Tests.Services;

namespace IDEA.TestExecutive.App.ScriptChanger;

/// <summary>
/// Synchronous single-scanner script changer implementation.
/// Handles barcode scanning with a single scanner shared across all nests.
/// </summary>
public class ScriptChangerSyncNestSingleScanner : ScriptChangerBase
{
    public override TestManagerMode Type => TestManagerMode.Synchronous;

    public ScriptChangerSyncNestSingleScanner(IBarcodeService barcodeService) : base(barcodeService)
    {
    }

    /// <summary>
    /// changeModel and script carry the latest Success or SuccessPanel read across all nests. The
    /// nest argument only supplies the status text restored later.
    /// </summary>
    public override async Task<ScriptChangerResult> ReadBarcode(IStateMachine stateMachine, ITestManagerService testManagerService, int nest)
    {
        ScriptChangerResult result = new();
        List<ScanResult> reads = [];
        var changeModel = false;
        var requiresPanel = false;
        DB.Script script = null;

        // Missing settings throw here, before any read or state machine signal.
        var barcodeSettings = SettingsManager.Instance.BarcodeSettings
            ?? throw new InvalidOperationException("Could not get serial number. Barcode settings not found.");

        //Prepare
        string oldStatus = testManagerService.GetSingleNestStatus(nest);
        // Collects each nest's final raw barcode so the same label cannot serve two nests.
        List<string> previousReads = [];

        //One read per test manager, always from the shared scanner
        foreach (ITestManager tm in testManagerService.TestManagers)
        {
            // The displayed nest number is one-based: nest 1 shows as 2.
            testManagerService.SetAllNestStatus($"{Properties.Resource.ReadingAtNest} {tm.Nest + 1}");

            ScanResult? res = null;
            var reading = true;
            // SuccessPanel keeps reading true, so the scanner is read again for the same nest.
            // Only Success, SuccessPanelLastUnit or an early return ends the loop.
            while (reading)
            {
                // Every nest reads the same device at index 0, so reads for successive nests come
                // one after another, separated by TimeBetweenReads.
                res = await BarcodeService.ReadBarcodeAsync(0, GetBarcodeConfiguration());
                result.Result = res.BarcodeResult;

                switch (res.BarcodeResult)
                {
                    case BarcodeResult.Success:
                        changeModel = true;
                        script = res.Script;
                        reading = false;
                        break;
                    case BarcodeResult.SuccessPanel:
                        changeModel = true;
                        script = res.Script;
                        break;
                    // This ends the panel without changing changeModel or script, leaving the
                    // model from the earlier SuccessPanel read.
                    case BarcodeResult.SuccessPanelLastUnit:
                        reading = false;
                        break;
                    // Unexpected results show the invalid status for 1.5 seconds, restore the
                    // earlier status, send Nack and return no barcodes with the failing result.
                    default:
                        Serilog.Log.Error("Barcode read error: {Error}", res.BarcodeResult);
                        testManagerService.SetAllNestStatus(Properties.Resource.BarcodeInvalid);
                        await Task.Delay(1500);
                        testManagerService.SetAllNestStatus(oldStatus);
                        stateMachine.BarcodeNack();
                        return ScriptChangerResult.CreateMultiNestScan([], res.BarcodeResult);
                }
            }

            // A barcode equal to an earlier nest's final read ends the scan with Nack and
            // DuplicateBarcode, and the barcode list stays empty.
            if (previousReads.Any(x => x.Equals(res.RawBarcode)))
            {
                stateMachine.BarcodeNack();
                Serilog.Log.Error("Duplicated barcode detected.");
                result.Result = BarcodeResult.DuplicateBarcode;
                return result;
            }

            previousReads.Add(res.RawBarcode);
            reads.Add(res);
            // A single nest resolving to a configured panel is enough to mark the whole batch as
            // requiring one.
            requiresPanel = requiresPanel || GetConfiguredPanelConfigurationForNest(res, tm.Nest, testManagerService) is not null;

            // With OnePanelPerSynchronousBatch set, the loop stops after this nest, so remaining
            // test managers are skipped along with the delay.
            if (GetConfiguredPanelConfigurationForNest(res, tm.Nest, testManagerService)?.OnePanelPerSynchronousBatch == true)
            {
                break;
            }

            await Task.Delay(barcodeSettings.TimeBetweenReads);
        }

        // Every read must reference the same script id. With ids 3 and 3 the batch passes; with 3
        // and 4 it throws. No test managers leaves zero reads, which also throws.
        if (reads.Select(read => read.Script?.Id).Distinct().Count() != 1)
        {
            throw new InvalidOperationException("Synchronous scans selected conflicting models.");
        }

        // Loading the model comes before building the result, and the Ack is sent last.
        await CheckForChangeModel(stateMachine, testManagerService, changeModel, script, oldStatus, requiresPanel);
        result = CreateBatchScanResult(reads, testManagerService);
        stateMachine.BarcodeAck();
        return result;
    }

    /// <summary>
    /// Checks whether script must change if so load it
    /// </summary>
    private async Task CheckForChangeModel(IStateMachine stateMachine, ITestManagerService testManagerService, bool changeModel, DB.Script script, string oldStatus, bool requiresPanel)
    {
        // Only a batch containing a Success or SuccessPanel read reaches the load, and a null
        // script is logged instead of loaded.
        if (changeModel)
        {
            if (script is null)
            {
                Serilog.Log.Error("ERROR in CheckForChangeModel, script is null. Cannot change model");
                return;
            }

            testManagerService.SetAllNestStatus(Properties.Resource.BarcodeChangingModel);

            // A failed load with a panel throws without Nack; without a panel it sends Nack and
            // then throws. The changing-model status stays shown in both cases.
            if (!await testManagerService.LoadScriptAsync(script, false, false))
            {
                if (requiresPanel)
                {
                    throw new InvalidOperationException("Cannot resolve a panel because its selected model failed to load.");
                }
                stateMachine.BarcodeNack();
                throw new InvalidOperationException("The selected model failed to load.");
            }

            // The loaded script is recorded in the barcode service and the tester reconfigured
            // before the earlier status is restored.
            BarcodeService.SetLoadedScript(script);

            await ConfigureTesterOnModelChanged(stateMachine, testManagerService.GetModelProvider());

            testManagerService.SetAllNestStatus(oldStatus);
        }
    }
}
