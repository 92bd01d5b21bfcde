using IDEA.Settings.Manager;

namespace IDEA.TestExecutive.App.Tests;

/// <summary>Points the app-data folder at a fresh temporary folder for the tests.</summary>
public static class TestAppData
{
    private static readonly object Gate = new();
    private static string? _dir;

    public static string Dir
    {
        get
        {
            lock (Gate)
            {
                if (_dir is null)
                {
                    _dir = Directory.CreateTempSubdirectory("idea-te-tests").FullName;
                    Environment.SetEnvironmentVariable("IDEA_APPDATA_PATH", _dir);
                }
                return _dir;
            }
        }
    }

    public static void Use() => _ = Dir;

    /// <summary>Waits until a condition holds (the code under test runs async void handlers).</summary>
    public static async Task WaitFor(Func<bool> condition, int milliseconds = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                throw new TimeoutException("Condition not reached in time.");
            }
            await Task.Delay(20);
        }
    }
}
