using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using IDEA.Settings.Manager;
using Microsoft.EntityFrameworkCore;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Services;
using IDEA.TestRuns.DB;
using IDEA.TestRuns.Services;
using Xunit;

// The app's settings, devices and databases are process-wide singletons: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

    private static bool _databases;

    /// <summary>
    ///     Points both connection strings at emptied databases of the MariaDB that .ci/run starts (127.0.0.1:3306, te/te)
    ///     and migrates them, once per test run (one test run at a time).
    /// </summary>
    public static void UseDatabases()
    {
        lock (Gate)
        {
            if (_databases)
            {
                return;
            }
            string Connection(string database) =>
                $"Server=127.0.0.1;Port=3306;Database={database}_tests;User ID=te;Password=te;SslMode=Disabled";
            File.WriteAllText(Path.Combine(Dir, "databases.json"),
                $$"""{"TEDatabaseService": "{{Connection("te")}}", "{{TestRunDbContext.ConnSettingNameStr}}": "{{Connection("tr")}}"}""");
            using (var te = new TEDatabaseService())
            {
                te.Database.EnsureDeleted();
            }
            using (var tr = new TestRunDbContext(new DbContextOptionsBuilder<TestRunDbContext>().UseMySQL(Connection("tr")).Options))
            {
                tr.Database.EnsureDeleted();
            }
            TEDatabaseService.ApplyPendingMigrations();
            TestRunDatabaseService.ApplyPendingMigrations();
            _databases = true;
        }
    }

    /// <summary>Stores a script whose steps call the given test methods, in order.</summary>
    public static Script AddScript(string name, IEnumerable<string>? methods = null, bool deleted = false)
    {
        var script = new Script
        {
            Name = name, IsDeleted = deleted,
            Steps = (methods ?? []).Select((method, i) => new Step { Order = i, Name = method, Method = method }).ToList()
        };
        using var database = new TEDatabaseService();
        database.Scripts.Add(script);
        database.SaveChanges();
        return script;
    }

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

/// <summary>
///     A UI thread: one thread runs the posted callbacks one at a time, in order, as a dispatcher does. Awaiting a new one
///     moves the test onto that thread, where what follows and every later await run between the posted callbacks.
/// </summary>
public sealed class UiThreadContext : SynchronizationContext, INotifyCompletion
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _posts = new();

    public UiThreadContext()
    {
        new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _posts.GetConsumingEnumerable()) callback(state);
        }) { IsBackground = true }.Start();
    }

    public override void Post(SendOrPostCallback d, object? state) => _posts.Add((d, state));

    public UiThreadContext GetAwaiter() => this;

    public bool IsCompleted => false;

    public void OnCompleted(Action continuation) => Post(_ => continuation(), null);

    public void GetResult() { }
}
