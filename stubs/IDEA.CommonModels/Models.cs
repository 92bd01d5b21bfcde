// Stand-in for the maker's TestCancelEventArgs (IDEA.CommonModels.Models): lets a start notification cancel a test.
namespace IDEA.CommonModels.Models;

public class TestCancelEventArgs : EventArgs
{
    public bool Cancel { get; private set; }
    public string Description { get; private set; } = "";

    public void SetCancel(string description)
    {
        Cancel = true;
        Description = description ?? "";
    }
}
