// Stand-in for the maker's device application start-up (IDEA.Hardware.Startup): mutex, log, settings, devices.
using System.Reflection;
using IDEA.Hardware.Services;
using IDEA.Settings;
using IDEA.Settings.Manager;
using Serilog;

namespace IDEA.Hardware.Startup;

/// <summary>
/// Initialize runs each step its settings allow, in this order: a single-instance check on a global
/// mutex named after the entry assembly (throwing if another process holds it), a debug-level
/// console and daily-file log, then the settings reload and the device reload.
/// </summary>
public interface IDeviceAppStartupSettings
{
    bool TakeMutex { get; }
    bool InitializeLog { get; }
    bool InitializeSettings { get; }
    bool InitializeDevices { get; }
}

public class DeviceAppStartupSettings : IDeviceAppStartupSettings
{
    public DeviceAppStartupSettings(bool takeMutex = true, bool initializeLog = true, bool initializeSettings = true, bool initializeDevices = true)
    {
        TakeMutex = takeMutex;
        InitializeLog = initializeLog;
        InitializeSettings = initializeSettings;
        InitializeDevices = initializeDevices;
    }

    public bool TakeMutex { get; }
    public bool InitializeLog { get; }
    public bool InitializeSettings { get; }
    public bool InitializeDevices { get; }
}

public class DeviceAppStartup<TSettings> where TSettings : class, IDeviceAppStartupSettings
{
    // Held for the life of the process: one running instance per application name.
    private static Mutex? _instanceMutex;
    private static readonly object Gate = new();

    public DeviceAppStartup(TSettings settings) => Settings = settings ?? throw new ArgumentNullException(nameof(settings));

    public TSettings Settings { get; }

    public virtual void Initialize()
    {
        if (Settings.TakeMutex) TakeInstanceMutex();
        if (Settings.InitializeLog) StartLog();
        if (Settings.InitializeSettings) SettingsManager.Instance.Reload();
        if (Settings.InitializeDevices) DeviceServiceManager.Instance.Reload();
    }

    public static void WriteDefaultDataIfMissing(string filePath, string fileName, string defaultContent)
    {
        if (File.Exists(filePath)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        File.WriteAllText(filePath, defaultContent);
        Log.Information("Default {FileName} written to {Path}", fileName, filePath);
    }

    private static string AppName => Assembly.GetEntryAssembly()?.GetName().Name ?? "App";

    private static void TakeInstanceMutex()
    {
        lock (Gate)
        {
            if (_instanceMutex is not null) return;
            var mutex = new Mutex(false, @"Global\IDEA." + AppName);
            bool owned;
            try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned)
            {
                mutex.Dispose();
                throw new InvalidOperationException($"Another instance of {AppName} is already running.");
            }
            _instanceMutex = mutex;
        }
    }

    // Console and a daily file under logs/ in the app-data folder.
    private static void StartLog()
    {
        Log.CloseAndFlush();
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(AppDataPath.GetAppDataDir(), "logs", AppName + "-.log"), rollingInterval: RollingInterval.Day, shared: true)
            .CreateLogger();
        Log.Information("{App} started", AppName);
    }
}
