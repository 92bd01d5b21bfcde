// Stand-in for the maker's BarcodeService (IDEA.TestExecutive.Core.Services): reads a scanner and finds the script a barcode selects.
//
// How a barcode selects a script:
//  1. The scanner text is trimmed. No scanner at the index -> ScannerNotFound; scanner not connected ->
//     ScannerNotConnected; no text within BarcodeConfiguration.Timeout -> TimeOut; empty text -> EmptyMatch.
//  2. The parsers of SettingsManager.Instance.BarcodeSettings.ParsersDic (key -> regex) are tried in their order;
//     the first whose regex matches (anywhere in the text; anchor it with ^...$ for a whole match) wins.
//     None matches (or no parsers) -> NotAUnit.
//  3. Model = the regex's named group "model" if it has one, else the parser key.
//     Serial = the regex's named group "serial" if it has one, else the whole text.
//     A "model" or "serial" group that captured nothing -> EmptyMatch.
//  4. The model is compared, ignoring case, with the names of the scripts in the database
//     (TEDatabaseService.GetExistingScripts(false)); the first equal one is the script.
//     None -> NewModelUnsupported (ScriptNotFound with UseSuccessCodes).
//  5. Script with the id of the loaded script (SetLoadedScript) -> MatchedUnit, another script -> NotConfiguredUnit;
//     with UseSuccessCodes both -> Success.
using System.Text.RegularExpressions;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Services;

namespace IDEA.TestExecutive.Core.Services;

public class BarcodeService : IBarcodeService
{
    private volatile Script? _loadedScript;

    public Script? LoadedScript => _loadedScript;

    public void SetLoadedScript(Script script) => _loadedScript = script;

    // Scanners are counted in device-id order: nest n reads scanner n, nests beyond the scanners read scanner 0.
    public int GetScannerIndex(int nest) => nest >= 0 && nest < GetScanners().Count ? nest : 0;

    public async Task<ScanResult> ReadBarcodeAsync(int scannerIndex, BarcodeConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var scanners = GetScanners();
        if (scannerIndex < 0 || scannerIndex >= scanners.Count) return new() { BarcodeResult = BarcodeResult.ScannerNotFound };
        if (!scanners[scannerIndex].IsConnected) return new() { BarcodeResult = BarcodeResult.ScannerNotConnected };
        var text = await scanners[scannerIndex].ReadAsync(configuration.Timeout);
        return text is null ? new() { BarcodeResult = BarcodeResult.TimeOut } : Match(text.Trim(), configuration.UseSuccessCodes);
    }

    // The script a scanned text selects, by the rules at the top of this file.
    public ScanResult Match(string text, bool useSuccessCodes)
    {
        var scan = new ScanResult { RawBarcode = text, BarcodeResult = BarcodeResult.EmptyMatch };
        if (text.Length == 0) return scan;
        var parsers = SettingsManager.Instance.BarcodeSettings?.ParsersDic ?? new();
        var (key, match) = parsers.Select(parser => (parser.Key, Match: TryMatch(text, parser.Value)))
            .FirstOrDefault(parser => parser.Match is not null);
        if (match is null) { scan.BarcodeResult = BarcodeResult.NotAUnit; return scan; }
        var model = Group(match, "model") ?? key;
        var serial = Group(match, "serial") ?? text;
        if (model.Length == 0 || serial.Length == 0) return scan;
        scan.SerialCode = serial;
        scan.Script = GetScripts().FirstOrDefault(script => string.Equals(script.Name.Trim(), model, StringComparison.OrdinalIgnoreCase));
        scan.BarcodeResult = scan.Script is null
            ? useSuccessCodes ? BarcodeResult.ScriptNotFound : BarcodeResult.NewModelUnsupported
            : useSuccessCodes ? BarcodeResult.Success
            : scan.Script.Id == _loadedScript?.Id ? BarcodeResult.MatchedUnit : BarcodeResult.NotConfiguredUnit;
        return scan;
    }

    protected virtual IReadOnlyList<ScannerDevice> GetScanners() => DeviceServiceManager.Instance.GetDevices<ScannerDevice>();

    protected virtual IEnumerable<Script> GetScripts()
    {
        using var database = new TEDatabaseService();
        return database.GetExistingScripts(false);
    }

    private static Match? TryMatch(string text, string pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return null;
        try
        {
            var match = Regex.Match(text, pattern);
            return match.Success ? match : null;
        }
        catch (ArgumentException ex)
        {
            Serilog.Log.Warning(ex, "Invalid barcode parser {Pattern}", pattern);
            return null;
        }
    }

    // null when the regex has no such group; "" when it has one that captured nothing.
    private static string? Group(Match match, string name) =>
        match.Groups.TryGetValue(name, out var group) ? group.Success ? group.Value.Trim() : "" : null;
}
