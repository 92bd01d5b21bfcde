/*
 * Drives barcode reads end to end: a devices file is written and loaded, a READ_BARCODE frame is
 * fed to the state machine device, and ScriptChangerService passes it to the changer under test.
 * The changer reads the fake scanners, assigns serials, may switch the loaded model, and answers
 * ACK or NACK. Station builds every fixture: nests loaded with model A, a recorder for each
 * NestStatus change, and the service configured for startup. The recorded statuses let a test
 * check that a message was shown and that the earlier status came back afterwards. The constructor
 * sets a parser that accepts only the two model names, and Dispose restores the default devices
 * and barcode settings.
 */
using IDEA.CommonModels.Models;
using IDEA.CommonModels.StateMachine;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using IDEA.Hardware.StateMachine;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.ScriptChanger;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Core.Services;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Services;
using Newtonsoft.Json;
using Xunit;
using AppText = IDEA.TestExecutive.App.Properties.Resource;
using MakerText = IDEA.TestExecutive.Properties.Resource;

namespace IDEA.TestExecutive.App.Tests;

/// <summary>Job 11: READ_BARCODE frames through StateMachineBase and ScriptChangerService into each changer.</summary>
[Collection("AppData")]
public sealed class ScriptChangerTests : IDisposable
{
    /// <summary>
    /// Static, so the two scripts are added to the database once and reused by every test instance.
    /// </summary>
    private static Script? _a, _b;
    private readonly BarcodeService _barcodes = new();
    /// <summary>
    /// Filled from manager events that may run on other threads, hence every access takes the lock.
    /// </summary>
    private readonly List<(int Nest, string Status)> _statuses = [];
    private TestManagerService _tms = null!;
    private StateMachineDevice _device = null!;
    private ScriptChangerService _service = null!;

    public ScriptChangerTests()
    {
        TestAppData.UseDatabases();
        if (_a is null)
        {
            (_a, _b) = (TestAppData.AddScript("ScanModelA"), TestAppData.AddScript("ScanModelB"));
        }
        // The short ReadTimeout keeps time-outs quick. The parser accepts "ScanModelA-x" or
        // "ScanModelB-x" only, so "junk" and "not a unit" are invalid.
        SettingsManager.Instance.BarcodeSettings = new()
        {
            Enabled = true, ParsersDic = { ["unit"] = @"^(?<model>ScanModel[AB])-(?<serial>\w+)$" },
            ReadTimeout = 100, TimeBetweenReads = 10
        };
        // Without panel topology each nest is read on its own.
        SettingsManager.Instance.SetSection(PanelScanConfiguration.SectionKey, null);
    }

    public void Dispose()
    {
        // With the file gone, Reload falls back to the default devices.
        File.Delete(Path.Combine(TestAppData.Dir, DeviceServiceManager.DevicesFileName));
        DeviceServiceManager.Instance.Reload();
        SettingsManager.Instance.BarcodeSettings = new();
    }

    /// <summary>A station as the program joins it: devices from devices.json, nests with model A, the service.</summary>
    private async Task<IReadOnlyList<ScannerDevice>> Station(Func<BarcodeService, IScriptChanger> changer, int nests, int scanners = 1)
    {
        // A test may call Station several times; each call starts with an empty record.
        lock (_statuses) _statuses.Clear();
        // The state machine gets Id 1 and the scanners Ids 10, 11 and so on; the device list is
        // read back in this order.
        var devices = new List<object> { new { Id = 1, Name = "SM", Type = "StateMachine" } };
        devices.AddRange(Enumerable.Range(0, scanners).Select(i => new { Id = 10 + i, Name = $"Scanner {i}", Type = "Scanner" }));
        File.WriteAllText(Path.Combine(TestAppData.Dir, DeviceServiceManager.DevicesFileName), JsonConvert.SerializeObject(devices));
        DeviceServiceManager.Instance.Reload();
        _tms = new TestManagerService(new PrinterService(), new StatisticsService());
        _tms.CreateExplicitTestManagers(nests);
        await _tms.LoadScriptAsync(_a!);
        foreach (var manager in _tms.TestManagers)
        {
            manager.PropertyChanged += (_, e) =>
            {
                // Records nest and status together so Seen can filter per nest.
                if (e.PropertyName == nameof(manager.NestStatus)) lock (_statuses) _statuses.Add((manager.Nest, manager.NestStatus));
            };
        }
        var stateMachine = new StateMachineBase(_tms);
        _device = DeviceServiceManager.Instance.GetDevices<StateMachineDevice>()[0];
        _service = new ScriptChangerService(_tms, changer(_barcodes), stateMachine);
        _service.SetCurrentScript(_tms.LoadedScript);
        // Runs the startup configuration before any read; the first test takes the device's
        // memory-write count after this as its baseline.
        await _service.ConfigureTesterOnStartup();
        return DeviceServiceManager.Instance.GetDevices<ScannerDevice>();
    }

