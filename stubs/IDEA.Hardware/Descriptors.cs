// Stand-in for the maker's device descriptors (IDEA.Hardware.Descriptors): one configured device, as devices.json lists it.
using IDEA.CommonModels;

namespace IDEA.Hardware.Descriptors
{
    public class DeviceDescriptor
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public HardwareDeviceType Type { get; set; }
        public string Port { get; set; } = "";

        public override string ToString() => $"{Id}: {Name} ({Port})";
    }

    public class ScannerDescriptor : DeviceDescriptor { }

    public class SpectrumDescriptor : DeviceDescriptor { }
}

namespace IDEA.Hardware.Services.HardwareDescriptors
{
    public class JupiterDescriptor : IDEA.Hardware.Descriptors.DeviceDescriptor { }
}
