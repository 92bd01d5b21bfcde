using System.Collections.ObjectModel;

using IDEA.CommonModels;
using IDEA.Hardware.Interfaces;
using IDEA.Settings.Database;
using IDEA.Settings.Database.Models;
using IDEA.Settings.Database.Utils;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Notifications;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.SettingsHooks;
using IDEA.TestExecutive.App.Views;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Tests;
using IDEA.UI.Events;
using IDEA.UI.Wpf.Interfaces;
using IDEA.UI.Wpf.Services;
using IDEA.UI.Wpf.WindowUtilities;

using Prism.Commands;
using Prism.Dialogs;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Navigation.Regions;

namespace IDEA.TestExecutive.App.ViewModels;

/// <summary>
///     Intermediate view model base class establishing common
///     services, region navigation, script loading and toolbar bindings. Subclasses define
///     test manager creation, service injection and package assignment.
/// </summary>
public abstract class TesterMainWindowViewModel : BindableBase
{
    #region Constructors

    /// <summary>
    ///     Initializes a new instance of <see cref="TesterMainWindowViewModel" /> wiring core services and position.
    /// </summary>
    /// <param name="init">Initialization bundle created by the view constructor.</param>
    /// <param name="testManagerMode">Desired runtime mode for test managers.</param>
    /// <param name="extraServices">Optional additional services/aggregated collectors injected into test managers.</param>
    public TesterMainWindowViewModel(TesterMainWindowInitialization init, TestManagerMode testManagerMode,
                                     params object[] extraServices) {
        InitData = init;
        ScriptLoaderService = init.ScriptLoaderService;
        LoginService = init.LoginService;
        SimpleToolbarService = init.SimpleToolbarService;
        TestManagerService = init.TestManagerService;
        PanelResults = new PanelResultsViewModel(this.TestManagerService, ConfirmPanelAction, AlertPanelStatus);
        AppClosingEvent.Instance.Subscribe(PanelResults.OnClosing);
        SettingsService = init.SettingsService;
        TesterStatusService = init.TesterStatusService;
        StateMachine = init.StateMachine;
        RegionManager = init.RegionManager;
        ScriptChangerService = init.ScriptChangerService;

        TestManagerService.TestManagerMode = testManagerMode;
        SettingsManager = SettingsManager.Instance;
        ContainerName = DatabaseConnectionsManager.Instance.GetDockerContainerName();
        var connString =
            DatabaseConnectionsManager.Instance.GetConnectionString("TEDatabaseService");
        DbConnectionData = DatabaseConnectionStringUtilites.ParseFromConnectionString(connString);
        CustomStatusItems = [];
        OnLoadedCommand = new DelegateCommand(OnLoaded);
        OpenMaintenanceCommand = new DelegateCommand(OpenMaintenance);
        _maintenanceWindowManager =
            new WindowManager<MaintenanceWindow>(System.Windows.Application.Current.MainWindow);
        try {
            AddCustomToolbarItems(SimpleToolbarService);
            CreateTestManagers();
            AddInjectedServices(extraServices);
            AddTestManagerServices(TestManagerService.TestManagers);
            AddTestMethodPackage(TestManagerService.TestManagers);
            AddBaseSettingHooks(SettingsService);
            AddCustomSettingItems(SettingsService);
            TestManagerService.RestoreLastLoadedScript();
            TestManagerService.AddNotification(new DatabaseAutoBackupNotification(this,
                                                   MahApps.Metro
                                                       .Controls.Dialogs.DialogCoordinator.Instance));
            ScriptChangerService.SetCurrentScript(TestManagerService.LoadedScript);
            ScriptChangerService.ConfigureTesterOnStartup().Await();
            ScriptChangerService.StateMachineReady();
        } catch (Exception ex) {
            Serilog.Log.Error(ex, "TesterMainWindowViewModel initialization error");
        }
    }

