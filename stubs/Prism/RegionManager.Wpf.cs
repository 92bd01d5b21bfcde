// Stand-in for Prism's RegionManager.RegionName attached property (WPF): an element names the region it hosts.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Navigation.Regions")]

namespace Prism.Navigation.Regions;

public partial class RegionManager
{
    // The property lives in a nested class so that making a RegionManager never loads WPF.
    public static DependencyProperty RegionNameProperty => Attached.RegionName;

    public static string? GetRegionName(DependencyObject element) => (string?)element.GetValue(Attached.RegionName);

    public static void SetRegionName(DependencyObject element, string? value) => element.SetValue(Attached.RegionName, value);

    private static class Attached
    {
        public static readonly DependencyProperty RegionName = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager),
            new PropertyMetadata(null, (d, e) => { if (e.NewValue is string { Length: > 0 } name) RegionHosts.SetHost(name, d); }));
    }
}
