// Stand-in for the maker's barcode models (IDEA.TestExecutive.Core.Barcode): scan results and read options.
using IDEA.TestExecutive.DB;

namespace IDEA.TestExecutive.Core.Barcode;

// Values from several code generations; BarcodeService answers the unit codes of one family
// (MatchedUnit/NotConfiguredUnit... or Success), chosen by BarcodeConfiguration.UseSuccessCodes.
public enum BarcodeResult
{
    ScriptNotFound,
    Ok,
    ModelChanged,
    Aborted,
    MatchedUnit,
    NotConfiguredUnit,
    NewModel,
    NewModelUnsupported,
    NotAUnit,
    MatchedModelNokeyopt,
    EmptyMatch,
    ScannerNotConnected,
    ScannerNotFound,
    TimeOut,
    PortNotOpen,
    Success,
    SuccessPanel,
    SuccessPanelLastUnit,
    DuplicateBarcode
}

public class ScanResult
{
    public BarcodeResult BarcodeResult { get; set; }
    // The script the barcode selects; null when it selects none.
    public Script? Script { get; set; }
    // The scanner's text, trimmed.
    public string RawBarcode { get; set; } = "";
    // The unit's serial: the parser's named group "serial", else the whole text; null when no unit matched.
    public string? SerialCode { get; set; }
}

public class BarcodeConfiguration
{
    // How long one read waits for the scanner.
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);
    // true: a unit of a known script answers Success (the synchronous changers);
    // false: MatchedUnit (loaded model) or NotConfiguredUnit (another model).
    public bool UseSuccessCodes { get; set; }
}