    private async Task<Models.ScriptChangerResult> Read(int nest)
    {
        await Task.Delay(20); // lets the previous read leave the service
        // The frame's byte carries the nest that asks for the read.
        _device.FeedSignal((uint)SMBaseSignals.READ_BARCODE, (byte)nest);
        await TestAppData.WaitFor(() => _service.LatestScan is not null);
        return _service.LatestScan!;
    }

    private int Sent(SMBaseSignals signal) => _device.SentSignals.Count(sent => sent.Signal == (uint)signal);

    private List<string> Seen(int nest)
    {
        lock (_statuses) return _statuses.Where(s => s.Nest == nest).Select(s => s.Status).ToList();
    }

    // The text was shown on the nest, then the status before it came back.
    private void AssertShownThenRestored(int nest, string text)
    {
        // Uses the first showing of the text. i > 0 needs a status before it and i + 1 < Count one
        // after it; for example ["Ready", text, "Ready"] gives i = 1 and passes.
        var seen = Seen(nest);
        var i = seen.IndexOf(text);
        Assert.True(i > 0 && i + 1 < seen.Count, $"'{text}' not shown and restored on nest {nest}: {string.Join(" | ", seen)}");
        Assert.Equal(seen[i - 1], seen[i + 1]);
    }

    private IEnumerable<string> Serials => _tms.TestManagers.Select(manager => manager.SerialCode);

    [Fact]
    public async Task Single_nest_assigns_the_serial_rejects_an_invalid_text_and_changes_the_model()
    {
        var scanner = (await Station(b => new ScriptChangerSingleNest(b), 1))[0];
        var barcodeWrites = _device.MemoryWrites.Count;
        scanner.Feed("ScanModelA-S1");
        var scan = await Read(0);
        Assert.Equal((BarcodeResult.Ok, "S1", 1), (scan.Result, _tms.TestManagers[0].SerialCode, Sent(SMBaseSignals.ACK)));

        // The invalid text is skipped and the next read selects model B, which is loaded and its
        // serial assigned.
        scanner.Feed("not a unit");
        scanner.Feed("ScanModelB-S2");
        scan = await Read(0);
        Assert.Equal((BarcodeResult.ModelChanged, "S2", 2), (scan.Result, _tms.TestManagers[0].SerialCode, Sent(SMBaseSignals.ACK)));
        // The station and the barcode service must both now use model B.
        Assert.Equal(_b!.Id, _tms.LoadedScript.Id);
        Assert.Equal(_b.Id, _barcodes.LoadedScript!.Id);
        Assert.True(_device.MemoryWrites.Count > barcodeWrites, "the tester was not reconfigured");
        AssertShownThenRestored(0, AppText.BarcodeInvalid);
        AssertShownThenRestored(0, AppText.BarcodeChangingModel);
    }

    [Theory]
    [InlineData(nameof(ScriptChangerSharedNest))]
    [InlineData(nameof(ScriptChangerAsyncNests))]
    public async Task Shared_and_async_nests_change_the_model_with_the_requesting_nest_status_only(string type)
    {
        var scanner = (await Station(b => type == nameof(ScriptChangerSharedNest)
            ? new ScriptChangerSharedNest(b) : new ScriptChangerAsyncNests(b), 2))[0];
        // The shared changer shows the app's texts and the async changer those of the other
        // resource, so the expected texts depend on the type.
        var texts = type == nameof(ScriptChangerSharedNest)
            ? (AppText.BarcodeInvalid, AppText.BarcodeChangingModel)
            : (MakerText.BarcodeInvalid, MakerText.BarcodeChangingModel);
        scanner.Feed("junk");
        scanner.Feed("ScanModelB-S7");
        // The read comes from nest 1: only it gets the serial and shows the messages, while every
        // nest loads model B.
        var scan = await Read(1);
        Assert.Equal(BarcodeResult.ModelChanged, scan.Result);
        Assert.Equal(new[] { "", "S7" }, Serials);
        Assert.All(_tms.TestManagers, manager => Assert.Equal(_b!.Id, manager.ScriptToRun.Id));
        Assert.Equal(1, Sent(SMBaseSignals.ACK));
        AssertShownThenRestored(1, texts.Item1);
        AssertShownThenRestored(1, texts.Item2);
        Assert.DoesNotContain(texts.Item1, Seen(0));
        Assert.DoesNotContain(texts.Item2, Seen(0));
    }

