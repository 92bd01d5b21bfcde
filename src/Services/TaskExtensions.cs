using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace IDEA.TestExecutive.App.Services;

public static class TaskExtensions
{
    /// <summary>
    ///     Waits for the task to end, rethrowing its own exception. On a WPF dispatcher thread the dispatcher keeps
    ///     running meanwhile, so work the task posts back to that thread still runs.
    /// </summary>
    public static void Await(this Task task)
    {
        // Named, not typed, so that hosts without WPF never load the dispatcher's types.
        if (SynchronizationContext.Current?.GetType().FullName == "System.Windows.Threading.DispatcherSynchronizationContext")
        {
            PushFrameUntil(task);
        }
        task.GetAwaiter().GetResult();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void PushFrameUntil(Task task)
    {
        var frame = new DispatcherFrame();
        task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        Dispatcher.PushFrame(frame);
    }
}
