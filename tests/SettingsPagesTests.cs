/*
 * Checks the settings flyout and its pages against the shared settings and devices files. The
 * constructor keeps the text of the settings file, and Dispose writes it back, or deletes the file
 * if none existed, then reloads settings and default devices. UseDevices writes a devices file and
 * reloads it so that pages built or reloaded afterwards see those devices. The toolbar tests
 * launch small shell scripts that write their arguments into a sibling ".args" file, which
 * ArgumentsOf then reads.
 */
using System.ComponentModel;
using System.IO.Ports;
using IDEA.CommonModels;
using IDEA.CommonModels.StateMachine;
using IDEA.Hardware.Descriptors;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Models;
using IDEA.Hardware.Services;
using IDEA.Hardware.StateMachine;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.SettingsHooks;
using IDEA.TestExecutive.App.ViewModels;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Services;
using Newtonsoft.Json;
using Xunit;

namespace IDEA.TestExecutive.App.Tests;

[Collection("AppData")]
public class SettingsPagesTests : IDisposable
{
    private static string DevicesFile => Path.Combine(TestAppData.Dir, DeviceServiceManager.DevicesFileName);
    /// <summary>
    /// Null means no settings file existed when the test began.
    /// </summary>
    private readonly string? _settings;

    public SettingsPagesTests()
    {
        TestAppData.Use();
        _settings = File.Exists(SettingsManager.FilePath) ? File.ReadAllText(SettingsManager.FilePath) : null;
    }

    // Puts back the settings file and the default devices for the other tests.
    public void Dispose()
    {
        if (_settings is null) File.Delete(SettingsManager.FilePath);
        else File.WriteAllText(SettingsManager.FilePath, _settings);
        SettingsManager.Instance.Reload();
        File.Delete(DevicesFile);
        DeviceServiceManager.Instance.Reload();
    }

    private static void UseDevices(params (int Id, HardwareDeviceType Type)[] devices)
    {
        // Each descriptor is named "{Type} {Id}" and uses port COM{Id}.
        File.WriteAllText(DevicesFile, JsonConvert.SerializeObject(devices.Select(d =>
            new DeviceDescriptor { Id = d.Id, Name = $"{d.Type} {d.Id}", Type = d.Type, Port = $"COM{d.Id}" })));
        DeviceServiceManager.Instance.Reload();
    }

    [Fact]
    public async Task Flyout_disables_the_state_machine_on_open_and_on_save_writes_pages_barcode_state_devices_and_readies_it()
    {
        UseDevices((1, HardwareDeviceType.StateMachine), (2, HardwareDeviceType.Scanner));
        // No statistics service is needed here, so null is passed.
        var stateMachine = new StateMachineBase(new TestManagerService(new PrinterService(), null));
        var device = (StateMachineDevice)stateMachine.Device!;
        var service = new SettingsService();
        // With these hooks, opening sends DISABLE and saving sends READY, initializes the device
        // again and writes the barcode flag to its memory.
        service.AddHook(new StateMachineSettingsHook(stateMachine));
        service.AddHook(new BarcodeEnableSettingsHook(stateMachine));
        var devices = new DevicesViewModel(service);
        var backup = new BackupSettingsViewModel(service);
        var tester = SettingsManager.Instance.TesterSettings; // what the General page binds

        service.OpenCommand.Execute();
        await TestAppData.WaitFor(() => service.IsOpen);
        Assert.Equal([(uint)SMBaseSignals.DISABLE], device.SentSignals.Select(s => s.Signal));

        backup.Months = 7;
        tester.Name = "Station 7";
        SettingsManager.Instance.BarcodeSettings.Enabled = true;
        // The devices file changes before Save, and the devices page shows three groups
        // afterwards.
        UseDevices((1, HardwareDeviceType.StateMachine), (2, HardwareDeviceType.Scanner), (3, HardwareDeviceType.Printer));
        service.SaveCommand.Execute();
        await TestAppData.WaitFor(() => !service.IsOpen);
        Assert.Equal([(uint)SMBaseSignals.DISABLE, (uint)SMBaseSignals.READY], device.SentSignals.Select(s => s.Signal));
        Assert.Equal(2, device.InitializeCount);
        // BarcodeEnabled true is written as 1 at the barcode address.
        Assert.Equal([(StateMachineBase.BarcodeAddress, 1u)], device.MemoryWrites);
        Assert.Equal(3, devices.DeviceGroups.Count);

        // Changed after the save; Cancel puts back the saved 7 and "Station 7", initializes the
        // device once more and sends READY without another memory write.
        SettingsManager.Instance.ResultsBackupSettings.MonthInterval = 1;
        service.CancelCommand.Execute();
        await TestAppData.WaitFor(() => !service.IsBusy);
        Assert.Equal((7, "Station 7"),
            (SettingsManager.Instance.ResultsBackupSettings.MonthInterval, SettingsManager.Instance.TesterSettings.Name));
        Assert.Equal(3, device.InitializeCount);
        Assert.Equal((uint)SMBaseSignals.READY, device.SentSignals[^1].Signal);
        Assert.Single(device.MemoryWrites);
    }

