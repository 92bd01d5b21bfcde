/*
 * Reads one barcode per test manager, each from the scanner mapped to that manager's nest, and
 * turns the set into one batch result for a synchronous run. ReadBarcode hands off to
 * ProcessBarcodeRead. That method loops over the test managers, rereads while a panel scan asks
 * for more, rejects duplicates and mismatched models, then calls CheckForChangeModel to load the
 * scanned script before building the result. A read error or a duplicate sends BarcodeNack and
 * returns early. BarcodeAck follows only a loaded model and a built result.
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
using System;
using System.Threading.Tasks;

namespace IDEA.TestExecutive.App.ScriptChanger;

/// <summary>
/// Synchronous multi-scanner script changer implementation.
/// Coordinates barcode reads from multiple scanners across different nests.
/// </summary>
public class ScriptChangerSyncNestMultiScanner : ScriptChangerBase
{
    public override TestManagerMode Type => TestManagerMode.SynchronousDual;

    public ScriptChangerSyncNestMultiScanner(IBarcodeService barcodeService) : base(barcodeService)
    {
    }

    /// <summary>
    /// In the usual case, each test manager in order adds its final read to reads. changeModel and
    /// script keep the values from the latest Success or SuccessPanel read across all nests.
    /// </summary>
    protected virtual async Task<ScriptChangerResult> ProcessBarcodeRead(IStateMachine stateMachine, ITestManagerService testManagerService, int nest)
    {
        ScriptChangerResult result = new();
        List<ScanResult> reads = [];
        var changeModel = false;
        var requiresPanel = false;
        DB.Script script = null;

        // Settings are fetched before any scanner is touched, so missing settings throw without a
        // read or a state machine signal.
        var barcodeSettings = SettingsManager.Instance.BarcodeSettings
            ?? throw new InvalidOperationException("Could not get serial number. Barcode settings not found.");

        //Prepare
        string oldStatus = testManagerService.GetSingleNestStatus(nest);
        // Holds the raw barcode of each nest's final read, so a label scanned at two nests is
        // caught.
        List<string> previousReads = [];

        //Loop for all test managers, one per scanner
        foreach (ITestManager tm in testManagerService.TestManagers)
        {
            // Nest numbers shown to the operator are one-based: nest 0 displays as 1.
            testManagerService.SetAllNestStatus($"{Properties.Resource.ReadingAtNest} {tm.Nest + 1}");

            // Each nest maps to a scanner through the barcode service, so different nests can read
            // from different devices.
            int scannerIdx = BarcodeService.GetScannerIndex(tm.Nest);

            //Try to read barcode
            ScanResult? res = null;
            var reading = true;
            // A SuccessPanel read leaves reading true, so the same scanner is read again for this
            // nest. The loop ends on Success or SuccessPanelLastUnit, or by returning on any other
            // result.
            while (reading)
            {
                res = await BarcodeService.ReadBarcodeAsync(scannerIdx, GetBarcodeConfiguration());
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
                    // The last unit of a panel ends the loop without touching changeModel or
                    // script, so the model comes from an earlier SuccessPanel read.
                    case BarcodeResult.SuccessPanelLastUnit:
                        reading = false;
                        break;
                    // Any other result shows the invalid-barcode status for 1.5 seconds, restores
                    // the earlier status, sends Nack and returns an empty barcode list carrying
                    // the failing result.
                    default:
                        Serilog.Log.Error("Barcode read error: {Error}", res.BarcodeResult);
                        testManagerService.SetAllNestStatus(Properties.Resource.BarcodeInvalid);
                        await Task.Delay(1500);
                        testManagerService.SetAllNestStatus(oldStatus);
                        stateMachine.BarcodeNack();
                        return ScriptChangerResult.CreateMultiNestScan([], res.BarcodeResult);
                }
            }

            // Only this nest's final read is compared, and only against final reads of earlier
            // nests. A repeat returns after Nack, with the default empty barcode list and
            // DuplicateBarcode.
            if (previousReads.Any(x => x.Equals(res?.RawBarcode)))
            {
                stateMachine.BarcodeNack();
                Serilog.Log.Error("Duplicated barcode detected.");
                result.Result = BarcodeResult.DuplicateBarcode;
                return result;
            }

            previousReads.Add(res.RawBarcode);
            reads.Add(res);
            // Once any nest's read resolves to a configured panel, requiresPanel stays true for
            // the rest of the batch.
            requiresPanel = requiresPanel || GetConfiguredPanelConfigurationForNest(res, tm.Nest, testManagerService) is not null;

            // A panel marked one-per-batch stops the loop here, so later test managers are not
            // read and the delay between reads is skipped.
            if (GetConfiguredPanelConfigurationForNest(res, tm.Nest, testManagerService)?.OnePanelPerSynchronousBatch == true)
            {
                break;
            }

            await Task.Delay(barcodeSettings.TimeBetweenReads);
        }

        // Every read must point to the same script id. Ids 5 and 5 give one distinct value and
        // pass, while 5 and 7 give two and throw. Reads with no script all yield null and also
        // pass, but an empty reads list gives zero and throws.
        if (reads.Select(read => read.Script?.Id).Distinct().Count() != 1)
        {
            throw new InvalidOperationException("Synchronous scans selected conflicting models.");
        }

        // The model is loaded before the result is built, and BarcodeAck is sent only after both
        // succeed.
        await CheckForChangeModel(stateMachine, testManagerService, changeModel, script, oldStatus, requiresPanel);
        result = CreateBatchScanResult(reads, testManagerService);
        stateMachine.BarcodeAck();
        return result;
    }

    /// <summary>
    /// Because ProcessBarcodeRead is virtual, a derived class can replace the read sequence while
    /// this method stays the entry point.
    /// </summary>
    public override async Task<ScriptChangerResult> ReadBarcode(IStateMachine stateMachine, ITestManagerService testManagerService, int nest)
    {
        return await ProcessBarcodeRead(stateMachine, testManagerService, nest);
    }

    private async Task CheckForChangeModel(IStateMachine stateMachine, ITestManagerService testManagerService, bool changeModel, DB.Script script, string oldStatus, bool requiresPanel)
    {
        // Nothing happens unless some read returned Success or SuccessPanel. A null script is
        // logged and skipped rather than loaded.
        if (changeModel)
        {
            if (script is null)
            {
                Serilog.Log.Error("ERROR in CheckForChangeModel, script is null. Cannot change model");
                return;
            }

            testManagerService.SetAllNestStatus(Properties.Resource.BarcodeChangingModel);

            // When a panel was scanned, a load failure throws without Nack; otherwise Nack is sent
            // first. Either way the status is left on the changing-model text.
            if (!await testManagerService.LoadScriptAsync(script, false, false))
            {
                if (requiresPanel)
                {
                    throw new InvalidOperationException("Cannot resolve a panel because its selected model failed to load.");
                }
                stateMachine.BarcodeNack();
                throw new InvalidOperationException("The selected model failed to load.");
            }

            // The barcode service learns the new script only after a successful load. The tester
            // is then reconfigured before the earlier status returns.
            BarcodeService.SetLoadedScript(script);

            await ConfigureTesterOnModelChanged(stateMachine, testManagerService.GetModelProvider());

            testManagerService.SetAllNestStatus(oldStatus);
        }
    }
}
