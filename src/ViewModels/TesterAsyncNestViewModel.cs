/*
 * Adds panel debugging and a live cycle-time readout to a nest view model. The play,
 * debug-selected, step, script and debug-options commands all go through PanelDebugger or
 * TestManagerService, and the debug commands run only when the debugger's own Can flags and the
 * login service's debug access allow it. When the debugger or the login state changes, those
 * checks are raised again. Cycle time comes from the bound TestManager's timer tick event, which
 * is posted onto the UI context captured at construction. LoadManagerStuff wires the manager in,
 * and OnNavigatedFrom undoes that wiring, disposes the debugger and asks any open debug-options
 * dialog to close.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Tests;
using IDEA.TestExecutive.Tests.Models;
using Prism.Commands;
using Prism.Navigation.Regions;
using Serilog;

namespace IDEA.TestExecutive.App.ViewModels;

public class TesterAsyncNestViewModel : NestViewModelBase
{
  /// <summary>
  /// Captured from the constructing thread; timer ticks are posted here so the property update runs
  /// on the UI thread.
  /// </summary>
  private readonly SynchronizationContext _context;
  /// <summary>
  /// The manager whose tick event is currently subscribed, or null when none is; it is used both
  /// for unsubscribing and for dropping stale ticks.
  /// </summary>
  private TestManager? _subscribedManager;
  /// <summary>
  /// Kept so that the same delegate instance can be removed with -=, because a new lambda is built
  /// on every load.
  /// </summary>
  private TestManager._OnCycleTimerTick _cycleTimerHandler = null!;
  private double _cycleTimeInSeconds;
  /// <summary>
  /// Allows only one debug-options dialog at a time and drives that command's CanExecute.
  /// </summary>
  private bool _debugOptionsOpen;

  public TesterAsyncNestViewModel
  (
    TestManagerService testManagerService,
    LoginService loginService,
    AcceptRejectService acceptRejectService
  ) : base(testManagerService, loginService, acceptRejectService)
  {
    _context = SynchronizationContext.Current
      ?? throw new InvalidOperationException("Create nest viewmodels on the UI thread.");
    PanelDebugger = new PanelDebuggerViewModel(testManagerService, _context);
    RunPanelCommand = new DelegateCommand
    (
      () => _ = RunPanelDebugAsync(),
      () => PanelDebugger.CanPlayDebug && HasDebugAccess()
    );
    DebugSelectedCommand = new DelegateCommand
    (
      () => _ = DebugSelectedAsync(),
      () => PanelDebugger.CanDebugSelected && HasDebugAccess()
    );
    StepSelectedCommand = new DelegateCommand<ScriptOperation?>
    (
      StepSelected,
      operation => operation.HasValue
        && PanelDebugger.CanStepSelected
        && HasDebugAccess()
    );
    // Has no CanExecute check; arguments that are not a ScriptOperation are ignored later.
    RunScriptCommand = new DelegateCommand<object>(async obj => await ApplyScriptOperationAsync(obj));
    OpenDebugOptionsCommand = new DelegateCommand<PanelResultsViewModel?>
    (
      OpenDebugOptions,
      _ => !_debugOptionsOpen
    );
    // Debugger state changes re-evaluate the debug commands and refresh DebugPanelResult.
    PanelDebugger.PropertyChanged += OnDebuggerChanged;
  }

  /// <summary>
  /// Raised when navigating away so an open debug-options dialog can close itself.
  /// </summary>
  internal event Action? DebugOptionsCloseRequested;

  public DelegateCommand<PanelResultsViewModel?> OpenDebugOptionsCommand { get; }
  public PanelDebuggerViewModel PanelDebugger { get; }
  public int DebugUnitCount
  {
    get => PanelDebugger.UnitCount;
    set => PanelDebugger.UnitCount = value;
  }
  public PanelResult? DebugPanelResult => PanelDebugger.Result;

  public DelegateCommand RunPanelCommand { get; }
  public DelegateCommand DebugSelectedCommand { get; }
  public DelegateCommand<ScriptOperation?> StepSelectedCommand { get; }

  [Obsolete("Use RunPanelCommand.")]
  public DelegateCommand RunSerialFreePanelCommand => RunPanelCommand;

  public DelegateCommand<object> RunScriptCommand { get; set; }

  public double CycleTimeInSeconds
  {
    get => _cycleTimeInSeconds;
    set => SetProperty(ref _cycleTimeInSeconds, value);
  }

  private void SetDebugOptionsOpen(bool isOpen)
  {
    _debugOptionsOpen = isOpen;
    OpenDebugOptionsCommand.RaiseCanExecuteChanged();
  }

  /// <summary>
  /// Shows the dialog without blocking; its close callback clears the flag, and if resolving or
  /// showing throws, the flag is cleared here so the command can be used again.
  /// </summary>
  private void OpenDebugOptions(PanelResultsViewModel? recovery)
  {
    if (_debugOptionsOpen)
    {
      return;
    }

    try
    {
      SetDebugOptionsOpen(true);
      var parameters = new Prism.Dialogs.DialogParameters
      {
        { "Nest", this },
        { "Recovery", recovery }
      };
      Prism.Ioc.ContainerLocator.Container
        .Resolve<Prism.Dialogs.IDialogService>()
        .Show
        (
          NestDebugOptionsViewModel.DialogName,
          parameters,
          _ => SetDebugOptionsOpen(false)
        );
    }
    catch (Exception exception)
    {
      SetDebugOptionsOpen(false);
      Log.Error(exception, "Could not open nest debug options.");
    }
  }

  private bool HasDebugAccess()
    => LoginService.HasDebugAccess();

  /// <summary>
  /// Shared by PanelDebugger and LoginService, so a login change also enables or disables the debug
  /// commands.
  /// </summary>
  private void OnDebuggerChanged(object? sender, PropertyChangedEventArgs args)
  {
    RunPanelCommand.RaiseCanExecuteChanged();
    DebugSelectedCommand.RaiseCanExecuteChanged();
    StepSelectedCommand.RaiseCanExecuteChanged();
    RaisePropertyChanged(nameof(DebugPanelResult));
  }

  private async Task DebugSelectedAsync()
  {
    // Repeats the CanExecute checks because Execute can be invoked without them.
    if (!HasDebugAccess() || !PanelDebugger.CanDebugSelected)
    {
      return;
    }

    try
    {
      await PanelDebugger.DebugSelectedAsync();
    }
    catch (Exception exception)
    {
      // Puts the failure text in the global status as well as the log.
      TestManagerService.GlobalStatus = exception.Message;
      Log.Error(exception, "Selected VirtualNest debugging failed.");
    }
  }

  private void StepSelected(ScriptOperation? operation)
  {
    if (!HasDebugAccess() || operation is not { } value)
    {
      return;
    }

    try
    {
      PanelDebugger.ControlSelected(value);
    }
    catch (Exception exception)
    {
      TestManagerService.GlobalStatus = exception.Message;
      Log.Warning(exception, "Selected debug command rejected.");
    }
  }

  private async Task RunPanelDebugAsync()
  {
    if (!PanelDebugger.CanPlayDebug || !HasDebugAccess())
    {
      return;
    }

    try
    {
      await PanelDebugger.PlayPanelAsync();
    }
    catch (Exception exception)
    {
      Log.Error(exception, "Serial-free panel debugging failed.");
    }
  }

  private void UpdateCycleTime(TestManager source)
  {
    // Ignores posts queued for a manager that has since been replaced or unsubscribed.
    if (!ReferenceEquals(source, _subscribedManager))
    {
      return;
    }

    CycleTimeInSeconds = source.CycleTimeInSeconds;
  }

  protected override void LoadManagerStuff()
  {
    if (_subscribedManager is not null)
    {
      // Detaches the previous manager first so that ticks are never counted twice.
      _subscribedManager.EventOnCycleTimerTick -= _cycleTimerHandler;
    }

    _subscribedManager = TestManager;
    // Captured in a local so the closure stays tied to this manager even if TestManager changes
    // later.
    var source = TestManager;
    _cycleTimerHandler = _ =>
    {
      // The tick argument is unused; only the manager's CycleTimeInSeconds is read, on the UI
      // context.
      _context.Post(_ => UpdateCycleTime(source), null);
    };
    _subscribedManager.EventOnCycleTimerTick += _cycleTimerHandler;
    // Shows the current value right away instead of waiting for the first tick.
    UpdateCycleTime(source);
    PanelDebugger.Bind(TestManager);
    // Removing before adding keeps exactly one subscription across repeated loads.
    LoginService.PropertyChanged -= OnDebuggerChanged;
    LoginService.PropertyChanged += OnDebuggerChanged;
  }

  public override void OnNavigatedTo(NavigationContext navigationContext)
  {
    base.OnNavigatedTo(navigationContext);
    // Rewires the manager after an earlier OnNavigatedFrom has cleared the subscription.
    if (_subscribedManager is null && TestManager is not null)
    {
      LoadManagerStuff();
    }
  }

  public override void OnNavigatedFrom(NavigationContext navigationContext)
  {
    // Closes the debug-options dialog before the teardown below.
    DebugOptionsCloseRequested?.Invoke();
    base.OnNavigatedFrom(navigationContext);
    if (_subscribedManager is not null)
    {
      _subscribedManager.EventOnCycleTimerTick -= _cycleTimerHandler;
    }
    _subscribedManager = null;
    PanelDebugger.Dispose();
    LoginService.PropertyChanged -= OnDebuggerChanged;
  }

  private async Task ApplyScriptOperationAsync(object obj)
  {
    if (obj is not ScriptOperation operation)
    {
      return;
    }

    try
    {
      await TestManagerService.ScriptCommand(Nest, operation);
    }
    catch (Exception exception)
    {
      Log.Error(exception, "Could not apply script manual operation.");
    }
  }
}
