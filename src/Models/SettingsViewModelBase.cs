using IDEA.CommonModels.Interfaces;
using IDEA.TestExecutive.App.Services;
using Prism.Mvvm;

namespace IDEA.TestExecutive.App.Models;

public abstract class SettingsViewModelBase : BindableBase, ISaveLoadSettings
{
    private string _header;

    /// <summary>
    /// Gets or sets the string Header - the localized module name
    /// </summary>
    public string Header
    {
        get { return _header; }
        set { SetProperty(ref _header, value); }
    }

    /// <summary>
    /// Load Data From database or config file and save it into the module
    /// </summary>
    public abstract Task LoadDataTask();

    /// <summary>
    /// Gets the Task that saves the setting changes.
    /// </summary>
    public abstract Task SaveDataTask();

    public SettingsViewModelBase(string header, SettingsService settingsService)
    {
        _header = header;
        LoadDataTask().Await();
        settingsService.AddModule(this);
    }
}
