using IDEA.TestExecutive.App.ViewModels;
using IDEA.TestExecutive.App.Views;

namespace IDEA.TestExecutive.App.Modularity;

public partial class TestManagerUIModule
{
    /// <summary>Registers the views this module navigates to and its dialogs.</summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<IRegionManager, RegionManager>();
        containerRegistry.RegisterForNavigation<TesterAsyncNest, TesterAsyncNestViewModel>("TesterAsyncNest");
        containerRegistry.RegisterDialog<NestDebugOptions, NestDebugOptionsViewModel>(NestDebugOptionsViewModel.DialogName);
    }
}
