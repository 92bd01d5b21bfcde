/*
 * Device startup settings extended with two flags that control whether default signal and I/O map
 * files are written; every flag defaults to true.
 */
using IDEA.Hardware.Startup;
using IDEA.TestExecutive.App.Interfaces.Startup;

namespace IDEA.TestExecutive.App.Startup;

public class TestAppStartupSettings : DeviceAppStartupSettings, ITestAppStartupSettings
{
  public TestAppStartupSettings(
    bool takeMutex = true,
    bool initializeLog = true, 
    bool initializeSettings = true,
    bool initializeDevices = true,
    bool initializeSignals = true,
    bool initializeIoMap = true)
    : base(takeMutex, initializeLog, initializeSettings, initializeDevices) 
  {
    InitializeSignals = initializeSignals;
    InitializeIoMap = initializeIoMap;
  }
  public bool InitializeIoMap
  {
    get;
  }

  public bool InitializeSignals
  {
    get;
  }
}
