using IDEA.TestExecutive.App.Modularity;

namespace IDEA.TestExecutive.App.Extensions;

public static class RegionManagerExtensions
{
    /// <summary>Puts a settings view in the settings region of the settings flyout.</summary>
    public static IRegionManager RegisterSettingsRegionView(this IRegionManager regionManager, string viewName)
        => regionManager.RegisterViewWithRegion(TestManagerUIModule.SettingsFlyoutRegionName, viewName);
}
