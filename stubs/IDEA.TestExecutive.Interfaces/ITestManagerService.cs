// Stand-in for the maker's ITestManagerService (IDEA.TestExecutive.Interfaces.Tests): what script changers use of the tester.
using IDEA.CommonModels.Interfaces;
using IDEA.CommonModels.Interfaces.Tests;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.Tests.Services;

namespace IDEA.TestExecutive.Interfaces.Tests;

public interface ITestManagerService
{
    IEnumerable<ITestManager> TestManagers { get; }
    ITEModelDataProvider GetModelProvider();
    Task<bool> LoadScriptAsync(Script script, bool keepBreakpointData = false, bool keepIsExpandedData = false);
    string GetSerialCode(int nestIndex);
    string GetSingleNestStatus(int nest);
    void AddNotification(ITestNotification testNotification);
    void SetAllNestStatus(string status);
    void SetSingleNestSerialCode(int nest, string serialCode);
    void SetSingleNestStatus(int nest, string status);
}
