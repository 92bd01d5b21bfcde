// Stand-in for the maker's PassFailStatistics (IDEA.CommonModels.Statistics): pass/fail counters.
using Newtonsoft.Json;
using Prism.Mvvm;

namespace IDEA.CommonModels.Statistics;

/// <summary>
/// Pass/fail counters: changing either count also raises change notices for Total and Yield, which
/// are not serialized.
/// </summary>
public class PassFailStatistics : BindableBase
{
    private int _passed;
    private int _failed;

    public int Passed { get => _passed; set { if (SetProperty(ref _passed, value)) RaiseTotals(); } }
    public int Failed { get => _failed; set { if (SetProperty(ref _failed, value)) RaiseTotals(); } }

    [JsonIgnore] public int Total => Passed + Failed;
    // Percentage of passed units, 0 when nothing was tested.
    [JsonIgnore] public double Yield => Total == 0 ? 0 : Math.Round(100.0 * Passed / Total, 2);

    public void AddResult(bool passed)
    {
        if (passed) Passed++;
        else Failed++;
    }

    public void LoadStatistics(PassFailStatistics other)
    {
        Passed = other.Passed;
        Failed = other.Failed;
    }

    public void Reset()
    {
        Passed = 0;
        Failed = 0;
    }

    private void RaiseTotals()
    {
        RaisePropertyChanged(nameof(Total));
        RaisePropertyChanged(nameof(Yield));
    }
}
