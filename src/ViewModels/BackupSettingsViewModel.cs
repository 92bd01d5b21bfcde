/*
 * Mirrors the results backup options (folder, month interval and enabled flag) between the shared
 * ResultsBackupSettings object and bindable properties. LoadDataTask copies the settings into the
 * properties and SaveDataTask copies them back, so the page must be loaded before it is saved.
 */
using System.Threading.Tasks;

using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Services;
using IDEA.Settings.Manager;
using IDEA.Settings.Models;
using IDEA.TestExecutive.App.Properties;

namespace IDEA.TestExecutive.App.ViewModels;

public class BackupSettingsViewModel : SettingsViewModelBase
{
    private bool _enabled;
    private string _path;
    /// <summary>
    /// Number of months between backups, kept in step with MonthInterval.
    /// </summary>
    private int _months;
    private string _sqlDumpPath;
    private string _SQLExePath;

    public BackupSettingsViewModel(SettingsService settingsService) : base(Resource.AutoBackupShort, settingsService)
    {

    }

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }

    public string Path
    {
        get => _path;
        set => SetProperty(ref _path, value);
    }

    public int Months
    {
        get => _months;
        set => SetProperty(ref _months, value);
    }

    public string SQLDumpPath
    {
        get => _sqlDumpPath;
        set => SetProperty(ref _sqlDumpPath, value);
    }

    public string SQLExePath
    {
        get => _SQLExePath;
        set => SetProperty(ref _SQLExePath, value);
    }

    public override Task LoadDataTask()
    {
        // Expects ResultsBackupSettings to be non-null already; unlike the other settings pages,
        // no default is created here.
        ResultsBackupSettings settings = SettingsManager.Instance.ResultsBackupSettings;

        Path = settings.Path;
        Months = settings.MonthInterval;
        Enabled = settings.Enabled;


        return Task.CompletedTask;
    }

    public override Task SaveDataTask()
    {
        ResultsBackupSettings settings = SettingsManager.Instance.ResultsBackupSettings;

        settings.Path = Path;
        settings.MonthInterval = Months;
        settings.Enabled = Enabled;

        return Task.CompletedTask;
    }
}
