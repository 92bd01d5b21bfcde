/*
 * Registers this module's navigable views, each with its view model and the name that navigation
 * requests use, plus the nest debug options dialog. The example host calls it after
 * TestManagerModule.RegisterTypes and before OnInitialized.
 */
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.ViewModels;
using IDEA.TestExecutive.App.Views;
using IDEA.TestExecutive.App.Views.Layouts;

namespace IDEA.TestExecutive.App.Modularity;

public partial class TestManagerUIModule
{
    /// <summary>
    ///     Registers the views this module navigates to and its dialogs; the application provides the region manager and
    ///     the dialog service.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<TesterAsyncNest, TesterAsyncNestViewModel>("TesterAsyncNest");
        containerRegistry.RegisterForNavigation<Statistics, StatisticsViewModel>("Statistics");
        containerRegistry.RegisterForNavigation<Devices, DevicesViewModel>("Devices");
        // LogService is registered as a singleton so that every LogOutput view binds the same
        // sink. Each new instance would wrap Log.Logger in one more logger.
        containerRegistry.RegisterSingleton<LogService>();
        containerRegistry.RegisterForNavigation<LogOutput, LogService>("LogOutput");
        containerRegistry.RegisterForNavigation<GeneralSettings, GeneralSettingsViewModel>("GeneralSettings");
        containerRegistry.RegisterForNavigation<UserSettings, UserSettingsViewModel>("UserSettings");
        containerRegistry.RegisterForNavigation<AboutSettings, AboutSettingsViewModel>("AboutSettings");
        containerRegistry.RegisterForNavigation<BackupSettings, BackupSettingsViewModel>("BackupSettings");
        // The dialog is registered under the view model's DialogName constant, so callers open it
        // by that name.
        containerRegistry.RegisterDialog<NestDebugOptions, NestDebugOptionsViewModel>(NestDebugOptionsViewModel.DialogName);
    }
}
