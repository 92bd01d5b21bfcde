namespace IDEA.TestExecutive.App.Services;

/// <summary>
///     Service behind the maintenance window; the window binds to it through its view model.
/// </summary>
public class MaintenanceService : BindableBase
{
}
