// Stand-in for the maker's IDEA.TestExecutive.Core.Enums: script operations and tester modes.
namespace IDEA.TestExecutive.Core.Enums;

public enum ScriptOperation
{
    Start,
    Debug,
    StepInto,
    StepOver,
    StepOut,
    Continue,
    Cancel
}

// Three vocabularies share this enum: test-manager modes, script-changer types and panel modes.
public enum TestManagerMode
{
    MultipleNest,
    SingleNestDefault,
    SingleNestIndividualTestStand,
    SingleNest,
    AsyncNests,
    SharedNests,
    Synchronous,
    SynchronousDual,
    BasicPanel,
    CustomPanel,
    SinglePanel,
    MultiPanel,
    AllInOne
}
