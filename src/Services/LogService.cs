using System.Collections.ObjectModel;
using System.Windows.Data;
using Serilog.Core;
using Serilog.Events;

namespace IDEA.TestExecutive.App.Services;

/// <summary>
///     The log view's model: a Serilog sink, put in front of the app's logger when made, that keeps the last lines
///     logged for the LogOutput view.
/// </summary>
public class LogService : ILogEventSink
{
    private const int MaxLines = 1000;
    private readonly object _lock = new();

    public LogService()
    {
        BindingOperations.EnableCollectionSynchronization(Lines, _lock);
        Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Logger(Log.Logger).WriteTo.Sink(this).CreateLogger();
    }

    public ObservableCollection<string> Lines { get; } = [];

    public void Emit(LogEvent logEvent)
    {
        lock (_lock)
        {
            Lines.Add($"{logEvent.Timestamp:HH:mm:ss} [{logEvent.Level}] {logEvent.RenderMessage()}");
            if (Lines.Count > MaxLines)
            {
                Lines.RemoveAt(0);
            }
        }
    }
}
