using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.Settings.Models;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Services;
using IDEA.TestExecutive.App.Utilities;
using IDEA.Utilities;

namespace IDEA.TestExecutive.App.Services;

/// <summary>
///     Logs a worker in and out against the users of the test executive database.
/// </summary>
public class LoginService : BindableBase
{
    /// <summary>Access zone whose minimum level gates debugging.</summary>
    public const string DebugAccessZone = "Debug";

    private TEUser? _currentUser;
    private string _userName = string.Empty;
    private string _errorText = string.Empty;

    public LoginService()
    {
        LoginCommand = new DelegateCommand<object>(provider => Login(provider as IPasswordProvider));
        LogoutCommand = new DelegateCommand(Logout);
    }

    public DelegateCommand<object> LoginCommand { get; }

    public DelegateCommand LogoutCommand { get; }

    /// <summary>Name typed in the login flyout.</summary>
    public string UserName { get => _userName; set => SetProperty(ref _userName, value); }

    /// <summary>Last login error, empty when none.</summary>
    public string ErrorText { get => _errorText; private set => SetProperty(ref _errorText, value); }

    public TEUser? CurrentUser
    {
        get => _currentUser;
        private set
        {
            if (SetProperty(ref _currentUser, value))
            {
                RaisePropertyChanged(nameof(IsLogged));
            }
        }
    }

    public bool IsLogged => CurrentUser is not null;

    /// <summary>Logs in with the name in <see cref="UserName" /> and the password of the flyout.</summary>
    public bool Login(IPasswordProvider? passwordProvider)
        => Login(UserName, passwordProvider is null ? string.Empty : SecurePasswordDecoder.ToUnsecureString(passwordProvider.Password));

    /// <summary>Logs in when the password matches the stored hash (<see cref="PasswordHash" />).</summary>
    public bool Login(string userName, string password)
    {
        using var database = new TEDatabaseService();
        var user = database.Users.FirstOrDefault(u => u.Name == userName);
        if (user is null || !PasswordHash.Verify(password ?? string.Empty, user.Password)
                         || user.AccessLevel == WorkerUserLevel.Disabled)
        {
            Log.Warning("Login refused for {User}", userName);
            ErrorText = Properties.Resource.InvalidPassword;
            return false;
        }
        ErrorText = string.Empty;
        CurrentUser = user;
        Log.Information("User {User} logged in", userName);
        return true;
    }

    public void Logout()
    {
        CurrentUser = null;
        UserName = string.Empty;
    }

    /// <summary>Reads the logged user again from the database (its level or password may have changed).</summary>
    public void ReloadUser()
    {
        if (CurrentUser is null)
        {
            return;
        }
        using var database = new TEDatabaseService();
        var id = CurrentUser.Id;
        CurrentUser = database.Users.FirstOrDefault(u => u.Id == id);
    }

    /// <summary>Whether the logged user may debug: at or above the debug zone's minimum, or any enabled user.</summary>
    public bool HasDebugAccess()
    {
        if (CurrentUser is null || CurrentUser.AccessLevel == WorkerUserLevel.Disabled)
        {
            return false;
        }
        var zones = SettingsManager.Instance.AccessZonesSettings;
        return zones is null || !zones.TryGetValue(DebugAccessZone, out AccessZoneSettings? zone)
               || CurrentUser.AccessLevel >= zone.MinLevel;
    }
}