    [Fact]
    public async Task Flyout_opens_and_loads_the_other_pages_when_one_fails_to_load()
    {
        var service = new SettingsService();
        _ = new BackupSettingsViewModel(service);
        var barcode = new BarcodeSettingsViewModel(service);
        // A null backup section saved to the file makes that page fail to load, while the barcode
        // page must still load.
        SettingsManager.Instance.ResultsBackupSettings = null!;
        SettingsManager.Instance.BarcodeSettings.ParsersDic = new() { ["Lot"] = "^L" };
        SettingsManager.Instance.Save(true);

        service.OpenCommand.Execute();
        await TestAppData.WaitFor(() => service.IsOpen);
        Assert.Equal("Lot", Assert.Single(barcode.Parsers).Key);
    }

    [Fact]
    public async Task Backup_page_copies_folder_months_and_enabled_both_ways()
    {
        SettingsManager.Instance.ResultsBackupSettings = new() { Path = "/backups", MonthInterval = 3, Enabled = true };
        var page = new BackupSettingsViewModel(new SettingsService());
        Assert.Equal(("/backups", 3, true), (page.Path, page.Months, page.Enabled));

        (page.Path, page.Months, page.Enabled) = ("/other", 6, false);
        await page.SaveDataTask();
        var saved = SettingsManager.Instance.ResultsBackupSettings;
        Assert.Equal(("/other", 6, false), (saved.Path, saved.MonthInterval, saved.Enabled));
    }

    [Fact]
    public async Task Barcode_page_lists_scanners_by_id_and_writes_parser_rows_back_by_key()
    {
        // The state machine is left out and the scanners are listed by Id, so 3, 1 becomes 1, 3.
        UseDevices((3, HardwareDeviceType.Scanner), (1, HardwareDeviceType.Scanner), (2, HardwareDeviceType.StateMachine));
        SettingsManager.Instance.BarcodeSettings.ParsersDic = new() { ["Model"] = "^M", ["Serial"] = "^S" };
        var page = new BarcodeSettingsViewModel(new SettingsService());
        Assert.Equal([1, 3], page.Scanners.Select(s => s.Id));
        Assert.Equal(["Model:^M", "Serial:^S"], page.Parsers.Select(p => $"{p.Key}:{p.Regex}"));

        // Edits, adds and removes rows; the saved dictionary is rebuilt from the rows by key.
        page.Parsers[1].Regex = "^SN";
        page.Parsers.Add(new RegexWrapper("Lot", "^L"));
        page.Parsers.RemoveAt(0);
        await page.SaveDataTask();
        Assert.Equal(new Dictionary<string, string> { ["Serial"] = "^SN", ["Lot"] = "^L" },
            SettingsManager.Instance.BarcodeSettings.ParsersDic);
    }

