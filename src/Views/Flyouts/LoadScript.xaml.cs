namespace IDEA.TestExecutive.App.Views.Flyouts;

/// <summary>
///     Script Loading Flyout.
/// </summary>
public partial class LoadScript
{
	#region Ctors

	/// <summary>
	///     Initializes the <see cref="LoadScript" /> user control.
	/// </summary>
	public LoadScript() { InitializeComponent(); }

	#endregion
}
