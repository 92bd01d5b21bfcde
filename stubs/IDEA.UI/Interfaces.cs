// Stand-in for the maker's UI interfaces (IDEA.UI.Wpf.Interfaces): status-bar items and password boxes.
using System.Security;

namespace IDEA.UI.Wpf.Interfaces;

/// <summary>An item a station program puts in the status bar tray (shown through its data template).</summary>
public interface ICustomStatusItem
{
}

/// <summary>A view that holds several password boxes (e.g. password and confirmation).</summary>
public interface IMultiplePasswordProvider
{
    IEnumerable<SecureString> GetPasswords();
}
