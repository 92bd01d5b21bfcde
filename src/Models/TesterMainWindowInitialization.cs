using IDEA.Hardware.Interfaces;
using IDEA.TestExecutive.App.Services;
using Prism.Navigation.Regions;

namespace IDEA.TestExecutive.App.Models;

/// <summary>
/// This class will allow us to initialize all the basic services for the Tester.
/// </summary>
public class TesterMainWindowInitialization
{
    public TesterMainWindowInitialization(
        ScriptLoaderService scriptLoaderService,
        LoginService loginService,
        SimpleToolbarService simpleToolbarService,
        TestManagerService testManagerService,
        SettingsService settingsService,
        TesterStatusService testerStatusService,
        AcceptRejectService acceptRejectService,
        UI.Wpf.Services.VimCommandService vimCommandService,
        IScriptChangerService scriptChangerService,
        IStateMachine stateMachine,
        IRegionManager regionManager)
    {
        ScriptLoaderService = scriptLoaderService;
        LoginService = loginService;
        SimpleToolbarService = simpleToolbarService;
        TestManagerService = testManagerService;
        SettingsService = settingsService;
        TesterStatusService = testerStatusService;
        AcceptRejectService = acceptRejectService;
        StateMachine = stateMachine;
        RegionManager = regionManager;
        ScriptChangerService = scriptChangerService;
    }

    /// <summary>
    /// Gets the Script loader.
    /// </summary>
    public ScriptLoaderService ScriptLoaderService { get; }

    /// <summary>
    /// Gets the login service.
    /// </summary>
    public LoginService LoginService { get; }

    /// <summary>
    /// Gets the simple toolbar service.
    /// </summary>
    public SimpleToolbarService SimpleToolbarService { get; }

    /// <summary>
    /// Gets the test manager service.
    /// </summary>
    public TestManagerService TestManagerService { get; }

    /// <summary>
    /// Gets the settings service.
    /// </summary>
    public SettingsService SettingsService { get; }

    /// <summary>
    /// Gets the tester status service.
    /// </summary>
    public TesterStatusService TesterStatusService { get; }

    /// <summary>
    /// Gets the accept/reject service.
    /// </summary>
    public AcceptRejectService AcceptRejectService { get; }

    /// <summary>
    /// Gets the script changer service.
    /// </summary>
    public IScriptChangerService ScriptChangerService { get; }

    /// <summary>
    /// Gets the state machine.
    /// </summary>
    public IStateMachine StateMachine { get; }

    /// <summary>
    /// Gets the region manager.
    /// </summary>
    public IRegionManager RegionManager { get; }
}
