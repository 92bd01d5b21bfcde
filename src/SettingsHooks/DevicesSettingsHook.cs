/*
 * Reloads every device in the container when settings are saved; open and cancel do nothing.
 */
using IDEA.CommonModels.Interfaces;
using IDEA.Settings.Interfaces;
using System.Threading.Tasks;

namespace IDEA.TestExecutive.App.SettingsHooks;

public class DevicesSettingsHook : ISettingsHook
{
  private readonly IDeviceContainer _deviceContainer;

  public DevicesSettingsHook(IDeviceContainer deviceContainer)
  {
    _deviceContainer = deviceContainer;
  }

  public async Task OnSettingsSaved()
  {
    // Unlike the barcode hook, exceptions from the reload reach the caller.
    await _deviceContainer.ReloadDevicesAsync();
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
