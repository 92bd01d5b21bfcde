// Stand-in for the maker's IDEA.CommonModels enums: device types, report print modes, user levels.
namespace IDEA.CommonModels;

public enum HardwareDeviceType
{
    None,
    StateMachine,
    Scanner,
    Printer,
    Lighting,
    JUPITER,
    Spectroradiometer
}

public enum TestRunPrintMode
{
    Disabled,
    Any,
    OnlyPass,
    OnlyFail
}

// Ordered: a higher value grants more access.
public enum WorkerUserLevel
{
    Disabled,
    OPERATOR,
    TECHNICIAN,
    ENGINEER,
    ADMIN
}
