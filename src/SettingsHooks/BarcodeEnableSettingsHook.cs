/*
 * After settings are saved, it pushes the saved barcode-enabled flag to the state machine. Open
 * and cancel do nothing.
 */
using IDEA.Hardware.Interfaces;
using IDEA.Settings.Interfaces;
using IDEA.Settings.Manager;
using Serilog;
using System;
using System.Threading.Tasks;

namespace IDEA.TestExecutive.App.SettingsHooks;

public class BarcodeEnableSettingsHook : IHierarchySettingsHook
{
  private readonly IStateMachine _stateMachine;
  public int CoverageLevel => 0;

  public BarcodeEnableSettingsHook(IStateMachine stateMachine)
  {
    _stateMachine = stateMachine;
  }

  public async Task OnSettingsSaved()
  {
    try
    {
      // The state machine call runs on the thread pool so it does not block the caller.
      await Task.Run(() => {
        _stateMachine.SetBarcodeState(SettingsManager.Instance.BarcodeSettings.Enabled);
      });
    }
    catch (Exception ex)
    {
      // Failures are only logged, so the save still completes.
      Log.Error(ex, "Could not send barcode state to SM while saving settings.");
    }
  }

  public Task OnSettingsOpened()
  {
    return Task.CompletedTask;
  }

  public Task OnSettingsCanceled()
  {
    return Task.CompletedTask;
  }
}
