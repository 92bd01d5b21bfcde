// Stand-in for Prism's commands (Prism.Commands): DelegateCommand, DelegateCommand<T>, AsyncDelegateCommand.
using System.Windows.Input;

namespace Prism.Commands;

/// <summary>An ICommand whose CanExecuteChanged is raised on demand, on the context the command was made on.</summary>
public abstract class DelegateCommandBase : ICommand
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged()
    {
        var handler = CanExecuteChanged;
        if (handler is null) return;
        if (_context is not null && _context != SynchronizationContext.Current)
            _context.Post(_ => handler(this, EventArgs.Empty), null);
        else
            handler(this, EventArgs.Empty);
    }

    bool ICommand.CanExecute(object? parameter) => CanExecuteCore(parameter);

    void ICommand.Execute(object? parameter) => ExecuteCore(parameter);

    protected abstract bool CanExecuteCore(object? parameter);

    protected abstract void ExecuteCore(object? parameter);
}

public class DelegateCommand : DelegateCommandBase
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public DelegateCommand(Action executeMethod) : this(executeMethod, () => true) { }

    public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
    {
        _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
    }

    public void Execute() => _execute();

    public bool CanExecute() => _canExecute();

    protected override bool CanExecuteCore(object? parameter) => CanExecute();

    protected override void ExecuteCore(object? parameter) => Execute();
}

public class DelegateCommand<T> : DelegateCommandBase
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool> _canExecute;

    public DelegateCommand(Action<T> executeMethod) : this(executeMethod, _ => true) { }

    public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
    {
        _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
    }

    public void Execute(T parameter) => _execute(parameter);

    public bool CanExecute(T parameter) => _canExecute(parameter);

    protected override bool CanExecuteCore(object? parameter) => CanExecute(Cast(parameter));

    protected override void ExecuteCore(object? parameter) => Execute(Cast(parameter));

    private static T Cast(object? parameter) => parameter is null ? default! : (T)parameter;
}

/// <summary>A command running a task; it cannot run again while a run is in progress.</summary>
public class AsyncDelegateCommand : DelegateCommandBase
{
    private readonly Func<Task> _execute;
    private readonly Func<bool> _canExecute;

    public AsyncDelegateCommand(Func<Task> executeMethod) : this(executeMethod, () => true) { }

    public AsyncDelegateCommand(Func<Task> executeMethod, Func<bool> canExecuteMethod)
    {
        _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
    }

    public bool IsExecuting { get; private set; }

    public bool CanExecute() => !IsExecuting && _canExecute();

    public async Task Execute()
    {
        if (IsExecuting) return;
        IsExecuting = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        finally
        {
            IsExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    protected override bool CanExecuteCore(object? parameter) => CanExecute();

    protected override async void ExecuteCore(object? parameter) => await Execute();
}
