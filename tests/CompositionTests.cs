/*
 * Builds the application's container the way a station program does, and checks the result. The
 * first test resolves every service type that the test-manager module registers. It then asserts
 * that a service registered under both its class and its interface gives one instance under either
 * name. It also checks that the UI module has queued its views in named regions, though no shell
 * hosts them yet. The second test runs two explicit test managers on a one-step script and drives
 * a nest view model's navigation callbacks by hand. It checks that the view model picks the
 * manager by the "Context" parameter, follows its cycle time and detaches when navigated from.
 */
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Interfaces;
using IDEA.Hardware.Services;
using IDEA.TestExecutive.App.Modularity;
using IDEA.TestExecutive.App.Properties;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.ViewModels;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Services;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Services;
using IDEA.TestExecutive.Interfaces;
using IDEA.TestExecutive.Interfaces.Tests;
using IDEA.TestExecutive.Tests;
using IDEA.TestExecutive.Tests.Models;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Navigation.Regions;
using Xunit;

namespace IDEA.TestExecutive.App.Tests;

public class CompositionTests
{
    /// <summary>Passes registrations on to the container and notes every service type registered.</summary>
    private sealed class RecordingRegistry(IContainerRegistry inner) : IContainerRegistry
    {
        /// <summary>
        /// Types are kept in call order, with duplicates, and the first test resolves each one.
        /// </summary>
        public readonly List<Type> Services = [];

        /// <summary>
        /// The type is noted before the call goes on, so it is listed even if the inner
        /// registration throws. The inner registry's return value is dropped and this wrapper is
        /// returned, so chained calls are recorded too.
        /// </summary>
        private IContainerRegistry Note(Type type, Func<IContainerRegistry> register)
        {
            Services.Add(type);
            register();
            return this;
        }

