/*
 * Holds the shared SettingsService so a settings flyout can bind to it; it has no logic of its
 * own.
 */
using Prism.Mvvm;

using IDEA.TestExecutive.App.Services;

namespace IDEA.TestExecutive.App.ViewModels;

public class FlyoutSettingsViewModel : BindableBase
{
    public SettingsService SettingsService { get; }


    public FlyoutSettingsViewModel(SettingsService settingsService)
    {
        SettingsService = settingsService;
    }
}
