using IDEA.UI.Wpf.Services;

namespace IDEA.TestExecutive.App.Extensions;

public static class ContainerRegistryExtensions
{
    /// <summary>Registers the dialog service and the wrapper the view models raise dialogs through.</summary>
    public static IContainerRegistry RegisterIdeaDialogs(this IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<IDialogService, DialogService>();
        containerRegistry.RegisterSingleton<DialogServiceWrapper>();
        return containerRegistry;
    }
}
