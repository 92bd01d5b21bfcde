using MahApps.Metro.Controls;

namespace IDEA.TestExecutive.App.Views.Windows;

/// <summary>
///     Log Output Window user control.
/// </summary>
public partial class LogOutputWindow
{
	#region Ctors

	/// <summary>
	///     Initializes the <see cref="LogOutputWindow" />.
	/// </summary>
	public LogOutputWindow() { InitializeComponent(); }

	#endregion
}
