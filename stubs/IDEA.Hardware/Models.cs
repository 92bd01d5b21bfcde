// Stand-in for the maker's lighting enums (IDEA.Hardware.Models).
namespace IDEA.Hardware.Models;

public enum ChromaFXType
{
    JUPITER_V1,
    JUPITER_V2,
    JUPITER_V3,
    IRIS_V1,
    IRIS_V2
}

public enum ChromaPresetType
{
    NoUnit,
    Running,
    Passed,
    Failed
}
