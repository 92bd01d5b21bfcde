// Stand-in for MahApps.Metro's controls (MahApps.Metro.Controls): the window base and a visual-tree search.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls;

public class MetroWindow : Window
{
}

public static class TreeHelper
{
    /// <summary>The first descendant of type T (with the given name, when one is given), searched depth first.</summary>
    public static T? FindChild<T>(this DependencyObject? parent, string? childName = null) where T : DependencyObject
    {
        if (parent is null) return null;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match && (childName is null || (child as FrameworkElement)?.Name == childName)) return match;
            if (FindChild<T>(child, childName) is { } found) return found;
        }
        return null;
    }
}
