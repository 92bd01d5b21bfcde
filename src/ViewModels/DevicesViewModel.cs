/*
 * Loads the device enumeration off the UI thread, keeps it as the flat list returned by
 * GetDevices, and rebuilds DeviceGroups with one numbered group per device type. The constructor
 * runs a first load and then hands itself to a settings hook, which is the path for later reloads.
 */
using IDEA.Hardware.Services;
using IDEA.CommonModels.Interfaces;
using IDEA.TestExecutive.App.Services;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IDEA.TestExecutive.App.SettingsHooks;
using System.Linq;
using System.Threading.Tasks;

namespace IDEA.TestExecutive.App.ViewModels
{
    // Device list page
    public class DevicesViewModel : BindableBase, IDeviceContainer
    {
        private IEnumerable<IDevice> _deviceList = [];
        public DevicesViewModel(SettingsService settingsService)
        {
            DeviceGroups = new ObservableCollection<DeviceTypeGroup>();
            ReloadDevicesAsync().Await();
            settingsService.AddHook(new DevicesSettingsHook(this));
        }

        public async Task ReloadDevicesAsync()
        {
            // Emptied first so GetDevices returns no devices while the enumeration is still in
            // progress, instead of the previous list.
            _deviceList = [];
            _deviceList = await Task.Run(() => DeviceServiceManager.Instance.GetDeviceEnumerator());
            DeviceGroups.Clear();
            // GroupBy keeps the order in which each type first appears, and both numbers are
            // 1-based: devices A (type X), B (type Y), C (type X) give group X with Index 1, Count
            // 2, A=1 and C=2, then group Y with Index 2 and B=1.
            var grouped = _deviceList
                          .GroupBy(d => d.DeviceType)
                          .Select((grp, index) => new DeviceTypeGroup
                          {
                              Index = index + 1,
                              Count = grp.Count(),
                              DeviceType = grp.Key,
                              Devices = new ObservableCollection<DeviceItemWrapper>(grp.Select((x, localIndex) => new DeviceItemWrapper(x, ++localIndex)))
                          });
            DeviceGroups.AddRange(grouped);
        }

        public IEnumerable<IDevice> GetDevices()
        {
            return _deviceList;
        }

        private ObservableCollection<DeviceTypeGroup> _deviceGroups;
        public ObservableCollection<DeviceTypeGroup> DeviceGroups { get => _deviceGroups; set => SetProperty(ref _deviceGroups, value); }
    }
}
