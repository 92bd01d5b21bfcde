/*
 * Binds a pane to one test manager, chosen by an integer index passed through navigation, and
 * exposes pause and deselect commands for that nest. When navigation completes, it reads the index
 * from PaneContext and checks it against the service's TestManagers list. It then stores the index
 * and the manager, gives the manager the current synchronization context when there is one, and
 * builds a drop handler around the manager. Last, it calls the LoadManagerStuff hook for
 * subclasses. Both commands read Nest or TestManager, so they depend on navigation having
 * completed first.
 */
using IDEA.CommonModels.Interfaces;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.Tests;
using IDEA.UI.Wpf.ViewModels;
using Prism.Commands;
using Prism.Navigation.Regions;
using Serilog;
using IDEA.TestExecutive.App.Properties;
using System;
using System.Linq;
using System.Threading;
using IDEA.TestExecutive.Tests.Models;

namespace IDEA.TestExecutive.App.ViewModels;

public class NestViewModelBase : NavigatablePaneViewModelBase
{
    #region Fields

    private TestManager _testManager;
    private DebugDropHandler _debugDropHandler;

    private int _nest;
    private string _barcode;

    #endregion

    #region Properties

    public TestManager TestManager
    {
        get => _testManager;
        set => SetProperty(ref _testManager, value);
    }

    public DebugDropHandler DebugDropHandler
    {
        get => _debugDropHandler;
        set => SetProperty(ref _debugDropHandler, value);
    }

    /// <summary>
    /// The ID of the test manager/electroluminiscence cell which this is associated with.
    /// </summary>
    public int Nest 
    { 
        get => _nest; 
        set => SetProperty(ref _nest, value); 
    }

    /// <summary>
    /// Property containing the current barcode.
    /// </summary>
    public string Barcode 
    { 
        get => _barcode;
        set => SetProperty(ref _barcode, value); 
    }

    public DelegateCommand PausePanelCommand { get; }
    
    public DelegateCommand DeselectVirtualNestCommand { get; }

    public TestManagerService TestManagerService { get; }

    public LoginService LoginService { get; }

    public AcceptRejectService AcceptRejectService { get; }


    #endregion

    #region Constructors

    public NestViewModelBase(TestManagerService testManagerService, LoginService loginService, AcceptRejectService acceptRejectService) : base( "Nest", "id")
    {
        TestManagerService = testManagerService;
        LoginService = loginService;
        AcceptRejectService = acceptRejectService;

        PausePanelCommand = new DelegateCommand(PausePanel);
        DeselectVirtualNestCommand = new DelegateCommand(() => TestManager.SelectedVirtualNest = null);
    }



    /// <summary>
    /// An InvalidOperationException from the service is logged as a warning and swallowed, so the
    /// command never raises it. Other exception types still propagate.
    /// </summary>
    private void PausePanel()
    {
        try
        {
            TestManagerService.PausePanel(Nest);
        }
        catch (InvalidOperationException ex)
        {
            Log.Warning(ex, "Could not pause panel testing");
        }
    }

    #endregion

    #region Overriden Methods

    protected override void OnNavigatedToCompleted(NavigationContext navigationContext)
    {
        base.OnNavigatedToCompleted(navigationContext);

        Log.Verbose("navigating with id: {Id}", Id);

        //Load the manager and the nest settings
        Title = $"{Resource.TestManagerNest}{Id}";

        int nest;
        // PaneContext must hold a boxed int. Any other value, including null, aborts the
        // navigation with an exception before any state is set.
        if (PaneContext is int i)
        {
            nest = i;
        }
        else
        {
            throw new InvalidOperationException("Could not retrieve test manager nest from navigation context.");
        }

        // With Count 2, index 0 or 1 passes and index 2 throws here, leaving Nest and TestManager
        // unchanged.
        if (nest >= TestManagerService.TestManagers.Count)
        {
            throw new InvalidOperationException($"Test Manager index is out of bounds. Count: {TestManagerService.TestManagers.Count}. Index: {nest}.");
        }

        Nest = nest;
        TestManager = TestManagerService.TestManagers[nest];

        // This is the context of the thread running the navigation callback. When there is none,
        // the manager is left with whatever context it already had.
        SynchronizationContext? context = SynchronizationContext.Current;

        if (context != null)
        {
            TestManager.SetInspectionSynchronizationContext(context);
        }

        // Created after TestManager is assigned because it wraps that manager. Each navigation
        // replaces it with a new handler.
        DebugDropHandler = new DebugDropHandler(TestManager);

        // Runs last, so overrides can rely on Nest, TestManager and DebugDropHandler already being
        // set.
        LoadManagerStuff();

        Log.Verbose("Navigation completed for: {Title}", Title);
    }

    protected virtual void LoadManagerStuff() { }

    #endregion
}