    /// <summary>Opens maintenance window (create or surface) on demand.</summary>
    private void OpenMaintenance() {
        try {
            _maintenanceWindowManager.Show(
                LoginService.CurrentUser?.AccessLevel !=
                WorkerUserLevel.Disabled);
        } catch (Exception ex) {
            Serilog.Log.Error(ex, "unable to open maintenance window");
        }
    }

    #endregion

    #region PublicProperties

    /// <summary>
    ///     Controls visibility of the message center area.
    /// </summary>
    public bool ShowMessageCenter {
        get => _showMessageCenter;
        set => SetProperty(ref _showMessageCenter, value);
    }

    /// <summary>
    ///     Gets or sets the settings manager.
    /// </summary>
    public SettingsManager SettingsManager { get; set; }

    /// <summary>
    ///     Gets the login service used to authenticate users and track current session.
    /// </summary>
    public LoginService LoginService { get; }

    /// <summary>
    ///     Provides access to application settings service for reading and writing.
    /// </summary>
    public SettingsService SettingsService { get; }

    /// <summary>
    ///     Provides tester status coordination and state transitions.
    /// </summary>
    public TesterStatusService TesterStatusService { get; }

    /// <summary>
    ///     Provides import/export/select operations for test scripts.
    /// </summary>
    public ScriptLoaderService ScriptLoaderService { get; }

    /// <summary>
    ///     Provides simple toolbar item composition service.
    /// </summary>
    public SimpleToolbarService SimpleToolbarService { get; }

    /// <summary>
    ///     Provides test manager lifecycle orchestration and methods.
    /// </summary>
    public TestManagerService TestManagerService { get; }

    /// <summary>
    ///     Gets the panel results view model.
    /// </summary>
    public PanelResultsViewModel PanelResults { get; }

    /// <summary>
    ///     Gets the script change coordination service.
    /// </summary>
    public IScriptChangerService ScriptChangerService { get; }

    /// <summary>
    ///     Gets the hardware state machine used by the application.
    /// </summary>
    public IStateMachine StateMachine { get; }

    /// <summary>
    ///     Gets the Prism region manager used for view navigation.
    /// </summary>
    public IRegionManager RegionManager { get; }

    /// <summary>
    ///     Gets command executed when the main window has fully loaded; triggers navigation of nests.
    /// </summary>
    public DelegateCommand OnLoadedCommand { get; set; }

    /// <summary>
    ///     Command to open maintenance/admin settings.
    /// </summary>
    public DelegateCommand OpenMaintenanceCommand { set; get; }

    /// <summary>
    ///     Gets or sets custom status items injected into the status bar tray.
    /// </summary>
    public ObservableCollection<ICustomStatusItem> CustomStatusItems {
        get => _customItems;
        set => SetProperty(ref _customItems, value);
    }

    /// <summary>
    ///     Gets or sets the VIM processing command.
    /// </summary>
    public DelegateCommand<object> ProcessVimCommand { set; get; }

    /// <summary>
    ///     Database connection descriptor used by backup and maintenance features.
    /// </summary>
    public SimpleDatabaseConnectionData DbConnectionData { get; set; }

    /// <summary>
    ///     Database container name used when executing container-based backup commands.
    /// </summary>
    public string ContainerName { get; set; }

    #endregion

    #region PrivateMethods

    /// <summary>
    ///     Delegate used by <see cref="PanelResults" /> to request user confirmation for panel actions.
    /// </summary>
    /// <param name="title">The dialog title.</param>
    /// <param name="message">The confirmation message.</param>
    /// <returns>User's choice as <see cref="ButtonResult" />.</returns>
    private static ButtonResult ConfirmPanelAction(string title, string message) {
        return ContainerLocator.Container
               .Resolve<DialogServiceWrapper>()
               .AskYesNoCancel(new DialogRaiseParameters(title, message))
               .ButtonResult;
    }

