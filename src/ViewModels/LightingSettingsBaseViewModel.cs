using IDEA.Hardware.Models;
using IDEA.Hardware.Services;
using IDEA.Hardware.Services.HardwareDescriptors;
using IDEA.Hardware.Services.Interfaces;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Services;
using IDEA.CommonModels;
using System.Collections.ObjectModel;
using System.IO.Ports;

namespace IDEA.TestExecutive.App.ViewModels;

/// <summary>
/// Base class for lighting settings view models, providing common functionality for loading and managing settings.
/// </summary>
/// <typeparam name="TDescriptor">The lighting device descriptor.</typeparam>
public class LightingSettingsBaseViewModel<TDescriptor> : SettingsViewModelBase
{
    private readonly HardwareDeviceType deviceType;
    private ObservableCollection<string> _comPorts;
    private ObservableCollection<ChromaFXType> _chromaFxTypes;

    /// <summary>
    /// Initializes a new instance of the <see cref="LightingSettingsBaseViewModel{TDescriptor}"/> class.
    /// </summary>
    /// <param name="title">The title of the lighting device.</param>
    /// <param name="settingsService">The settings service used to load and save settings.</param>
    /// <param name="deviceType">The type of hardware device associated with the lighting service.</param>
    public LightingSettingsBaseViewModel(string title, SettingsService settingsService, HardwareDeviceType deviceType) : base(title, settingsService)
    {
        this.deviceType = deviceType;
    }

    /// <summary>
    /// Gets the lighting service responsible for managing hardware lighting operations.
    /// </summary>
    public ILightingService? Service { get; private set; }

    /// <summary>
    /// Gets or sets the collection of available COM ports.
    /// </summary>
    public ObservableCollection<string> COMPorts
    {
        get { return _comPorts; }
        set { SetProperty(ref _comPorts, value); }
    }

    /// <summary>
    /// Gets or sets the collection of selectable ChromaFX types.
    /// </summary>
    public ObservableCollection<ChromaFXType> ChromaFxTypes
    {
        get { return _chromaFxTypes; }
        set { SetProperty(ref _chromaFxTypes, value); }
    }

    /// <summary>
    /// Gets or sets the collection of devices associated with the hardware test system.
    /// </summary>
    private ObservableCollection<TDescriptor> _devices;

    /// <summary>
    /// Gets or sets the collection of devices of the configured device type, ordered by id.
    /// </summary>
    public ObservableCollection<TDescriptor> Devices
    {
        get { return _devices; }
        set { SetProperty(ref _devices, value); }
    }

    /// <summary>
    /// Asynchronously loads the necessary data for the settings view, including lighting devices,
    /// COM ports and ChromaFX types.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    public override async Task LoadDataTask()
    {
        Service = DeviceServiceManager.Instance.GetService<ILightingService>();
        Devices = new ObservableCollection<TDescriptor>(DeviceServiceManager.Instance.GetDeviceDescriptorsOrderedById(deviceType).Cast<TDescriptor>()!);

        // retrieve the COM ports
        COMPorts = await Task.Run(() => new ObservableCollection<string>(SerialPort.GetPortNames()));

        // get the ChromaFX types.
        ChromaFxTypes = await Task.Run(() => new ObservableCollection<ChromaFXType>(GetValidChromaTypes()));
    }

    /// <summary>
    /// Retrieves the valid ChromaFX types by excluding unsupported types from the enumeration.
    /// </summary>
    /// <returns>An enumerable collection of valid <see cref="ChromaFXType"/> values, sorted alphabetically by name.</returns>
    private static IEnumerable<ChromaFXType> GetValidChromaTypes()
    {
        var types = Enum.GetValues<ChromaFXType>().ToList();

        // remove non jupiter main versions.
        types.Remove(ChromaFXType.JUPITER_V1);
        types.Remove(ChromaFXType.JUPITER_V2);
        types.Remove(ChromaFXType.IRIS_V1);

        // sort them alphabetically
        return types.OrderBy(fx => fx.ToString());
    }

    /// <summary>
    /// Completes immediately without saving any data.
    /// </summary>
    /// <returns>A task that is already completed.</returns>
    public override Task SaveDataTask()
    {
        return Task.CompletedTask;
    }
}
