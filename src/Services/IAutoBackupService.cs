namespace IDEA.TestExecutive.App.Services;

/// <summary>
///     A service that performs automatic backups.
/// </summary>
public interface IAutoBackupService
{
    Task DoWork();
}
