/*
 * Registers the test manager's services in the Prism container and, once the module starts,
 * attaches named views to its display regions. RegisterTypes is static, so it can run on the
 * registry before any module instance exists. Almost every entry is a singleton. Several concrete
 * services are registered twice: once by class, and once behind an interface whose factory
 * resolves that class, so both keys hand out one shared instance.
 * TestManagerUIModule.OnInitialized resolves the region manager from the container, so it depends
 * on registration having already run.
 */
using IDEA.CommonModels.Interfaces;
using IDEA.CommonModels.Interfaces.Tests;
using IDEA.Hardware.Interfaces;
using IDEA.Hardware.Services;
using IDEA.Settings.Database;
using IDEA.TestExecutive.App.Extensions;
using IDEA.TestExecutive.App.Notifications;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.ViewModels;
using IDEA.TestExecutive.App.Views;
using IDEA.TestExecutive.App.Views.Layouts;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Services;
using IDEA.TestExecutive.DB.Interfaces;
using IDEA.TestExecutive.DB.Services;
using IDEA.TestExecutive.Interfaces;
using IDEA.TestExecutive.Interfaces.Tests;
using IDEA.UI.Wpf.Services;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Navigation.Regions;
using System.Windows.Controls;

namespace IDEA.TestExecutive.App.Modularity
{
    public static class TestManagerModule
    {
        #region public methods

        /// <summary>
        /// Register base services that need to exist even if the translator is not loaded yet
        /// </summary>
        /// <param name="containerRegistry"></param>
        public static void RegisterTypes(IContainerRegistry containerRegistry)
        {
            //Core
            containerRegistry.RegisterIdeaDialogs();
            containerRegistry.RegisterSingleton<ITEDatabaseService, TEDatabaseService>();
            containerRegistry.RegisterSingleton<IStateMachine, StateMachineBase>();
            containerRegistry.RegisterSingleton<ITEModelDataProvider, TEModelDataProvider>();
            // Registering the class first and mapping the interface through c.Resolve makes
            // ITestManagerService and TestManagerService return the same object. A separate
            // interface-to-class registration could build a second instance with its own state.
            containerRegistry.RegisterSingleton<TestManagerService>();
            containerRegistry.RegisterSingleton<ITestManagerService>(c => c.Resolve<TestManagerService>());
            containerRegistry.RegisterSingleton<StatisticsService>();
            containerRegistry.RegisterSingleton<IStatisticsService>(c => c.Resolve<StatisticsService>());
            containerRegistry.RegisterSingleton<PrinterService>();
            containerRegistry.RegisterSingleton<IPrinterService>(c => c.Resolve<PrinterService>());
            containerRegistry.RegisterSingleton<ScriptChangerService>();
            containerRegistry.RegisterSingleton<IScriptChangerService>(c => c.Resolve<ScriptChangerService>());
            // The factory runs only when IBarcodeService is first resolved. By then the
            // BarcodeService registration on the next line is in place, so the order of these two
            // lines does not matter.
            containerRegistry.RegisterSingleton<IBarcodeService>(c => c.Resolve<BarcodeService>());
            containerRegistry.RegisterSingleton<BarcodeService>();
            containerRegistry.RegisterSingleton<ScriptLoaderService>();
            containerRegistry.RegisterSingleton<MaintenanceService>();
            containerRegistry.RegisterSingleton<AcceptRejectService>();
            // IScriptChanger resolves to DummyScriptChanger, whose methods do nothing and whose
            // ScriptChangerValid returns false.
            containerRegistry.RegisterSingleton<IScriptChanger, ScriptChanger.DummyScriptChanger>();
            containerRegistry.RegisterSingleton<LoginService>();
            containerRegistry.RegisterSingleton<TesterStatusService>();
            containerRegistry.RegisterSingleton<SettingsService>();
            containerRegistry.RegisterSingleton<SimpleToolbarService>();
            // Register, not RegisterSingleton: each resolve of VimCommandService builds a new
            // instance.
            containerRegistry.Register<VimCommandService>();
            //IO
            containerRegistry.RegisterSingleton<IIOControllerServiceProvider, DefaultIOControllerServiceProvider>();
        }
        #endregion public methods

    }

    public partial class TestManagerUIModule : IModule
    {
        #region members

        #region public

        #endregion public

        #region private
        #endregion private

        #endregion members

        #region public methods

        /// <summary>
        /// Each view name is tied to a region name. Prism adds the view when a region of that name
        /// is created, so the views appear only where a layout declares these regions.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            IRegionManager regionManager = containerProvider.Resolve<IRegionManager>();
            regionManager.RegisterViewWithRegion(StatisticsRegionName, "Statistics");
            regionManager.RegisterViewWithRegion(DevicesRegionName, "Devices");
            regionManager.RegisterViewWithRegion(LogRegionName, "LogOutput");

            //  Settings
            regionManager.RegisterSettingsRegionView("GeneralSettings");
            regionManager.RegisterSettingsRegionView("UserSettings");
            regionManager.RegisterSettingsRegionView("AboutSettings");
            regionManager.RegisterSettingsRegionView("BackupSettings");
        }

        #endregion public methods
        /// <summary>
        /// Region names passed to the region manager. A view registered under one of these names
        /// appears only in a region declared with exactly the same string.
        /// </summary>
        public const string SettingsFlyoutRegionName = "SettingsFlyoutRegion";
        public const string StatisticsRegionName = "StatisticsRegion";
        public const string DevicesRegionName = "DevicesRegion";
        public const string LogRegionName = "LogRegion";
    }
}
