/*
 * Scans the barcode for one nest of a shared-nest tester and keeps rescanning until the read is
 * accepted, the scanner turns out to be missing, or a code outside the handled set arrives. Status
 * messages go to the given nest only. The nest's text from before the loop is restored after each
 * message. Loading a model from a barcode reconfigures the tester through ScriptChangerBase before
 * the loop decides whether to accept or read again. Accepting always goes through BarcodeAck.
 */
using IDEA.Hardware.Interfaces;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Models.ScriptChanger;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Interfaces.Tests;
using IDEA.TestExecutive.App.Properties;
using Serilog;
using System;
using System.Threading.Tasks;

namespace IDEA.TestExecutive.App.ScriptChanger
{
    public class ScriptChangerSharedNest : ScriptChangerBase
    {
        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptChangerSharedNest"/> class.
        /// </summary>
        public ScriptChangerSharedNest(IBarcodeService barcodeService) : base(barcodeService)
        {
        }

        #endregion Public Constructors

        #region Public Properties

        /// <inheritdoc/>
        public override TestManagerMode Type => TestManagerMode.SharedNests;

        #endregion Public Properties

        #region Public Methods

        /// <inheritdoc/>
        public override async Task<ScriptChangerResult> ReadBarcode(IStateMachine stateMachine,
            ITestManagerService testManagerService, int nest)
        {
            ScanResult res = new ScanResult();

            bool processing = true;
            // Fails before scanning when barcode settings are missing.
            if(SettingsManager.Instance.BarcodeSettings == null)
            {
                throw new InvalidOperationException("Could not get barcode settings.");
            }

            // Read once before the loop; each restore below puts back this starting text, even
            // after several messages.
            string oldStatus = testManagerService.GetSingleNestStatus(nest);
            while (processing)
            {
                Log.Information("Reading barcode at nest {Nest}...", nest);
                res = await this.BarcodeService.ReadBarcodeAsync(0, GetBarcodeConfiguration());
                switch (res.BarcodeResult)
                {
                    case BarcodeResult.MatchedUnit:
                        processing = false;
                        stateMachine.BarcodeAck();
                        break;
                    case BarcodeResult.NotAUnit:
                    case BarcodeResult.MatchedModelNokeyopt:
                    case BarcodeResult.EmptyMatch:
                    case BarcodeResult.NewModelUnsupported:
                        Log.Information("BarcodeInvalid, read: {Text}", res.RawBarcode);
                        testManagerService.SetSingleNestStatus(nest, Resource.BarcodeInvalid);
                        // Holds the invalid message for 1.5 s, then the next pass scans again.
                        await Task.Delay(1500);
                        testManagerService.SetSingleNestStatus(nest, oldStatus);// async can't reset single nest status
                        break;
                    case BarcodeResult.NotConfiguredUnit:
                    case BarcodeResult.NewModel:
                        Log.Information("BarcodeChangingModel");
                        testManagerService.SetSingleNestStatus(nest, Resource.BarcodeChangingModel); // async can't reset single nest status
                        // If the script fails to load, the method throws without acknowledging. A
                        // panel configuration found for this nest selects the panel-specific
                        // message.
                        if (!await testManagerService.LoadScriptAsync(res.Script, false))
                        {
                            if (GetPanelConfigurationForNest(res, nest) != null)
                            {
                                throw new InvalidOperationException("Cannot resolve a panel because its selected model failed to load.");
                            }
                            throw new InvalidOperationException("The selected model failed to load.");
                        }
                        
                        // The loaded script is handed to the barcode service first, then the
                        // tester is configured for the new model.
                        this.BarcodeService.SetLoadedScript(res.Script);
                        await ConfigureTesterOnModelChanged(stateMachine, testManagerService.GetModelProvider());
                        testManagerService.SetSingleNestStatus(nest, oldStatus);// async can't reset single nest status
                        // Only NotConfiguredUnit is accepted here. After NewModel the loop reads
                        // again for the unit itself, so two scans are needed: one for the model,
                        // one for the unit.
                        if (res.BarcodeResult != BarcodeResult.NewModel)
                        {
                            processing = false;
                            stateMachine.BarcodeAck();
                        }
                        break;
                    case BarcodeResult.ScannerNotConnected:
                    case BarcodeResult.ScannerNotFound:
                        Log.Error("Scanner not connected, abort sequence");
                        // The loop ends with an acknowledgment even though no unit was read; the
                        // result below carries the scanner error code.
                        processing = false;
                        stateMachine.BarcodeAck();
                        break;
                    // Timeout and idle port fall through to another read immediately.
                    case BarcodeResult.TimeOut:
                        Log.Error("Scanner timed out");
                        break;
                    case BarcodeResult.PortNotOpen:
                        Log.Warning("Barcode Idle");
                        break;
                    default:
                        Log.Warning("Barcode Error Code: {Error}", res.BarcodeResult);
                        // Any other code ends the method early with an empty string and that code,
                        // without BarcodeAck or CreateUnitScanResult.
                        return ScriptChangerResult.CreateSingleNestScan(string.Empty, res.BarcodeResult);
                }
            }

            // Uses the final scan from the loop.
            return CreateUnitScanResult(res, testManagerService, nest);
        }

        #endregion Public Methods
    }
}
