// Stand-in for the maker's TesterDefinition (IDEA.CommonModels.TestRuns): the station's identity printed and stored with runs.
using IDEA.CommonModels.Interfaces;

namespace IDEA.CommonModels.TestRuns;

public class TesterDefinition : ITesterDefinition
{
    public TesterDefinition(string name, string serialNumber, string productionLine)
    {
        Name = name ?? "";
        SerialNumber = serialNumber ?? "";
        ProductionLine = productionLine ?? "";
    }

    public string Name { get; }
    public string SerialNumber { get; }
    public string ProductionLine { get; }
}
