/*
 * Fills IScriptChanger with do-nothing behavior. It reports single-nest mode and its configure
 * calls finish at once. ReadBarcode hands back a default ScriptChangerResult without scanning, and
 * ScriptChangerValid always returns false.
 */
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Interfaces;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.Interfaces;
using IDEA.TestExecutive.Interfaces.Tests;
using System.Threading.Tasks;

namespace IDEA.TestExecutive.App.ScriptChanger
{
    public class DummyScriptChanger : IScriptChanger
    {
        public TestManagerMode Type => TestManagerMode.SingleNest;

        public Task ConfigureTesterOnStartup(IStateMachine stateMachine, ITEModelDataProvider modelProvider)
        {
            return Task.CompletedTask;
        }

        public Task ConfigureTesterOnModelChanged(IStateMachine stateMachine, ITEModelDataProvider modelProvider)
        {
            return Task.CompletedTask;
        }

        public Task<ScriptChangerResult> ReadBarcode(IStateMachine stateMachine, ITestManagerService testManagerService, int nest)
        {
            // No scanner is touched and BarcodeAck is never called, unlike the barcode-reading
            // changers.
            return Task.FromResult(new ScriptChangerResult());
        }

        public void SetCurrentScript(Script script)
        {
            // Intentionally empty — no-op for dummy/null script changer
        }

        public bool ScriptChangerValid()
        {
            return false;
        }
    }
}
