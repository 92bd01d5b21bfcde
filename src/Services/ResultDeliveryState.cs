namespace IDEA.TestExecutive.App.Services;

/// <summary>
///     Where the delivery of a finished result stands.
/// </summary>
public enum ResultDeliveryState
{
    Pending,
    Saving,
    Committed,
    Failed
}
