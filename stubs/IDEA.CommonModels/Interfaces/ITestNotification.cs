// Stand-in for the maker's ITestNotification (IDEA.CommonModels.Interfaces.Tests): hooks around a test start and finish.
using IDEA.CommonModels.Models;

namespace IDEA.CommonModels.Interfaces.Tests;

public interface ITestNotification
{
    // A notification may cancel the start with cancelEvent.SetCancel(reason).
    Task OnNestStarting(int nest, TestCancelEventArgs cancelEvent);
    Task OnAllNestsStarting(TestCancelEventArgs cancelEvent);
    Task OnNestFinished(int nest, bool result);
    Task OnAllNestsFinished(bool globalResult);
}
