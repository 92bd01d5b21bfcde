using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.ViewModels;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Tests;

namespace ExampleStation;

/// <summary>The station's main window view model: two nests, each with its own test methods.</summary>
public class StationViewModel(TesterMainWindowInitialization init) : TesterMainWindowViewModel(init, TestManagerMode.MultipleNest)
{
    protected override void AddCustomToolbarItems(SimpleToolbarService toolbarService) { }

    protected override void CreateTestManagers() => TestManagerService.CreateExplicitTestManagers(2, _ => new StationTestMethods());

    protected override void AddTestManagerServices(IEnumerable<TestManager> testManagers) { }

    // The test methods are given to each nest when it is made (CreateTestManagers).
    protected override void AddTestMethodPackage(IEnumerable<TestManager> testManagers) { }
}

/// <summary>The methods a script's steps name; a step passes when its method returns true.</summary>
public class StationTestMethods : TestMethodsBase
{
    public bool CheckSerial() => !string.IsNullOrEmpty(SerialCode);

    public double MeasureVoltage() => 5.0;

    public async Task<bool> Wait(int milliseconds = 500)
    {
        await Task.Delay(milliseconds);
        return true;
    }
}
