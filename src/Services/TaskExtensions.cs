namespace IDEA.TestExecutive.App.Services;

public static class TaskExtensions
{
    /// <summary>Waits for the task to end, rethrowing its own exception.</summary>
    public static void Await(this Task task) => task.GetAwaiter().GetResult();
}
