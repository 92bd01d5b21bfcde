using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Interfaces;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.Interfaces.Tests;

namespace IDEA.TestExecutive.App;

/// <summary>
///     Reads barcodes for the nests of a tester and changes the loaded script when a barcode selects another model.
/// </summary>
public interface IScriptChanger
{
    TestManagerMode Type { get; }

    Task ConfigureTesterOnStartup(IStateMachine stateMachine, ITEModelDataProvider modelProvider);

    Task ConfigureTesterOnModelChanged(IStateMachine stateMachine, ITEModelDataProvider modelProvider);

    Task<ScriptChangerResult> ReadBarcode(IStateMachine stateMachine, ITestManagerService testManagerService, int nest);

    void SetCurrentScript(Script script);

    bool ScriptChangerValid();
}
