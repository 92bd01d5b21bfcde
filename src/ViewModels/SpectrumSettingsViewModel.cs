/*
 * Specializes the generic lighting settings base for SpectrumDescriptor devices by passing the
 * "Spectrum" label, the settings service and the spectroradiometer device type; it adds nothing
 * else.
 */
using IDEA.CommonModels;
using IDEA.Hardware.Descriptors;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Services;
using IDEA.Settings.Manager;
using IDEA.Hardware.Services;
using IDEA.Utilities;

namespace IDEA.TestExecutive.App.ViewModels;

public class SpectrumSettingsViewModel : LightingSettingsBaseViewModel<SpectrumDescriptor>
{
    public SpectrumSettingsViewModel(SettingsService settingsService) : base("Spectrum", settingsService, HardwareDeviceType.Spectroradiometer)
    {
       
    }
}