    [Fact]
    public async Task Lighting_pages_list_their_own_descriptors_ports_and_the_allowed_chroma_types_on_a_reload()
    {
        var jupiter = new JupiterSettingsViewModel(new SettingsService());
        var spectrum = new SpectrumSettingsViewModel(new SettingsService());
        var changed = new List<string?>();
        // Records notifications so the test can check the lists were announced after loading.
        jupiter.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // Devices are written after the pages are built, so only LoadDataTask can pick them up:
        // JUPITER devices go to one page and spectroradiometers to the other.
        UseDevices((2, HardwareDeviceType.JUPITER), (1, HardwareDeviceType.JUPITER), (3, HardwareDeviceType.Spectroradiometer));
        await jupiter.LoadDataTask();
        await spectrum.LoadDataTask();
        Assert.Equal([1, 2], jupiter.Devices.Select(d => d.Id));
        Assert.Equal([3], spectrum.Devices.Select(d => d.Id));
        Assert.Equal([ChromaFXType.IRIS_V2, ChromaFXType.JUPITER_V3], jupiter.ChromaFxTypes);
        Assert.Equal(SerialPort.GetPortNames(), spectrum.COMPorts);
        // The lists come after the view is bound: it is told of them.
        Assert.Contains(nameof(jupiter.COMPorts), changed);
        Assert.Contains(nameof(jupiter.ChromaFxTypes), changed);
    }