    /// <summary>
    ///     Delegate used by <see cref="PanelResults" /> to show an alert dialog.
    /// </summary>
    /// <param name="title">The dialog title.</param>
    /// <param name="message">The alert message.</param>
    private static void AlertPanelStatus(string title, string message) {
        ContainerLocator.Container
            .Resolve<DialogServiceWrapper>()
            .AlertUser(new DialogRaiseParameters(title, message));
    }

    #endregion

    #region Fields

    /// <summary>
    ///     Stores initialization bundle used by derived classes.
    /// </summary>
    protected readonly TesterMainWindowInitialization InitData;

    private bool _showMessageCenter;

    /// <summary>Window manager for the maintenance dialog.</summary>
    private readonly WindowManager<MaintenanceWindow> _maintenanceWindowManager;

    /// <summary>Holds the collection of custom status items.</summary>
    private ObservableCollection<ICustomStatusItem> _customItems;

    #endregion

    #region InheritedMethods

    /// <summary>Adds any additional toolbar buttons for the implementation.</summary>
    /// <param name="toolbarService">Toolbar service.</param>
    /// <remarks>
    ///     This method is called before <see cref="TestManagerService" /> is initialized. It must be used to add settings
    ///     button and any other common buttons between all implementations.
    /// </remarks>
    protected abstract void AddCustomToolbarItems(SimpleToolbarService toolbarService);

    /// <summary>Creates all test managers.</summary>
    protected abstract void CreateTestManagers();

    /// <summary>Injects custom services into test managers upon window load/initialization.</summary>
    /// <param name="testManagers">Enumerable collection of test managers.</param>
    protected abstract void AddTestManagerServices(IEnumerable<TestManager> testManagers);

    /// <summary>Adds the test method package.</summary>
    /// <param name="testManagers">Enumerable collection of test managers.</param>
    protected abstract void AddTestMethodPackage(IEnumerable<TestManager> testManagers);

    /// <summary>
    ///     Injects supplied extra services into all managers prior to creating test method packages.
    /// </summary>
    /// <param name="extraServices">Additional objects to inject (e.g., aggregated collectors).</param>
    private void AddInjectedServices(object[] extraServices) {
        foreach (var service in extraServices)
            foreach (var testManager in TestManagerService.TestManagers)
                testManager.AddOrReplaceService(service);
    }

    /// <summary>
    ///     Main window loaded handler; navigates all nest regions to initialize test UIs.
    /// </summary>
    private void OnLoaded() {
        try {
            NavigateNests();
        } catch (Exception ex) {
            Serilog.Log.Error(ex, "Error while navigating nest");
        }
    }

    /// <summary>
    ///     Navigates nest regions. Derived classes can override to customize.
    /// </summary>
    protected virtual void NavigateNests() {
        Serilog.Log.Verbose("Navigate nests. Total count = {Count}", TestManagerService.TestManagers.Count);
        for (var i = 0; i < TestManagerService.TestManagers.Count; i++) {
            RegionManager.RequestNavigate("TestManagerNestRegion", "TesterAsyncNest", new NavigationParameters {
                { "title", "Nest" },
                { "Context", i },
                { "docId", i + 1 },
            });
        }
    }

    /// <summary>
    ///     Registers setting save hooks that manage state machine Start/Stop and barcode control when settings are saved.
    /// </summary>
    /// <param name="settingsService">Settings service receiving the hooks.</param>
    private void AddBaseSettingHooks(SettingsService settingsService) {
        settingsService.AddHook(new StateMachineSettingsHook(StateMachine));
        settingsService.AddHook(new BarcodeEnableSettingsHook(StateMachine));
        Serilog.Log.Information("Added default state machine setting and barcode hooks.");
    }

    /// <summary>
    ///     Default no-op implementation. Derived classes can override to add custom setting items.
    /// </summary>
    /// <param name="settingsService">The settings service instance to which custom items are added.</param>
    protected virtual void AddCustomSettingItems(SettingsService settingsService) { }

    #endregion
}
