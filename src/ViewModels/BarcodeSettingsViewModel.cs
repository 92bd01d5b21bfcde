/*
 * Prepares the scanner settings page. LoadDataTask makes sure the barcode settings and their
 * parser dictionary exist, exposes the shared settings object, lists scanner descriptors ordered
 * by id, turns each dictionary entry into an editable key/regex wrapper, and collects serial port
 * names off the UI thread. SaveDataTask empties the dictionary and writes the wrappers back into it
 * by key, so it relies on LoadDataTask having filled Parsers first.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Ports;

using IDEA.Settings.Manager;
using IDEA.Hardware.Services;
using IDEA.CommonModels;
using IDEA.Hardware.Descriptors;
using IDEA.Settings.Models;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.Models;

namespace IDEA.TestExecutive.App.ViewModels;

public class BarcodeSettingsViewModel : SettingsViewModelBase
{
    private ObservableCollection<ScannerDescriptor> _scanners;
    private ObservableCollection<RegexWrapper> _parsers;

    public BarcodeSettings BarcodeSettings { get; set; }

    private ObservableCollection<string> _comPorts;

    public ObservableCollection<string> COMPorts
    {
        get { return _comPorts; }
        set { SetProperty(ref _comPorts, value); }
    }

    public ObservableCollection<ScannerDescriptor> Scanners
    {
        get { return _scanners; }
        set { SetProperty(ref _scanners, value); }
    }

    public ObservableCollection<RegexWrapper> Parsers
    {
        get { return _parsers; }
        set { SetProperty(ref _parsers, value); }
    }

    public BarcodeSettingsViewModel(SettingsService settingsService) : base(Properties.Resource.Scanning, settingsService)
    {

    }

    public override async Task LoadDataTask()
    {
        if (SettingsManager.Instance.BarcodeSettings == null)
        {
            SettingsManager.Instance.BarcodeSettings = new BarcodeSettings();
        }

        if (SettingsManager.Instance.BarcodeSettings.ParsersDic == null)
        {
            SettingsManager.Instance.BarcodeSettings.ParsersDic = new Dictionary<string, string>();
        }

        BarcodeSettings = SettingsManager.Instance.BarcodeSettings;

        // Cast throws InvalidCastException if any descriptor of the scanner type is not a
        // ScannerDescriptor.
        Scanners = new ObservableCollection<ScannerDescriptor>(DeviceServiceManager.Instance.GetDeviceDescriptorsOrderedById(HardwareDeviceType.Scanner).Cast<ScannerDescriptor>());

        Parsers = new ObservableCollection<RegexWrapper>(SettingsManager.Instance.BarcodeSettings.ParsersDic.Select(x => new RegexWrapper(x.Key, x.Value)));

        // Port enumeration runs on a pool thread, and the await resumes on the caller's context
        // before COMPorts is assigned.
        COMPorts = await Task.Run(() => new ObservableCollection<string>(SerialPort.GetPortNames()));
    }

    public override Task SaveDataTask()
    {
        // The rows replace the dictionary, so a deleted or renamed key is dropped.
        SettingsManager.Instance.BarcodeSettings.ParsersDic.Clear();
        foreach(RegexWrapper wrapper in Parsers)
        {
            // The indexer adds new keys and overwrites existing ones, so if two wrappers share a
            // key, the later one in the list wins.
            SettingsManager.Instance.BarcodeSettings.ParsersDic[wrapper.Key] = wrapper.Regex;
        }

        return Task.CompletedTask;
    }
}
