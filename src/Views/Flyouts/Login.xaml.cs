using System.Security;

using IDEA.CommonModels.Interfaces;

namespace IDEA.TestExecutive.App.Views.Flyouts;

/// <summary>
///     user control for login
/// </summary>
public partial class Login : IPasswordProvider
{
	#region Ctors

	/// <summary>
	///     Initializes the <see cref="Login" /> control.
	/// </summary>
	public Login() { InitializeComponent(); }

	#endregion

	#region Properties

	/// <summary>
	///     Gets the secured password.
	/// </summary>
	public SecureString Password => UserPassword.SecurePassword;

	#endregion
}
