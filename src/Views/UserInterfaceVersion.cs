namespace IDEA.TestExecutive.App.Views;

/// <summary>
///     Layout generations of the user interface.
/// </summary>
public enum UserInterfaceVersion
{
    UIVersion2022,
    UIVersion2024,
    UIVersion2026
}
