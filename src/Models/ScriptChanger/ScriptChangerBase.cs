using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Interfaces;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.Interfaces.Tests;

namespace IDEA.TestExecutive.App.Models.ScriptChanger;

/// <summary>
///     Common part of the barcode script changers: barcode configuration, tester configuration, and turning the
///     scanner's answers into the <see cref="BarcodeResult.Ok" /> / <see cref="BarcodeResult.ModelChanged" /> results
///     that <see cref="ScriptChangerService" /> keeps, with the serials handed to the nests or the resolved panels.
/// </summary>
public abstract class ScriptChangerBase : IScriptChanger
{
    protected ScriptChangerBase(IBarcodeService barcodeService)
    {
        BarcodeService = barcodeService;
    }

    public IBarcodeService BarcodeService { get; }

    public abstract TestManagerMode Type { get; }

    public abstract Task<ScriptChangerResult> ReadBarcode(IStateMachine stateMachine, ITestManagerService testManagerService, int nest);

    /// <summary>Reads follow the barcode settings; the synchronous changers handle the Success family of codes.</summary>
    public BarcodeConfiguration GetBarcodeConfiguration() => new()
    {
        Timeout = TimeSpan.FromMilliseconds(SettingsManager.Instance.BarcodeSettings?.ReadTimeout ?? 5000),
        UseSuccessCodes = Type is TestManagerMode.Synchronous or TestManagerMode.SynchronousDual
    };

    public virtual Task ConfigureTesterOnStartup(IStateMachine stateMachine, ITEModelDataProvider modelProvider)
        => ConfigureTester(stateMachine, modelProvider);

    public virtual Task ConfigureTesterOnModelChanged(IStateMachine stateMachine, ITEModelDataProvider modelProvider)
        => ConfigureTester(stateMachine, modelProvider);

    public void SetCurrentScript(Script script)
    {
        if (script is not null)
        {
            BarcodeService.SetLoadedScript(script);
        }
    }

    public bool ScriptChangerValid() => BarcodeService is not null && SettingsManager.Instance.BarcodeSettings is not null;

    /// <summary>Whether a start on this nest needs a scanned panel: a panel topology covers the nest.</summary>
    public virtual bool RequiresPanelScan(int nest) => Topology(nest) is not null;

    protected PanelScanConfiguration? GetPanelConfigurationForNest(ScanResult scan, int nest)
        => scan.Script is null ? null : Topology(nest);

    protected PanelScanConfiguration? GetConfiguredPanelConfigurationForNest(ScanResult scan, int nest, ITestManagerService testManagerService)
        => testManagerService is TestManagerService { PanelExecutionConfigured: true } ? GetPanelConfigurationForNest(scan, nest) : null;

    /// <summary>One nest's scan: the nest gets its serial, or the scan carries the panel it resolves.</summary>
    protected ScriptChangerResult CreateUnitScanResult(ScanResult scan, ITestManagerService testManagerService, int nest)
    {
        var result = Translate(scan.BarcodeResult);
        var serial = Serial(scan);
        if (result is not (BarcodeResult.Ok or BarcodeResult.ModelChanged))
        {
            return ScriptChangerResult.CreateSingleNestScan(string.Empty, result);
        }
        if (GetConfiguredPanelConfigurationForNest(scan, nest, testManagerService) is { } panel)
        {
            return new ScriptChangerResult([serial], result) { Panels = [Resolve(panel, [serial], scan, [nest])] };
        }
        testManagerService.SetSingleNestSerialCode(nest, serial);
        return ScriptChangerResult.CreateSingleNestScan(serial, result);
    }

    /// <summary>One read per nest, in the order of the test managers: each nest gets its serial, or the panels.</summary>
    protected ScriptChangerResult CreateBatchScanResult(IReadOnlyList<ScanResult> scans, ITestManagerService testManagerService)
    {
        var nests = testManagerService.TestManagers.Select(manager => manager.Nest).Take(scans.Count).ToArray();
        var serials = scans.Select(Serial).ToList();
        var result = scans.Any(scan => Translate(scan.BarcodeResult) == BarcodeResult.ModelChanged)
            ? BarcodeResult.ModelChanged
            : BarcodeResult.Ok;
        var panels = new List<ResolvedPanelScan>();
        for (var i = 0; i < scans.Count; i++)
        {
            if (GetConfiguredPanelConfigurationForNest(scans[i], nests[i], testManagerService) is { } panel)
            {
                panels.Add(panel.OnePanelPerSynchronousBatch
                    ? Resolve(panel, serials, scans[i], testManagerService.TestManagers.Select(m => m.Nest).ToArray())
                    : Resolve(panel, [serials[i]], scans[i], [nests[i]]));
            }
            else
            {
                testManagerService.SetSingleNestSerialCode(nests[i], serials[i]);
            }
        }
        return new ScriptChangerResult(serials, result) { Panels = panels };
    }

    private Task ConfigureTester(IStateMachine stateMachine, ITEModelDataProvider modelProvider)
    {
        stateMachine.SetBarcodeState(SettingsManager.Instance.BarcodeSettings?.Enabled == true);
        if (modelProvider?.Model is { } model)
        {
            BarcodeService.SetLoadedScript(model);
        }
        return Task.CompletedTask;
    }

    private static BarcodeResult Translate(BarcodeResult result) => result switch
    {
        BarcodeResult.MatchedUnit or BarcodeResult.Success or BarcodeResult.SuccessPanel or BarcodeResult.SuccessPanelLastUnit => BarcodeResult.Ok,
        BarcodeResult.NotConfiguredUnit or BarcodeResult.NewModel => BarcodeResult.ModelChanged,
        _ => result
    };

    private static string Serial(ScanResult scan) => scan.SerialCode ?? scan.RawBarcode;

    private static PanelScanConfiguration? Topology(int nest)
    {
        var topology = PanelScanConfiguration.FromSettings(SettingsManager.Instance, false);
        return topology?.Assignments is { } assignments && assignments.All(assignment => assignment.Nest != nest)
            ? null
            : topology?.ForPhysicalNest(nest);
    }

    /// <summary>Serials missing after the scanned ones are left empty, for the resolver to fill from the first.</summary>
    private static ResolvedPanelScan Resolve(PanelScanConfiguration panel, IReadOnlyList<string> serials, ScanResult scan, int[] nests)
        => PanelScanResolver.ResolveExplicit(panel,
            serials.Concat(Enumerable.Repeat(string.Empty, Math.Max(0, panel.UnitCount - serials.Count))).ToArray(),
            scan.Script.Id, Guid.NewGuid(), panel.Assignments?.Select(assignment => assignment.Nest).Distinct().ToArray() ?? nests);
}