    [Fact]
    public async Task Synchronous_single_scanner_reads_once_per_nest_and_refuses_duplicates_and_mixed_models()
    {
        var scanner = (await Station(b => new ScriptChangerSyncNestSingleScanner(b), 2))[0];
        var loads = 0;
        // Counts rising edges of IsBusy as loads; one read for two nests must load only once.
        _tms.PropertyChanged += (_, e) => loads += e.PropertyName == nameof(_tms.IsBusy) && _tms.IsBusy ? 1 : 0;
        scanner.Feed("ScanModelB-S1");
        scanner.Feed("ScanModelB-S2");
        var scan = await Read(0);
        Assert.Equal((BarcodeResult.Ok, 1, 1), (scan.Result, Sent(SMBaseSignals.ACK), loads));
        Assert.Equal(new[] { "S1", "S2" }, Serials);
        Assert.All(_tms.TestManagers, manager => Assert.Equal(_b!.Id, manager.ScriptToRun.Id));
        // The status shows nest numbers from 1, so nest 0 reads "... 1" and nest 1 reads "... 2".
        Assert.Contains($"{AppText.ReadingAtNest} 1", Seen(0));
        Assert.Contains($"{AppText.ReadingAtNest} 2", Seen(1));

        // The same serial read for both nests is refused with NACK.
        scanner.Feed("ScanModelB-S3");
        scanner.Feed("ScanModelB-S3");
        scan = await Read(0);
        Assert.Equal((BarcodeResult.DuplicateBarcode, 1), (scan.Result, Sent(SMBaseSignals.NACK)));

        // Reads that select two models end the read with no scan kept and nothing loaded or assigned.
        scanner.Feed("ScanModelA-S4");
        scanner.Feed("ScanModelB-S5");
        _device.FeedSignal((uint)SMBaseSignals.READ_BARCODE, 0);
        // The third "Reading at nest 2" means this third read reached nest 2; the pause then lets
        // it finish.
        await TestAppData.WaitFor(() => Seen(1).Count(s => s == $"{AppText.ReadingAtNest} 2") == 3);
        await Task.Delay(500);
        Assert.Null(_service.LatestScan);
        Assert.Equal(new[] { "S1", "S2" }, Serials);
        Assert.Equal(_b!.Id, _tms.LoadedScript.Id);
        // A model that fails to load (nest 2 is still running) is refused, not acknowledged.
        var running = _tms.TestManagers[1];
        // Loads a holding script into nest 1 and steps into it, so nest 1 is running when model A
        // is asked for.
        running.LoadScript(TestAppData.AddScript("hold", ["Hold", "Hold"]).Id, false, false);
        running.StepInto();
        scanner.Feed("ScanModelA-S6");
        scanner.Feed("ScanModelA-S7");
        _device.FeedSignal((uint)SMBaseSignals.READ_BARCODE, 0);
        await TestAppData.WaitFor(() => Sent(SMBaseSignals.NACK) == 2);
        // Frees nest 1 after the refusal.
        running.CancelBlocking();
        Assert.Equal(1, Sent(SMBaseSignals.ACK));
        Assert.Null(_service.LatestScan);
        Assert.Equal(new[] { "S1", "S2" }, Serials);
    }

    [Fact]
    public async Task Synchronous_multi_scanner_reads_each_nest_from_its_own_scanner()
    {
        var scanners = await Station(b => new ScriptChangerSyncNestMultiScanner(b), 2, scanners: 2);
        // Scanners are fed in reverse order, yet each nest gets the text from its own scanner,
        // listed by nest.
        scanners[1].Feed("ScanModelA-M2");
        scanners[0].Feed("ScanModelA-M1");
        var scan = await Read(1);
        Assert.Equal((BarcodeResult.Ok, 1), (scan.Result, Sent(SMBaseSignals.ACK)));
        Assert.Equal(new[] { "M1", "M2" }, scan.Barcodes);
        Assert.Equal(new[] { "M1", "M2" }, Serials);
    }

