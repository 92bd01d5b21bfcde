using IDEA.CommonModels;
using IDEA.Hardware.Services.HardwareDescriptors;
using IDEA.TestExecutive.App.Services;

namespace IDEA.TestExecutive.App.ViewModels;

/// <summary>
/// View model class for the JUPITER lightning settings.
/// </summary>
public class JupiterSettingsViewModel : LightingSettingsBaseViewModel<JupiterDescriptor>
{
    public JupiterSettingsViewModel(SettingsService settingsService) : base("Jupiter", settingsService, HardwareDeviceType.JUPITER)
    {
    }
}
