namespace IDEA.TestExecutive.App.Views.Flyouts;

/// <summary>
///     Application Settings user control.
/// </summary>
public partial class Settings
{
	#region Ctors

	/// <summary>
	///     Initializes the <see cref="Settings" /> control.
	/// </summary>
	public Settings() { InitializeComponent(); }

	#endregion
}
