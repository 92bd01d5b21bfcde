using System.Security;
using IDEA.UI.Wpf.Interfaces;

namespace IDEA.TestExecutive.App.Views.Layouts;

/// <summary>Users and their levels (UserSettingsViewModel); gives the new password twice to the commit command.</summary>
public partial class UserSettings : UserControl, IMultiplePasswordProvider
{
    public UserSettings()
    {
        InitializeComponent();
    }

    public IEnumerable<SecureString> GetPasswords() => [Password1.SecurePassword, Password2.SecurePassword];
}
