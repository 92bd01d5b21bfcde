using IDEA.Hardware.Startup;

namespace IDEA.TestExecutive.App.Interfaces.Startup;

/// <summary>
///     Start-up settings of a test application: the device start-up flags plus the default data files to write.
/// </summary>
public interface ITestAppStartupSettings : IDeviceAppStartupSettings
{
    bool InitializeIoMap { get; }

    bool InitializeSignals { get; }
}