    [Fact]
    public void About_page_writes_default_tester_settings_and_shows_the_name_with_the_app_version()
    {
        // With the section null, building the page writes defaults, and AppInfo starts with the
        // default name.
        SettingsManager.Instance.TesterSettings = null!;
        var page = new AboutSettingsViewModel(new SettingsService());
        Assert.NotNull(SettingsManager.Instance.TesterSettings);
        Assert.StartsWith(TesterSettings.DefaultTesterName + " v", page.AppInfo);
        Assert.All(page.IDEAassemblies, a => Assert.Contains("idea", a, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void Devices_page_groups_by_type_numbers_from_one_and_follows_connections()
    {
        UseDevices((1, HardwareDeviceType.Scanner), (2, HardwareDeviceType.Printer), (3, HardwareDeviceType.Scanner));
        var page = new DevicesViewModel(new SettingsService());
        // Each line reads "groupIndex type count: deviceIndex=id". Groups are numbered from 1 in
        // order of first appearance, so scanners (Ids 1 and 3) come before the printer.
        Assert.Equal(["1 Scanner 2: 1=1 2=3", "2 Printer 1: 1=2"], page.DeviceGroups.Select(g =>
            $"{g.Index} {g.DeviceType} {g.Count}: " + string.Join(" ", g.Devices.Select(d => $"{d.Index}={d.Device.Id}"))));

        var scanners = page.DeviceGroups[0];
        var changes = new List<string?>();
        scanners.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
        // Disconnecting one scanner clears AllConnected, and disconnecting both clears
        // AnyConnected; the two disconnects raise four notifications.
        Assert.True(scanners.AllConnected);
        ((Device)scanners.Devices[0].Device).IsConnected = false;
        Assert.Equal((true, false), (scanners.AnyConnected, scanners.AllConnected));
        ((Device)scanners.Devices[1].Device).IsConnected = false;
        Assert.False(scanners.AnyConnected);
        Assert.Equal(4, changes.Count);

        // Adding a connected device raises AnyConnected and then AllConnected.
        scanners.Devices.Add(new DeviceItemWrapper(new Device(9, "extra", HardwareDeviceType.Scanner) { IsConnected = true }, 3));
        Assert.True(scanners.AnyConnected);
        Assert.Equal([nameof(DeviceTypeGroup.AnyConnected), nameof(DeviceTypeGroup.AllConnected)], changes[4..]);
    }

    // An "editor" that records its arguments next to itself.
    private static string Program(string name)
    {
        var path = Path.Combine(TestAppData.Dir, name);
        // The script writes its arguments to "$0.args", which is its own path plus ".args".
        File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
        // Sets the execute bit; SetUnixFileMode is not supported on Windows.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Removes arguments left by an earlier run so waits see only new output.
        File.Delete(path + ".args");
        return path;
    }

    private static async Task<string> ArgumentsOf(string program)
    {
        // Waits for content as well as the file, because the shell redirect creates the file
        // before echo writes to it.
        await TestAppData.WaitFor(() => File.Exists(program + ".args") && new FileInfo(program + ".args").Length > 0);
        return File.ReadAllText(program + ".args").Trim();
    }

    [Fact]
    public async Task Toolbar_starts_the_editors_and_explorer_from_the_settings_paths()
    {
        TestAppData.UseDatabases();
        var script = TestAppData.AddScript("toolbar");
        var loaded = new TestManagerService(new PrinterService(), null);
        loaded.CreateExplicitTestManagers(1);
        Assert.True(loaded.LoadScript(script.Id));
        var toolbar = new SimpleToolbarService();
        // Keeps the path so the arguments can be read from it.
        var editor = SettingsManager.Instance.ScriptEditorPath = Program("editor");

        toolbar.OpenScriptEditorCommand.Execute(loaded);
        // The toolbar stays busy while the launched program runs.
        Assert.True(toolbar.IsBusy);
        Assert.Equal($"open --id {script.Id} --doc-type ScriptDocument --ignore-all", await ArgumentsOf(editor));
        await TestAppData.WaitFor(() => !toolbar.IsBusy);

        // New scripts give fresh ".args" files for the second round.
        SettingsManager.Instance.ScriptEditorPath = Program("editor");
        SettingsManager.Instance.VisionEditorPath = Program("vision");
        SettingsManager.Instance.TestRunExplorerPath = Program("explorer");
        toolbar.OpenScriptEditorCommand.Execute(new TestManagerService(new PrinterService(), null));
        toolbar.OpenVisionEditorCommand.Execute(null);
        toolbar.OpenExplorerCommand.Execute();
        foreach (var name in new[] { "editor", "vision", "explorer" })
            await TestAppData.WaitFor(() => File.Exists(Path.Combine(TestAppData.Dir, name + ".args")));
        Assert.Equal("", File.ReadAllText(SettingsManager.Instance.ScriptEditorPath + ".args").Trim());
        await TestAppData.WaitFor(() => !toolbar.IsBusy);
    }

    [Fact]
    public void Toolbar_logs_a_bad_path_instead_of_throwing_and_keeps_custom_items()
    {
        var toolbar = new SimpleToolbarService();
        var (script, vision) = (new List<bool>(), new List<bool>());
        toolbar.OpenScriptEditorCommand.CanExecuteChanged += (_, _) => script.Add(toolbar.OpenScriptEditorCommand.CanExecute(null));
        toolbar.OpenVisionEditorCommand.CanExecuteChanged += (_, _) => vision.Add(toolbar.OpenVisionEditorCommand.CanExecute(null));
        // One path does not exist and the vision path is empty; no command throws and none leaves
        // the toolbar busy.
        SettingsManager.Instance.ScriptEditorPath = SettingsManager.Instance.TestRunExplorerPath = "/nonexistent/editor";
        SettingsManager.Instance.VisionEditorPath = "";
        toolbar.OpenScriptEditorCommand.Execute(new TestManagerService(new PrinterService(), null));
        toolbar.OpenVisionEditorCommand.Execute(null);
        toolbar.OpenExplorerCommand.Execute();
        Assert.False(toolbar.IsBusy);
        // Each launch holds both editors (the busy flag is shared) and gives both back.
        Assert.Equal([false, true, false, true], script);
        Assert.Equal(script, vision);

        // Custom items are kept apart from the built-in commands and can be removed again.
        var item = new IDEA.UI.Wpf.Models.ToolbarItemModel { Title = "custom" };
        toolbar.AddItem(item);
        Assert.Same(item, Assert.Single(toolbar.CustomItems));
        toolbar.RemoveItem(item);
        Assert.Empty(toolbar.CustomItems);
    }
}
