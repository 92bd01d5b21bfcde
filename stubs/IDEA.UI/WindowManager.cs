// Stand-in for the maker's WindowManager (IDEA.UI.Wpf.WindowUtilities): keeps one instance of a tool window and shows it.
namespace IDEA.UI.Wpf.WindowUtilities;

public class WindowManager<TWindow> where TWindow : System.Windows.Window, new()
{
    private readonly System.Windows.Window? _owner;
    private TWindow? _window;

    public WindowManager(System.Windows.Window owner) => _owner = owner;

    /// <summary>Creates the window (owned by the given owner) if it is not open, sets whether it accepts input, and brings it up.</summary>
    public void Show(bool enabled)
    {
        if (_window is null)
        {
            _window = new TWindow();
            if (_owner is not null && !ReferenceEquals(_owner, _window)) _window.Owner = _owner;
            _window.Closed += (_, _) => _window = null;
        }

        _window.IsEnabled = enabled;
        _window.Show();
        if (_window.WindowState == System.Windows.WindowState.Minimized) _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
    }
}
