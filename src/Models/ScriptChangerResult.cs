/*
 * Carries the outcome of a barcode scan: the raw barcodes, a BarcodeResult, and the panels
 * resolved per nest. Panels defaults to an empty array.
 */
using IDEA.TestExecutive.Core.Barcode;

namespace IDEA.TestExecutive.App.Models;

public class ScriptChangerResult
{
    public List<string> Barcodes { get; set; }

    public BarcodeResult Result { get; set; }

    /// <summary>
    /// Gets the resolved configured panel for each successfully scanned nest.
    /// </summary>
    public IReadOnlyList<ResolvedPanelScan> Panels { get; init; } = Array.Empty<ResolvedPanelScan>();

    /// <summary>
    /// With no arguments, the result starts with an empty barcode list and ScriptNotFound until a
    /// caller overwrites it.
    /// </summary>
    public ScriptChangerResult()
    {
        Barcodes = [];
        Result = BarcodeResult.ScriptNotFound;
    }

    public ScriptChangerResult(List<string> barcodes, BarcodeResult result)
    {
        Barcodes = barcodes;
        Result = result;
    }

    /// <summary>
    /// The single barcode is wrapped in a one-element list, so callers always read Barcodes as a
    /// list.
    /// </summary>
    public static ScriptChangerResult CreateSingleNestScan(string barcode, BarcodeResult result)
    {
        return new ScriptChangerResult([barcode], result);
    }

    public static ScriptChangerResult CreateMultiNestScan(List<string> barcodes, BarcodeResult result)
    {
        return new ScriptChangerResult(barcodes, result);
    }
}
