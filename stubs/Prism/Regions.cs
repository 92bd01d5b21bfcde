// Stand-in for Prism's region navigation (Prism.Navigation.Regions): regions, view registration, navigation callbacks.
using System.Collections;
using System.Reflection;
using Prism.Ioc;
using Prism.Navigation;

namespace Prism.Navigation.Regions;

public interface INavigationAware
{
    void OnNavigatedTo(NavigationContext navigationContext);
    bool IsNavigationTarget(NavigationContext navigationContext);
    void OnNavigatedFrom(NavigationContext navigationContext);
}

public class NavigationContext
{
    public NavigationContext(string regionName, string target, INavigationParameters? parameters)
    {
        RegionName = regionName;
        Target = target;
        Parameters = parameters ?? new NavigationParameters();
    }

    public string RegionName { get; }

    /// <summary>The name the view was registered for navigation under.</summary>
    public string Target { get; }

    public INavigationParameters Parameters { get; }
}

/// <summary>What RegisterForNavigation records under the navigation name.</summary>
public sealed record NavigationRegistration(Type View, Type? ViewModel);

public interface IRegionManager
{
    IRegionManager RegisterViewWithRegion(string regionName, string viewName);
    void RequestNavigate(string regionName, string target, INavigationParameters? navigationParameters = null);
}

/// <summary>The hosts views declare for regions (through the RegionManager.RegionName attached property, or SetHost).</summary>
public static class RegionHosts
{
    private static readonly Dictionary<string, object> Hosts = new();

    public static event Action<string, object>? HostSet;

    public static void SetHost(string regionName, object host)
    {
        lock (Hosts) Hosts[regionName] = host;
        HostSet?.Invoke(regionName, host);
    }

    public static object? GetHost(string regionName)
    {
        lock (Hosts) return Hosts.GetValueOrDefault(regionName);
    }
}

/// <summary>A named place for views. A host with an Items list shows every view; any other host shows one in its Content.</summary>
public class Region
{
    internal readonly List<string> ViewNames = new();
    internal readonly List<(string Name, object View)> Entries = new();
    internal readonly List<NavigationContext> Pending = new();

    public Region(string name) => Name = name;

    public string Name { get; }

    public object? Host { get; internal set; }

    public IReadOnlyList<string> RegisteredViewNames => ViewNames;

    public IEnumerable<object> Views => Entries.Select(e => e.View);

    public object? ActiveView { get; internal set; }
}

/// <summary>
/// Keeps this manager's regions. Views come from the container by the names given to RegisterForNavigation.
/// A view's view model is its DataContext when it has one (a WPF element), else the view itself.
/// Until a region has a host, its view registrations and navigation requests wait and are applied when the host is set.
/// </summary>
public partial class RegionManager : IRegionManager
{
    private readonly IContainerProvider _container;
    private readonly Dictionary<string, Region> _regions = new();

    public RegionManager(IContainerProvider container)
    {
        _container = container;
        RegionHosts.HostSet += OnHostSet;
    }

    public IReadOnlyDictionary<string, Region> Regions => _regions;

    public Region GetRegion(string regionName)
    {
        if (!_regions.TryGetValue(regionName, out var region))
            _regions[regionName] = region = new Region(regionName) { Host = RegionHosts.GetHost(regionName) };
        return region;
    }

    public IRegionManager RegisterViewWithRegion(string regionName, string viewName)
    {
        var region = GetRegion(regionName);
        region.ViewNames.Add(viewName);
        if (region.Host is not null) AddView(region, viewName, CreateView(viewName));
        return this;
    }

    public void RequestNavigate(string regionName, string target, INavigationParameters? navigationParameters = null)
    {
        var region = GetRegion(regionName);
        var context = new NavigationContext(regionName, target, navigationParameters);
        if (region.Host is null) region.Pending.Add(context);
        else Navigate(region, context);
    }

    private void Navigate(Region region, NavigationContext context)
    {
        var view = region.Entries
            .Where(e => e.Name == context.Target)
            .Select(e => e.View)
            .FirstOrDefault(v => ViewModelOf(v) is not INavigationAware aware || aware.IsNavigationTarget(context));
        var replaced = ViewHost.ShowsAll(region.Host!) || ReferenceEquals(view, region.ActiveView) ? null : region.ActiveView;
        if (replaced is not null && ViewModelOf(replaced) is INavigationAware from) from.OnNavigatedFrom(context);
        if (view is null) AddView(region, context.Target, view = CreateView(context.Target));
        else ViewHost.Show(region.Host!, view);
        region.ActiveView = view;
        if (ViewModelOf(view) is INavigationAware to) to.OnNavigatedTo(context);
    }

    private object CreateView(string name)
    {
        var registration = (NavigationRegistration)_container.Resolve(typeof(NavigationRegistration), name);
        var view = _container.Resolve(registration.View);
        if (registration.ViewModel is not null) ViewHost.SetDataContext(view, _container.Resolve(registration.ViewModel));
        return view;
    }

    private static void AddView(Region region, string name, object view)
    {
        region.Entries.Add((name, view));
        ViewHost.Show(region.Host!, view);
        region.ActiveView ??= view;
    }

    private static object? ViewModelOf(object view) => ViewHost.HasDataContext(view) ? ViewHost.GetDataContext(view) : view;

    /// <summary>A new host for a known region takes the region's registered views afresh and its waiting navigations.</summary>
    private void OnHostSet(string regionName, object host)
    {
        if (!_regions.TryGetValue(regionName, out var region)) return;
        region.Host = host;
        region.Entries.Clear();
        region.ActiveView = null;
        foreach (var name in region.ViewNames) AddView(region, name, CreateView(name));
        var pending = region.Pending.ToList();
        region.Pending.Clear();
        foreach (var context in pending) Navigate(region, context);
    }
}

/// <summary>Reaches a host's Items or Content and a view's DataContext by name, so this file needs no UI types.</summary>
internal static class ViewHost
{
    private const BindingFlags Public = BindingFlags.Public | BindingFlags.Instance;

    public static bool ShowsAll(object host) => host.GetType().GetProperty("Items", Public)?.GetValue(host) is IList;

    public static void Show(object host, object view)
    {
        if (host.GetType().GetProperty("Items", Public)?.GetValue(host) is IList items)
        {
            if (!items.Contains(view)) items.Add(view);
        }
        else
        {
            (host.GetType().GetProperty("Content", Public)
                ?? throw new InvalidOperationException($"A region host ({host.GetType().Name}) needs an Items list or a Content property."))
                .SetValue(host, view);
        }
    }

    public static bool HasDataContext(object view) => view.GetType().GetProperty("DataContext", Public) is not null;

    public static object? GetDataContext(object view) => view.GetType().GetProperty("DataContext", Public)?.GetValue(view);

    public static void SetDataContext(object view, object viewModel) => view.GetType().GetProperty("DataContext", Public)?.SetValue(view, viewModel);
}
