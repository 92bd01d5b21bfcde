using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;

using Prism.Mvvm;

namespace IDEA.TestExecutive.App.ViewModels;

/// <summary>
///     Wraps a hardware devices with an explicit index to support reliable binding and replacement operations.
/// </summary>
/// <param name="Device">The underlying hardware device instance.</param>
/// <param name="Index">Zero-based index within its device type group.</param>
public record DeviceItemWrapper(IDevice Device, int Index);

/// <summary>
///     Represents a group of devices by type, including their index in the global device collection.
/// </summary>
public sealed class DeviceTypeGroup : BindableBase
{
    public int Index { get; init; } // For display
    public int Count { get; init; } // Number of devices of this type
    public HardwareDeviceType DeviceType { get; init; } // Type of devices in this group
    private ObservableCollection<DeviceItemWrapper> _devices = [];

    public ObservableCollection<DeviceItemWrapper> Devices {
        get => _devices;
        init {
            // Unsubscribe from previous collection (if changing)
            if (_devices != null) {
                UnsubscribeFromDevices(_devices);
                _devices.CollectionChanged -= Devices_CollectionChanged;
            }

            _devices = value ?? [];
            // Subscribe to each existing device
            SubscribeToDevices(_devices);
            // Update AnyConnected when collection changes
            _devices.CollectionChanged += Devices_CollectionChanged;
        }
    }

    /// <summary>
    ///     True if any device in the group is connected.
    /// </summary>
    public bool AnyConnected => Devices.Any(d => d.Device.IsConnected);
    /// <summary>
    ///     True if all devices in the group are connected; false when the group is empty.
    /// </summary>
    public bool AllConnected => Devices.Count > 0 && Devices.All(d => d.Device.IsConnected);

    private void Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
        // Unsubscribe removed items
        if (e.OldItems != null)
            foreach (DeviceItemWrapper oldItem in e.OldItems)
                (oldItem.Device as BindableBase)!.PropertyChanged -= Device_PropertyChanged;

        // Subscribe new items
        if (e.NewItems != null)
            foreach (DeviceItemWrapper newItem in e.NewItems)
                (newItem.Device as BindableBase)!.PropertyChanged += Device_PropertyChanged;

        RaiseConnectionPropertiesChanged();
    }

    private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(IDevice.IsConnected) || string.IsNullOrEmpty(e.PropertyName))
            RaiseConnectionPropertiesChanged();
    }

    private void SubscribeToDevices(IEnumerable<DeviceItemWrapper> devices) {
        foreach (var w in devices)
            // Safe cast: if we have bindable devices, subscribe
            if (w.Device is Device dev)
                dev.PropertyChanged += Device_PropertyChanged;
    }

    private void UnsubscribeFromDevices(IEnumerable<DeviceItemWrapper> devices) {
        foreach (var w in devices)
            if (w.Device is Device dev)
                dev.PropertyChanged -= Device_PropertyChanged;
    }

    private void RaiseConnectionPropertiesChanged() {
        RaisePropertyChanged(nameof(AnyConnected));
        RaisePropertyChanged(nameof(AllConnected));
    }
}
