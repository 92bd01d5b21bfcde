// Stand-in for the maker's AppClosingEvent (IDEA.UI.Events): a process-wide event raised when the app is about to close.
using System.ComponentModel;

namespace IDEA.UI.Events;

public class AppClosingEvent
{
    private readonly List<Action<CancelEventArgs>> _handlers = new();

    public static AppClosingEvent Instance { get; } = new();

    public void Subscribe(Action<CancelEventArgs> handler)
    {
        lock (_handlers) _handlers.Add(handler);
    }

    public void Unsubscribe(Action<CancelEventArgs> handler)
    {
        lock (_handlers) _handlers.Remove(handler);
    }

    /// <summary>Calls every subscriber; any of them may set Cancel to keep the app open.</summary>
    public void Publish(CancelEventArgs args)
    {
        Action<CancelEventArgs>[] handlers;
        lock (_handlers) handlers = _handlers.ToArray();
        foreach (var handler in handlers) handler(args);
    }
}
