using IDEA.UI.Wpf.Services;

namespace IDEA.TestExecutive.App.Extensions;

public static class ContainerRegistryExtensions
{
    /// <summary>Registers the wrapper the view models raise dialogs through (the application provides the dialog service).</summary>
    public static IContainerRegistry RegisterIdeaDialogs(this IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<DialogServiceWrapper>();
        return containerRegistry;
    }
}
