using System.Windows;
using IDEA.TestExecutive.App.Modularity;
using IDEA.TestExecutive.App.Startup;
using Prism.Ioc;

namespace ExampleStation;

/// <summary>The host's part: exception handlers, splash, start-up, container and modules, main window.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += GenericAppExceptionHandlers.OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += GenericAppExceptionHandlers.OnUnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException += GenericAppExceptionHandlers.OnUnhandledException;
        SplashHelper.Show();

        TestExecutiveAppStartup.Initialize();

        var container = new SimpleContainer();
        ContainerLocator.SetContainerExtension(container);
        TestManagerModule.RegisterTypes(container);
        var uiModule = new TestManagerUIModule();
        uiModule.RegisterTypes(container);
        uiModule.OnInitialized(container);

        // The view model's base finds the main window for its tool windows: make the window first.
        var window = new MainWindow();
        MainWindow = window;
        window.DataContext = container.Resolve<StationViewModel>();
        SplashHelper.Close();
        window.Show();
    }
}