    [Fact]
    public async Task Start_is_cancelled_without_a_valid_scan_only_when_barcode_checking_is_on()
    {
        var scanner = (await Station(b => new ScriptChangerSingleNest(b), 1))[0];
        _tms.TestManagerMode = TestManagerMode.SingleNestDefault;
        // A typed serial without a valid scan is refused at START, and the nest shows
        // ModelInvalid.
        _tms.SetSingleNestSerialCode(0, "typed");
        _device.FeedSignal((uint)SMBaseSignals.START, 0);
        await TestAppData.WaitFor(() => Sent(SMBaseSignals.FAIL) == 1);
        Assert.Contains(MakerText.ModelInvalid, Seen(0));

        // The same args pass through every call below, and Cancel is checked once at the end.
        var cancel = new TestCancelEventArgs();
        SettingsManager.Instance.BarcodeSettings.Enabled = false;
        await _service.OnAllNestsStarting(cancel);
        SettingsManager.Instance.BarcodeSettings.Enabled = true;
        _tms.SetSingleNestSerialCode(0, "");
        await _service.OnNestStarting(0, cancel);
        scanner.Feed("ScanModelA-S9");
        await Read(0);
        await _service.OnNestStarting(0, cancel);
        await _service.OnAllNestsStarting(cancel);
        Assert.False(cancel.Cancel, cancel.Description);
    }

    [Fact]
    public async Task Missing_or_silent_scanners_end_the_read_and_a_cleared_scan_in_flight_is_dropped()
    {
        await Station(b => new ScriptChangerSingleNest(b), 1, scanners: 0);
        // With no scanner the read still ends with ACK and assigns no serial.
        var scan = await Read(0);
        Assert.Equal((BarcodeResult.ScannerNotFound, 1, ""), (scan.Result, Sent(SMBaseSignals.ACK), _tms.TestManagers[0].SerialCode));

        await Station(b => new ScriptChangerSyncNestSingleScanner(b), 2);
        // Nothing is fed, so the read times out with NACK and the nest shows BarcodeInvalid before
        // returning to the status it had before reading.
        scan = await Read(0);
        Assert.Equal((BarcodeResult.TimeOut, 1), (scan.Result, Sent(SMBaseSignals.NACK)));
        var seen = Seen(0); // ... before, "Reading at nest 1", BarcodeInvalid, before
        Assert.Equal(AppText.BarcodeInvalid, seen[^2]);
        Assert.Equal(seen[seen.IndexOf($"{AppText.ReadingAtNest} 1") - 1], seen[^1]);

        // The single-nest changer reads again after a time-out; the scan it ends with belongs to a cleared session.
        var scanner = (await Station(b => new ScriptChangerSingleNest(b), 1))[0];
        _device.FeedSignal((uint)SMBaseSignals.READ_BARCODE, 0);
        // 250 ms covers at least one 100 ms time-out, so the changer is already reading again when
        // the session is cleared.
        await Task.Delay(250);
        _service.ClearPendingScans();
        scanner.Feed("ScanModelA-S1");
        await TestAppData.WaitFor(() => Sent(SMBaseSignals.ACK) == 1);
        // The late read is acknowledged, but its scan is dropped and LatestScan stays empty.
        await Task.Delay(300);
        Assert.Null(_service.LatestScan);

        // The module's default changer leaves barcodes off: the frame reads nothing.
        await Station(_ => new DummyScriptChanger(), 1);
        scanner = DeviceServiceManager.Instance.GetDevices<ScannerDevice>()[0];
        scanner.Feed("ScanModelA-S2");
        _device.FeedSignal((uint)SMBaseSignals.READ_BARCODE, 0);
        // The text is still in the scanner because nothing read it, and no ACK was sent.
        Assert.Equal("ScanModelA-S2", await scanner.ReadAsync(TimeSpan.FromSeconds(1)));
        Assert.Equal(0, Sent(SMBaseSignals.ACK));
    }
}
