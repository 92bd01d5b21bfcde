/*
 * Gathers tester identity and uptime for display: station name, production line and serial number
 * from the shared tester settings, the entry assembly's file version, and the process start time.
 * A one-second DispatcherTimer then recomputes ActiveTime as the time since the process started,
 * setting it through SetProperty on each tick.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;
using IDEA.Settings.Manager;

namespace IDEA.TestExecutive.App.Services;

public class TesterStatusService : BindableBase
{
    private readonly System.Reflection.Assembly _entryAssembly;
    private IDEA.Settings.Manager.TesterSettings _testerData;
    private DispatcherTimer _processTimer;
    
    public string? _appVersion;
    public string AppVersion
    {
        get => _appVersion;
        set => SetProperty(ref _appVersion, value);
    }

    private string _stationName;
    public string StationName
    {
        get => _stationName;
        set => SetProperty(ref _stationName, value);
    }
    
    private string _stationSerialNumber;
    public string StationSerialNumber
    {
        get => _stationSerialNumber;
        set => SetProperty(ref _stationSerialNumber, value);
    }
    
    private string _productionLine;
    public string ProductionLine
    {
        get => _productionLine;
        set => SetProperty(ref _productionLine, value);
    }

    private DateTime _appStartTime;
    public DateTime AppStartTime
    {
        get => _appStartTime;
        set => SetProperty(ref _appStartTime, value);
    }

    private TimeSpan _activeTime;
    public TimeSpan ActiveTime
    {
        get => _activeTime;
        set => SetProperty(ref _activeTime, value);
    }

    public TesterStatusService()
    {
        _entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
        LoadActiveTime();
        LoadStationData();
        LoadAppVersion(_entryAssembly);
    }

    private void LoadActiveTime()
    {
        // Using the process start time means ActiveTime includes startup before this service
        // existed; this value and DateTime.Now are both local time, so the subtraction is
        // consistent.
        AppStartTime = Process.GetCurrentProcess().StartTime;

        // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so ActiveTime
        // updates only if this service is constructed on a thread whose dispatcher is running.
        _processTimer = new DispatcherTimer();
        _processTimer.Tick += OnProcessTimerTick;
        _processTimer.Interval = new TimeSpan(days: 0, hours: 0, minutes: 0, seconds: 1);
        _processTimer.Start();
    }

    private void LoadStationData()
    {
        // Missing settings are replaced with defaults and stored back in the shared
        // SettingsManager, so later readers see the same defaults.
        if(SettingsManager.Instance.TesterSettings == null)
        {
            SettingsManager.Instance.TesterSettings = TesterSettings.GetDefaultSettings();
        }

        // Values are copied once; later changes to the settings are not reflected here.
        _testerData = SettingsManager.Instance.TesterSettings;
        StationName = _testerData.Name;
        ProductionLine = _testerData.ProductionLine;
        StationSerialNumber = _testerData.SerialNumber;
    }

    private void LoadAppVersion(Assembly entryAssembly)
    {
        var fileVersionInfo = FileVersionInfo.GetVersionInfo(entryAssembly.Location);
        // FileVersion is null when the file has no version resource.
        AppVersion = fileVersionInfo.FileVersion;
    }

    private void OnProcessTimerTick(object sender, EventArgs e)
    {
        // For example, a process started 90 seconds ago yields 00:01:30.
        ActiveTime = DateTime.Now.Subtract(AppStartTime);
    }
}
