// Stand-in for MahApps.Metro.IconPacks' codicon kinds (MahApps.Metro.IconPacks): the icon names the views use.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.IconPacks;

public enum PackIconCodiconsKind
{
    None = 0,
    Account,
    Close,
    Debug,
    DebugPause,
    Error,
    Gear,
    Pass,
    Play,
    Refresh,
    Save,
    Trash,
    Graph = 339,
}