        public IContainerRegistry RegisterInstance(Type type, object instance) => Note(type, () => inner.RegisterInstance(type, instance));
        public IContainerRegistry RegisterInstance(Type type, object instance, string name) => Note(type, () => inner.RegisterInstance(type, instance, name));
        public IContainerRegistry RegisterSingleton(Type from, Type to) => Note(from, () => inner.RegisterSingleton(from, to));
        public IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factory) => Note(type, () => inner.RegisterSingleton(type, factory));
        public IContainerRegistry Register(Type from, Type to) => Note(from, () => inner.Register(from, to));
        public IContainerRegistry Register(Type from, Type to, string name) => Note(from, () => inner.Register(from, to, name));
    }

    /// <summary>The test methods of a nest: one step that takes long enough for a cycle time to show.</summary>
    public sealed class WaitMethods : TestMethodsBase
    {
        public bool Wait()
        {
            Thread.Sleep(250);
            return true;
        }
    }

    /// <summary>Composes as a station program does, up to the WPF part (the views the UI module registers).</summary>
    private static (SimpleContainer Container, List<Type> Services) Compose()
    {
        TestAppData.UseDatabases();
        var container = new SimpleContainer();
        // ContainerLocator is static, so each Compose call replaces the previous test's container.
        // It is set before the modules run, so anything they reach through the locator finds this
        // container.
        ContainerLocator.SetContainerExtension(container);
        var registry = new RecordingRegistry(container);
        // Only this module's registrations pass through the recording wrapper. The container's own
        // built-in registrations and anything done in OnInitialized below are not in Services.
        TestManagerModule.RegisterTypes(registry);
        new TestManagerUIModule().OnInitialized(container);
        return (container, registry.Services);
    }

    [Fact]
    public void Every_registered_service_resolves_and_a_singleton_is_one_instance_under_both_names()
    {
        var (container, services) = Compose();

        // TesterStatusService ticks on a DispatcherTimer (WPF): it is read, not run here.
        foreach (var service in services.Where(s => s != typeof(TesterStatusService)))
        {
            // Each call resolves without a name. For a singleton this makes the instance that the
            // Assert.Same checks below compare.
            Assert.IsAssignableFrom(service, container.Resolve(service));
        }

        var testManagerService = container.Resolve<TestManagerService>();
        // Each pair passes only if the module ties the interface and the class to one object,
        // since two separate singleton registrations of one class would hold two instances.
        Assert.Same(testManagerService, container.Resolve<ITestManagerService>());
        Assert.Same(container.Resolve<StatisticsService>(), container.Resolve<IStatisticsService>());
        Assert.Same(testManagerService.StatisticsService, container.Resolve<StatisticsService>());
        Assert.Same(container.Resolve<PrinterService>(), container.Resolve<IPrinterService>());
        Assert.Same(testManagerService.PrinterService, container.Resolve<PrinterService>());
        Assert.Same(container.Resolve<BarcodeService>(), container.Resolve<IBarcodeService>());
        var scriptChanger = container.Resolve<ScriptChangerService>();
        Assert.Same(scriptChanger, container.Resolve<IScriptChangerService>());
        Assert.Same(scriptChanger, testManagerService.GetNotification<ScriptChangerService>());

        // The UI module puts its views in their regions, waiting for the shell to host them.
        var regions = (RegionManager)container.Resolve<IRegionManager>();
        // GetRegion makes a missing region empty rather than throwing. With no host set,
        // RegisterViewWithRegion records only the names and creates no views.
        Assert.Equal(["Statistics"], regions.GetRegion(TestManagerUIModule.StatisticsRegionName).RegisteredViewNames);
        Assert.Equal(["Devices"], regions.GetRegion(TestManagerUIModule.DevicesRegionName).RegisteredViewNames);
        Assert.Equal(["LogOutput"], regions.GetRegion(TestManagerUIModule.LogRegionName).RegisteredViewNames);
        Assert.Equal(["GeneralSettings", "UserSettings", "AboutSettings", "BackupSettings"],
            regions.GetRegion(TestManagerUIModule.SettingsFlyoutRegionName).RegisteredViewNames);
    }

    [Fact]
    public async Task A_nest_navigated_to_takes_its_manager_follows_its_cycle_time_and_lets_go_when_left()
    {
        await new UiThreadContext();
        var (container, _) = Compose();
        // The script's one step names WaitMethods.Wait, the method each nest's factory below
        // supplies.
        var scriptId = TestAppData.AddScript("composition", [nameof(WaitMethods.Wait)]).Id;
        var service = container.Resolve<TestManagerService>();
        // Two managers, at indices 0 and 1; the factory ignores its argument.
        service.CreateExplicitTestManagers(2, _ => new WaitMethods());
        Assert.True(service.LoadScript(scriptId));

        // As NavigateNests asks; the region manager hands the context to the view's view model.
        NavigationContext Context(int nest) => new("TestManagerNestRegion", "TesterAsyncNest",
            new NavigationParameters { { "title", "Nest" }, { "Context", nest }, { "docId", nest + 1 } });
        // Resolved twice; outOfRange is used only for the navigation to a missing nest.
        var nest = container.Resolve<TesterAsyncNestViewModel>();
        var outOfRange = container.Resolve<TesterAsyncNestViewModel>();
        var context = Context(1);
        nest.OnNavigatedTo(context);
        var manager = service.TestManagers[1];
        Assert.Same(manager, nest.TestManager);
        Assert.Equal(1, nest.Nest);
        // For nest index 1 the title ends in 2, one past the index.
        Assert.Equal($"{Resource.TestManagerNest}2", nest.Title);

        manager.StartOrContinueRun();
        // Waits until the run has reported a cycle time above zero.
        await TestAppData.WaitFor(() => nest.CycleTimeInSeconds > 0);
        manager.SetStatusAndProgress(ScriptRunnerStatus.Paused, 0);
        Assert.True(nest.PanelDebugger.IsActive);

        // Index 2 asks for a third manager when only two exist, so navigation throws.
        Assert.Throws<InvalidOperationException>(() => outOfRange.OnNavigatedTo(Context(2)));

        nest.OnNavigatedFrom(context);
        Assert.False(nest.PanelDebugger.IsActive);
        manager.SetStatusAndProgress(ScriptRunnerStatus.Ready, 0);
        // -1 serves as a marker: if it survives a new run below, the view model has stopped
        // following the manager's cycle time.
        nest.CycleTimeInSeconds = -1;
        manager.StartOrContinueRun();
        await Task.Delay(100);
        Assert.Equal(-1, nest.CycleTimeInSeconds);
    }
}
