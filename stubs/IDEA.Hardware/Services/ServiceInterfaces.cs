// Stand-in for the maker's device-service interfaces (IDEA.Hardware.Services.Interfaces).
using IDEA.Hardware.Interfaces;
using IDEA.Hardware.Models;

namespace IDEA.Hardware.Services.Interfaces;

public interface ILightingService
{
    // nest -1: every nest.
    void SetLightingTheme(int index, ChromaPresetType presetType, int nest = -1);
}

public interface IStateMachineService
{
    IStateMachineDevice GetStateMachineDevice();
}
