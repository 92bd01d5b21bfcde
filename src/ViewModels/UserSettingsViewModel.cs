/*
 * Lets the logged-in user edit user accounts and access zone minimum levels, limited by their own
 * access level. LoadDataTask disposes any previous database service, opens a new one, and fills
 * the users, levels and zones by comparing each against the logged user's level; with nobody
 * logged in all three are empty. Creating and deleting users update both the database service's
 * Users and the bound Users collection. A password change starts in ChangePassword, which records
 * the user being edited, and ends in CommitPassword or CancelPassword. Changes reach the database
 * only when SaveDataTask saves them and then asks the login service to reload the current user.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.Settings.Manager;
using IDEA.Settings.Models;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Properties;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.Utilities;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Services;
using IDEA.UI.Wpf.Interfaces;
using IDEA.Utilities;
using Prism.Commands;
using Prism.Container.Abstractions;
using Prism.Navigation.Regions;
using Serilog;
using Resource = IDEA.TestExecutive.App.Properties.Resource;

namespace IDEA.TestExecutive.App.ViewModels;

public class UserSettingsViewModel : SettingsViewModelBase
{
    #region Fields

    /// <summary>
    /// Set by ChangePassword and read, then cleared, by CommitPassword.
    /// </summary>
    private TEUser? EditingUser;

    /// <summary>
    /// Created in LoadDataTask. The user commands and SaveDataTask all go through it, so they need
    /// a load to have run first.
    /// </summary>
    private TEDatabaseService Context;

    private readonly LoginService _loginService;
    
    private List<WorkerUserLevel> _userLevels;
    
    private ObservableCollection<IUser> _users;

    private Dictionary<string, AccessZoneSettings> _minLevels;

    private bool _isChangingPassword;

    private bool _validData;

    private string _errorString;

    private bool _canCancel;

    #endregion

    #region Properties

    /// <summary>
    /// Null when there is no login service or nobody is logged in, which makes every filter below
    /// return an empty result.
    /// </summary>
    public TEUser? LoggedUser => _loginService?.CurrentUser;
    
    public List<WorkerUserLevel> UserLevels
    {
        get => _userLevels;
        set => SetProperty(ref _userLevels, value);
    }
    
    public ObservableCollection<IUser> Users
    {
        get => _users;
        set => SetProperty(ref _users, value);
    }

    public Dictionary<string, AccessZoneSettings> MinLevels
    {
        get => _minLevels;
        set => SetProperty(ref _minLevels, value);
    }

    public bool IsChangingPassword
    {
        get => _isChangingPassword;
        set => SetProperty(ref _isChangingPassword, value);
    }

    public bool ValidData
    {
        get => _validData;
        set => SetProperty(ref _validData, value);
    }

    public string ErrorString
    {
        get => _errorString;
        set => SetProperty(ref _errorString, value);
    }

    public bool CanCancel
    {
        get => _canCancel;
        set => SetProperty(ref _canCancel, value);
    }

    #endregion

    #region Commands

    public DelegateCommand<object> ChangePasswordCommand { get; set; }
    
    public DelegateCommand CreateUserCommand { get; set; }

    public DelegateCommand<object> DeleteUserCommand { get; set; }

    public DelegateCommand CancelPasswordCommand { get; set; }

    public DelegateCommand<object> CommitPasswordCommand { get; set; }

    #endregion

    #region Constructors

    public UserSettingsViewModel(LoginService loginService, SettingsService settingsService) : base(Resource.Users, settingsService)
    {
        _loginService = loginService;

        CreateUserCommand = new DelegateCommand(CreateUser);
        DeleteUserCommand = new DelegateCommand<object>(DeleteUser);
        ChangePasswordCommand = new DelegateCommand<object>(ChangePassword);
        CancelPasswordCommand = new DelegateCommand(CancelPassword);
        CommitPasswordCommand = new DelegateCommand<object>(CommitPassword);

        CanCancel = true;
        IsChangingPassword = false;
    }

    #endregion
    
    #region Overriden Methods

    public override async Task LoadDataTask()
    {
        // The previous service is disposed before being replaced, so at most one stays open.
        if (Context != null)
        {
            await Context.DisposeAsync();
        }

        Context = new TEDatabaseService();

        // Ensures the dictionary exists before GetEditableAccessZoneSettings enumerates it.
        if (SettingsManager.Instance.AccessZonesSettings == null)
        {
            SettingsManager.Instance.AccessZonesSettings = new Dictionary<string, AccessZoneSettings>();
        }

        Users = new ObservableCollection<IUser>(GetEditableUsers(Context, LoggedUser));
        UserLevels = GetUserAvailableLevels(LoggedUser).ToList();
        MinLevels = GetEditableAccessZoneSettings(SettingsManager.Instance, LoggedUser);
    }

    private static Dictionary<string, AccessZoneSettings> GetEditableAccessZoneSettings(SettingsManager settingsManager, TEUser? loggedUser)
    {
        if (loggedUser is null)
        {
            return new Dictionary<string, AccessZoneSettings>();
        }

        // Copies the matching entries into a new dictionary. A zone whose MinLevel is above the
        // user's level is left out and cannot be edited here.
        return new Dictionary<string, AccessZoneSettings>(settingsManager.AccessZonesSettings.Where(s => s.Value.MinLevel <= loggedUser.AccessLevel));
    }

    private static IEnumerable<TEUser> GetEditableUsers(TEDatabaseService context, TEUser? loggedUser)
    {
        if (loggedUser is null)
        {
            return Enumerable.Empty<TEUser>();
        }
        
        // Keeps users at the same level or lower, so the logged user appears in the list too.
        return context.Users.Where(s => s.AccessLevel <= loggedUser.AccessLevel);
    }

    private static IEnumerable<WorkerUserLevel> GetUserAvailableLevels(TEUser? loggedUser)
    {
        if (loggedUser is null)
        {
            return Enumerable.Empty<WorkerUserLevel>();
        }

        return Enum.GetValues<WorkerUserLevel>().Where(userLevel => userLevel <= loggedUser.AccessLevel);
    }

    public override async Task SaveDataTask()
    {
        try
        {
            // ReloadUser runs only if the save succeeds. Any failure is logged and not rethrown,
            // so callers are never told the save failed.
            await Context.SaveChangesAsync();
            _loginService.ReloadUser();
        }
        catch (Exception e)
        {
            Log.Error(e, "unable to sync user changes to DB");
        }
    }
    
    #endregion
    
    #region private 

    /// <summary>
    /// Decodes each SecureString, rejects the input if any entry is empty, then compares the first
    /// two entries. For example, "abc" and "abd" set "Passwords do not match" and keep the password
    /// editor open, while "abc" twice hashes "abc".
    /// </summary>
    private void CommitPassword(object obj)
    {
        if (obj is not IMultiplePasswordProvider manyPasswords)
        {
            return;
        }

        List<string> passwords = manyPasswords.GetPasswords().Select(p => SecurePasswordDecoder.ToUnsecureString(p)).ToList();

        if (passwords.Any(string.IsNullOrEmpty))
        {
            ErrorString = "Passwords cannot be empty";
            return;
        }

        if (!passwords[0].Equals(passwords[1]))
        {
            ErrorString = "Passwords do not match";
            return;
        }

        // Only the tracked entity changes here. The new hash is written to the database by
        // SaveDataTask.
        EditingUser.Password = PasswordHash.Create(passwords.FirstOrDefault());

        IsChangingPassword = false;

        ErrorString = null;
        
        EditingUser = null;
    }

    private void CancelPassword()
    {
        // EditingUser and ErrorString are left as they are, and the next ChangePassword overwrites
        // EditingUser.
        IsChangingPassword = false;
    }

    private void ChangePassword(object obj)
    {
        if (obj is not TEUser user)
        {
            return;
        }

        EditingUser = user;
        
        IsChangingPassword = true;
    }
    
    /// <summary>
    /// Deletes the user from the current database context.
    /// </summary>
    /// <param name="obj">The user to be deleted, must be of type <see cref="TEUser"/></param>
    private void DeleteUser(object obj)
    {
        if (obj is not TEUser user)
        {
            return;
        }

        // Users are compared by Id, so the logged user cannot delete their own account.
        if (LoggedUser is not null)
        {
            if (user.Id.Equals(LoggedUser.Id))
            {
                Log.Warning("Cannot delete user with name '{LoggedUserName}' when logged.", LoggedUser.Name);
                return;
            }
        }

        try
        {
            // Removing the user from the database service only marks it; the row is deleted when
            // SaveDataTask saves. The bound list is updated immediately.
            Context.Users.Remove(user);
            Users.Remove(user);
        }
        catch(Exception ex)
        {
            Log.Error(ex, "Unable to delete user.");
        }
    }

    /// <summary>
    /// Creates a default <see cref="TEUser"/>.
    /// </summary>
    private void CreateUser()
    {
        try
        {
            // The new account gets a fixed name, the default password and the OPERATOR level. It
            // is added to the list and then opened in the password editor so the default can be
            // replaced.
            TEUser user = Context.CreateUser(
                "user",
                // Default password 12345678. 
                PasswordHash.Create("12345678"),
                WorkerUserLevel.OPERATOR);

            Users.Add(user);

            ChangePassword(user);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unable to create user.");
        }
    }

    #endregion
}
