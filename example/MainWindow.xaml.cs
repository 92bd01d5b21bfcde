namespace ExampleStation;

/// <summary>The main window: the library's shell; navigates the nests once loaded.</summary>
public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => (DataContext as StationViewModel)?.OnLoadedCommand.Execute();
        Closing += (_, args) => IDEA.UI.Events.AppClosingEvent.Instance.Publish(args);
    }
}
