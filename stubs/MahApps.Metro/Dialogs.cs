// Stand-in for MahApps.Metro's dialog coordinator (MahApps.Metro.Controls.Dialogs): message and progress dialogs.
// It shows nothing: a message is answered by DialogCoordinator.MessageHandler (negative without one), and
// progress dialogs only record their state.
namespace MahApps.Metro.Controls.Dialogs;

public enum MessageDialogResult
{
    Canceled = -1,
    Negative = 0,
    Affirmative = 1,
}

public enum MessageDialogStyle
{
    Affirmative = 0,
    AffirmativeAndNegative = 1,
}

public class MetroDialogSettings
{
    public string AffirmativeButtonText { get; set; } = "OK";

    public string NegativeButtonText { get; set; } = "Cancel";
}

/// <summary>A message dialog as it was asked for.</summary>
public sealed record MessageRequest(object Context, string Title, string Message, MessageDialogStyle Style, MetroDialogSettings Settings);

public interface IDialogCoordinator
{
    Task<MessageDialogResult> ShowMessageAsync(object context, string title, string message,
        MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings? settings = null);

    Task<ProgressDialogController> ShowProgressAsync(object context, string title, string message,
        bool isCancelable = false, MetroDialogSettings? settings = null);
}

public class DialogCoordinator : IDialogCoordinator
{
    public static readonly IDialogCoordinator Instance = new DialogCoordinator();

    private readonly List<ProgressDialogController> _progressDialogs = new();

    /// <summary>Answers message dialogs (set by a host or a test); without it every message is answered Negative.</summary>
    public static Func<MessageRequest, MessageDialogResult>? MessageHandler { get; set; }

    public IReadOnlyList<ProgressDialogController> ProgressDialogs { get { lock (_progressDialogs) return _progressDialogs.ToList(); } }

    public Task<MessageDialogResult> ShowMessageAsync(object context, string title, string message,
        MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings? settings = null)
    {
        var request = new MessageRequest(context, title, message, style, settings ?? new MetroDialogSettings());
        return Task.FromResult(MessageHandler?.Invoke(request) ?? MessageDialogResult.Negative);
    }

    public Task<ProgressDialogController> ShowProgressAsync(object context, string title, string message,
        bool isCancelable = false, MetroDialogSettings? settings = null)
    {
        var controller = new ProgressDialogController(title, message, isCancelable);
        lock (_progressDialogs) _progressDialogs.Add(controller);
        return Task.FromResult(controller);
    }
}

public class ProgressDialogController
{
    public ProgressDialogController(string title, string message, bool isCancelable)
    {
        Title = title;
        Message = message;
        IsCancelable = isCancelable;
    }

    public string Title { get; }

    public string Message { get; }

    public bool IsCancelable { get; }

    public bool IsIndeterminate { get; private set; }

    public bool IsOpen { get; private set; } = true;

    public event EventHandler? Closed;

    public void SetIndeterminate() => IsIndeterminate = true;

    public Task CloseAsync()
    {
        if (!IsOpen) return Task.CompletedTask;
        IsOpen = false;
        Closed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}
