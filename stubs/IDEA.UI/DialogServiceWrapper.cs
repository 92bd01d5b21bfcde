// Stand-in for the maker's dialog helper (IDEA.UI.Wpf.Services): yes/no/cancel questions and alerts to the operator.
using Prism.Dialogs;

namespace IDEA.UI.Wpf.Services;

public class DialogRaiseParameters
{
    public DialogRaiseParameters(string title, string message)
    {
        Title = title;
        Message = message;
    }

    public string Title { get; }
    public string Message { get; }
}

public class DialogRaiseResult
{
    public DialogRaiseResult(ButtonResult buttonResult) => ButtonResult = buttonResult;

    public ButtonResult ButtonResult { get; }
}

/// <summary>
/// Wraps the Prism dialog service for the app's own dialogs and asks the operator simple questions
/// through a WPF message box on the UI thread.
/// </summary>
public class DialogServiceWrapper
{
    public DialogServiceWrapper(IDialogService dialogService) => DialogService = dialogService;

    public IDialogService DialogService { get; }

    public DialogRaiseResult AskYesNoCancel(DialogRaiseParameters parameters) =>
        new(Ask(parameters, System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question));

    public void AlertUser(DialogRaiseParameters parameters) =>
        Ask(parameters, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

    private static ButtonResult Ask(DialogRaiseParameters p, System.Windows.MessageBoxButton buttons, System.Windows.MessageBoxImage image)
    {
        System.Windows.MessageBoxResult Show()
        {
            var owner = System.Windows.Application.Current?.MainWindow;
            return owner is null
                ? System.Windows.MessageBox.Show(p.Message, p.Title, buttons, image)
                : System.Windows.MessageBox.Show(owner, p.Message, p.Title, buttons, image);
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        var result = dispatcher is null || dispatcher.CheckAccess() ? Show() : dispatcher.Invoke(Show);
        return result switch
        {
            System.Windows.MessageBoxResult.Yes => ButtonResult.Yes,
            System.Windows.MessageBoxResult.No => ButtonResult.No,
            System.Windows.MessageBoxResult.OK => ButtonResult.OK,
            _ => ButtonResult.Cancel,
        };
    }
}

/// <summary>Handles vim-style key commands typed in the main window; the app registers it and takes none of its members.</summary>
public class VimCommandService
{
}
