// Stand-in for Prism's dialog service (Prism.Dialogs): dialog view models, results, and a service that opens them.
using System.Reflection;
using Prism.Ioc;

namespace Prism.Dialogs;

public enum ButtonResult
{
    None = 0,
    OK = 1,
    Cancel = 2,
    Abort = 3,
    Retry = 4,
    Ignore = 5,
    Yes = 6,
    No = 7,
}

public interface IDialogResult
{
    ButtonResult Result { get; }
    IDialogParameters Parameters { get; }
}

public class DialogResult : IDialogResult
{
    public DialogResult(ButtonResult result, IDialogParameters? parameters = null)
    {
        Result = result;
        Parameters = parameters ?? new DialogParameters();
    }

    public ButtonResult Result { get; }

    public IDialogParameters Parameters { get; }
}

/// <summary>What a dialog view model invokes to ask to be closed; the dialog service sets it when it opens the dialog.</summary>
public readonly struct DialogCloseListener
{
    private readonly Action<IDialogResult>? _callback;

    public DialogCloseListener(Action<IDialogResult> callback) => _callback = callback;

    public bool IsSet => _callback is not null;

    public void Invoke(IDialogResult result) => _callback?.Invoke(result);

    public void Invoke(ButtonResult result) => Invoke(new DialogResult(result));
}

public interface IDialogAware
{
    DialogCloseListener RequestClose { get; }
    bool CanCloseDialog();
    void OnDialogClosed();
    void OnDialogOpened(IDialogParameters parameters);
}

/// <summary>What RegisterDialog records under the dialog name.</summary>
public sealed record DialogRegistration(Type View, Type ViewModel);

public interface IDialogService
{
    void Show(string name, IDialogParameters? parameters, Action<IDialogResult>? callback, bool modal);
}

public static class IDialogServiceExtensions
{
    /// <summary>Opens the dialog without waiting for it; the callback gets its result when it closes.</summary>
    public static void Show(this IDialogService dialogService, string name, IDialogParameters parameters, Action<IDialogResult> callback)
        => dialogService.Show(name, parameters, callback, false);

    public static void ShowDialog(this IDialogService dialogService, string name, IDialogParameters parameters, Action<IDialogResult> callback)
        => dialogService.Show(name, parameters, callback, true);
}

/// <summary>Shows an open dialog to the user (a window, in the application).</summary>
public interface IDialogHost
{
    void Show(OpenDialog dialog);
}

/// <summary>
/// One open dialog. The host shows it, sets CloseWindow, asks CanClose when the user closes the window
/// and calls Closed once the window is gone.
/// </summary>
public class OpenDialog
{
    private readonly Action<IDialogResult>? _callback;

    public OpenDialog(string name, IDialogAware viewModel, bool isModal, Func<object> createView, Action<IDialogResult>? callback)
    {
        Name = name;
        ViewModel = viewModel;
        IsModal = isModal;
        CreateView = createView;
        _callback = callback;
    }

    public string Name { get; }

    public IDialogAware ViewModel { get; }

    public bool IsModal { get; }

    public Func<object> CreateView { get; }

    public Action? CloseWindow { get; set; }

    public IDialogResult? Result { get; private set; }

    public bool IsClosed { get; private set; }

    public bool CanClose() => Result is not null || ViewModel.CanCloseDialog();

    /// <summary>The view model's close request: honoured when the view model allows it.</summary>
    public void RequestClose(IDialogResult result)
    {
        if (IsClosed || !ViewModel.CanCloseDialog()) return;
        Result = result;
        CloseWindow?.Invoke();
        Closed();
    }

    public void Closed()
    {
        if (IsClosed) return;
        IsClosed = true;
        ViewModel.OnDialogClosed();
        _callback?.Invoke(Result ??= new DialogResult(ButtonResult.None));
    }
}

/// <summary>
/// Opens dialogs registered with RegisterDialog: makes the view model from the container, gives it its close listener,
/// calls OnDialogOpened with the parameters and hands the dialog to the host (a WPF window unless another host is registered).
/// </summary>
public class DialogService : IDialogService
{
    private readonly IContainerProvider _container;
    private readonly IDialogHost _host;

    public DialogService(IContainerProvider container) : this(container, new WindowDialogHost()) { }

    public DialogService(IContainerProvider container, IDialogHost host)
    {
        _container = container;
        _host = host;
    }

    public void Show(string name, IDialogParameters? parameters, Action<IDialogResult>? callback, bool modal)
    {
        var registration = (DialogRegistration)_container.Resolve(typeof(DialogRegistration), name);
        var viewModel = (IDialogAware)_container.Resolve(registration.ViewModel);
        var dialog = new OpenDialog(name, viewModel, modal, () => _container.Resolve(registration.View), callback);
        SetListener(viewModel, new DialogCloseListener(dialog.RequestClose));
        viewModel.OnDialogOpened(parameters ?? new DialogParameters());
        if (!dialog.IsClosed) _host.Show(dialog);
    }

    /// <summary>Sets the view model's RequestClose: its setter if it has one, else the field behind it.</summary>
    private static void SetListener(IDialogAware viewModel, DialogCloseListener listener)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var type = viewModel.GetType(); type is not null; type = type.BaseType)
        {
            var property = type.GetProperty(nameof(IDialogAware.RequestClose), flags);
            if (property?.CanWrite == true && property.PropertyType == typeof(DialogCloseListener))
            {
                property.SetValue(viewModel, listener);
                return;
            }
            var field = type.GetFields(flags).FirstOrDefault(f => f.FieldType == typeof(DialogCloseListener));
            if (field is not null)
            {
                field.SetValue(viewModel, listener);
                return;
            }
        }
        throw new InvalidOperationException($"{viewModel.GetType().Name} keeps no RequestClose listener the dialog service can set.");
    }
}
