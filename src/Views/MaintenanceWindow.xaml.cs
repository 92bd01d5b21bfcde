using IDEA.TestExecutive.App.ViewModels;
using MahApps.Metro.Controls;

namespace IDEA.TestExecutive.App.Views;

/// <summary>
///     Maintenance dialog window
/// </summary>
public partial class MaintenanceWindow
{
	#region Ctors

	/// <summary>
	///     Initializes <see cref="MaintenanceWindow" />.
	/// </summary>
	public MaintenanceWindow() { InitializeComponent(); DataContext = ContainerLocator.Container.Resolve<MaintenanceWindowViewModel>(); }

	#endregion
}
