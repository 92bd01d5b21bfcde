/*
 * Runs application startup: the device base initialization, then pending migrations for the two
 * databases, then, when the settings flags allow, writing the default signals and I/O map JSON
 * into the app-data directory. The static Initialize builds default settings when given none.
 */
using IDEA.Settings;
using IDEA.TestExecutive.App.Interfaces.Startup;
using System.IO;
using IDEA.TestExecutive.DB.Services;
using IDEA.TestRuns.Services;
using IDEA.Hardware.Startup;

namespace IDEA.TestExecutive.App.Startup;

public static class TestExecutiveAppStartup
{
  public static void Initialize(TestAppStartupSettings? startupSettings = null)
  {
    // With null input every flag is on, including device initialization.
    startupSettings ??= new TestAppStartupSettings(initializeDevices: true);
    var startup = new TestExecutiveAppStartup<TestAppStartupSettings>(startupSettings);
    startup.Initialize();
  }
}

public class TestExecutiveAppStartup<TTestAppStartupSettings> 
  : DeviceAppStartup<TTestAppStartupSettings>
  where TTestAppStartupSettings : class, ITestAppStartupSettings
{
  private const string _ioMapFilename = "io.json";
  private const string _signalsFilename = "signals.json";

  /// <summary>
  /// Resolved once per closed generic type, from the app-data directory and a fixed file name.
  /// </summary>
  private static readonly string _ioMapAppDataFilepath
    = Path.Combine(AppDataPath.GetAppDataDir(), _ioMapFilename);

  private static readonly string _signalsAppDataFilepath
    = Path.Combine(AppDataPath.GetAppDataDir(), _signalsFilename);

  public TestExecutiveAppStartup(TTestAppStartupSettings settings) 
    : base(settings)
  {
  }

  public override void Initialize()
  {
    base.Initialize();
    // Migrations run after the base initialization and before any default files are written.
    RunPendingDbMigrations();
    if (Settings.InitializeSignals)
    {
      // Hands over the app-data path, the bare file name and the default JSON content, which holds
      // one bilingual signal entry.
      WriteDefaultDataIfMissing(_signalsAppDataFilepath, _signalsFilename,
        """
        [{
            "id": "0x0001",
            "es-MX": "Cierre Puerta",
            "en-US": "Close door"
          }
        ]
        """);
    }

    if (Settings.InitializeIoMap)
    {
      // The default map has one module with a single localized input at index 4 and no outputs.
      WriteDefaultDataIfMissing(_ioMapAppDataFilepath, _ioMapFilename,
        """
        [ {
            "type": "other",
            "address": "0x00",
            "inputs": [
              {
                "index": 4,
                "en-US": "Door Open",
                "es-MX": "Puerta Abierta"
              }
            ],
            "outputs": []
          }
        ]
        """);
    }
  }

  private static void RunPendingDbMigrations()
  { 
    // The test-executive database is migrated before the test-run database.
    TEDatabaseService.ApplyPendingMigrations();
    TestRunDatabaseService.ApplyPendingMigrations();
  }
}
