// Stand-in for the maker's IDEA.TestExecutive.Core.Interfaces: accept/reject and barcode services.
using IDEA.TestExecutive.Core.Barcode;
using IDEA.TestExecutive.DB;

namespace IDEA.TestExecutive.Core.Interfaces;

// An operator's accept (true) or reject (false) decision for a nest; null while pending.
public interface IAcceptRejectService
{
    bool Enabled { get; set; }
    bool? Result { get; set; }
    int Nest { get; set; }
    void Start(int nest);
    void Reset();
    void Accept();
    void Reject();
}

public interface IBarcodeService
{
    Task<ScanResult> ReadBarcodeAsync(int scannerIndex, BarcodeConfiguration configuration);
    int GetScannerIndex(int nest);
    void SetLoadedScript(Script script);
}
