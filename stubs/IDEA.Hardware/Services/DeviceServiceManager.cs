// Stand-in for the maker's DeviceServiceManager (IDEA.Hardware.Services): the devices and device services made at start-up from devices.json.
using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services.HardwareDescriptors;
using IDEA.Hardware.Services.Interfaces;
using IDEA.Hardware.StateMachine;
using IDEA.Settings;
using Newtonsoft.Json;

namespace IDEA.Hardware.Services;

/// <summary>
/// Reload reads the device list from devices.json in the app-data folder, or uses four defaults
/// when the file is absent, and marks every device connected. It makes a state-machine service for
/// the first state machine and one lighting service over all lighting and JUPITER devices, then
/// swaps descriptors, devices and services in under the lock. The device and descriptor getters
/// return copies.
/// </summary>
public sealed class DeviceServiceManager
{
    public const string DevicesFileName = "devices.json";
    private readonly object _gate = new();
    private IReadOnlyList<DeviceDescriptor> _descriptors = [];
    private IReadOnlyList<Device> _devices = [];
    private IReadOnlyDictionary<Type, object> _services = new Dictionary<Type, object>();

    public static DeviceServiceManager Instance { get; } = new();

    // Services by the interface they are offered as.
    public IReadOnlyDictionary<Type, object> Services { get { lock (_gate) return _services; } }

    // Reads devices.json from the app-data folder (a list of {Id, Name, Type, Port}); without it, one
    // state machine, one scanner, one lighting and one printer. Every device is created connected.
    public void Reload()
    {
        string path = AppDataPath.GetFilename(DevicesFileName);
        var descriptors = File.Exists(path)
            ? JsonConvert.DeserializeObject<List<DeviceDescriptor>>(File.ReadAllText(path)) ?? []
            : DefaultDescriptors();
        var typed = descriptors.Select(ToTyped).ToArray();
        var devices = typed.Select(CreateDevice).ToArray();
        foreach (var device in devices) device.IsConnected = true;

        var services = new Dictionary<Type, object>();
        if (devices.OfType<StateMachineDevice>().FirstOrDefault() is { } stateMachine)
            services[typeof(IStateMachineService)] = new StateMachineService(stateMachine);
        var lights = devices.Where(d => d.DeviceType is HardwareDeviceType.Lighting or HardwareDeviceType.JUPITER).ToArray();
        if (lights.Length > 0)
            services[typeof(ILightingService)] = new LightingService(lights);

        lock (_gate)
        {
            _descriptors = typed;
            _devices = devices;
            _services = services;
        }
        Serilog.Log.Information("Devices loaded: {Devices}", devices.Select(d => d.ToString()));
    }

    public IEnumerable<IDevice> GetDeviceEnumerator()
    {
        lock (_gate) return _devices.ToArray();
    }

    public IReadOnlyList<T> GetDevices<T>() where T : Device
    {
        lock (_gate) return _devices.OfType<T>().OrderBy(d => d.Id).ToArray();
    }

    public IEnumerable<DeviceDescriptor> GetDeviceDescriptorsOrderedById(HardwareDeviceType deviceType)
    {
        lock (_gate) return _descriptors.Where(d => d.Type == deviceType).OrderBy(d => d.Id).ToArray();
    }

    // The service offered exactly as T.
    public T? GetService<T>() where T : class => Services.GetValueOrDefault(typeof(T)) as T;

    // The first service that can be used as T.
    public T? GetFirstAssignableService<T>() where T : class => Services.Values.OfType<T>().FirstOrDefault();

    private static List<DeviceDescriptor> DefaultDescriptors() =>
    [
        new() { Id = 1, Name = "State machine", Type = HardwareDeviceType.StateMachine, Port = "COM1" },
        new() { Id = 2, Name = "Scanner", Type = HardwareDeviceType.Scanner, Port = "COM2" },
        new() { Id = 3, Name = "Lighting", Type = HardwareDeviceType.Lighting, Port = "COM3" },
        new() { Id = 4, Name = "Printer", Type = HardwareDeviceType.Printer, Port = "USB1" }
    ];

    private static DeviceDescriptor ToTyped(DeviceDescriptor d)
    {
        DeviceDescriptor typed = d.Type switch
        {
            HardwareDeviceType.Scanner => new ScannerDescriptor(),
            HardwareDeviceType.Spectroradiometer => new SpectrumDescriptor(),
            HardwareDeviceType.JUPITER => new JupiterDescriptor(),
            _ => new DeviceDescriptor()
        };
        typed.Id = d.Id;
        typed.Name = d.Name;
        typed.Type = d.Type;
        typed.Port = d.Port;
        return typed;
    }

    private static Device CreateDevice(DeviceDescriptor d) => d.Type switch
    {
        HardwareDeviceType.StateMachine => new StateMachineDevice(d.Id, d.Name, d.Port),
        HardwareDeviceType.Scanner => new ScannerDevice(d.Id, d.Name, d.Port),
        _ => new Device(d.Id, d.Name, d.Type, d.Port)
    };
}
