// Stand-in for the maker's settings hook interfaces (IDEA.Settings.Interfaces): callbacks run by the settings panel.
namespace IDEA.Settings.Interfaces;

public interface ISettingsHook
{
    Task OnSettingsOpened();
    Task OnSettingsSaved();
    Task OnSettingsCanceled();
}

public interface IHierarchySettingsHook : ISettingsHook
{
    int CoverageLevel { get; }
}
