/*
 * Runs startup, script loading, login and user administration, debug access, automatic result
 * backup and test-run pruning against the MariaDB databases that TestAppData.UseDatabases
 * prepares. Helpers open a TestRunDbContext on the configured connection string to seed runs with
 * chosen start times and to read the start times back in ascending order. CreateLoader builds a
 * container from TestManagerModule with two test managers. Tests that change process-wide
 * SettingsManager values reset them at the end, and the test that edits the database connections
 * file restores it in a finally block.
 */
using System.Security;
using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.CommonModels.Models;
using IDEA.Settings.Database;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Modularity;
using IDEA.TestExecutive.App.Notifications;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.Startup;
using IDEA.TestExecutive.App.Utilities;
using IDEA.TestExecutive.App.ViewModels;
using IDEA.TestExecutive.Core.Services;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Models;
using IDEA.TestExecutive.DB.Services;
using IDEA.TestRuns.DB;
using IDEA.UI.Wpf.Interfaces;
using IDEA.Utilities;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Prism.Ioc;
using Xunit;

namespace IDEA.TestExecutive.App.Tests;

public class StartupAndDataTests
{
    /// <summary>
    /// Default files that Initialize writes into the app-data folder when they are missing.
    /// </summary>
    private static string Signals => Path.Combine(TestAppData.Dir, "signals.json");
    private static string IoMap => Path.Combine(TestAppData.Dir, "io.json");

    /// <summary>
    /// Produces the hash form that CreateUser stores for seeded users, and that Login then accepts.
    /// </summary>
    private static string Hash(string text) => text.GetSHA1Password().ByteArrayToHexString(false);

    /// <summary>
    /// Builds the SecureString one character at a time from a plain string.
    /// </summary>
    private static SecureString Secure(string text)
    {
        var secure = new SecureString();
        foreach (var c in text) secure.AppendChar(c);
        return secure;
    }

    /// <summary>
    /// GetPasswords yields every entry, which lets the password-commit command see a pair, while
    /// Password yields only the first entry.
    /// </summary>
    private class Passwords(params string[] passwords) : IMultiplePasswordProvider, IPasswordProvider
    {
        public IEnumerable<SecureString> GetPasswords() => passwords.Select(Secure);
        public SecureString Password => Secure(passwords[0]);
    }

    /// <summary>
    /// Each call opens a new context on the test-run connection string, and callers dispose it with
    /// using.
    /// </summary>
    private static TestRunDbContext TestRuns() => new(new DbContextOptionsBuilder<TestRunDbContext>()
        .UseMySQL(DatabaseConnectionsManager.Instance.GetConnectionString(TestRunDbContext.ConnSettingNameStr)).Options);

    /// <summary>
    /// Each run gets a new ExecutionId, a TestEnd equal to its start, and one passing step. Only
    /// the start times differ between runs.
    /// </summary>
    private static void AddRuns(params DateTime[] starts)
    {
        using var context = TestRuns();
        context.TestRuns.AddRange(starts.Select(start => new TestRun
        {
            ExecutionId = Guid.NewGuid(), Serial = "S", ScriptName = "s", TesterName = "t", TesterSerial = "1",
            ProductionLine = "l", TestStart = start, TestEnd = start,
            Steps = [new TestRunStep { StepName = "step", Passed = true }]
        }));
        context.SaveChanges();
    }

    private static List<DateTime> RunStarts()
    {
        using var context = TestRuns();
        // The starts are sorted ascending, so assertions can compare exact sequences.
        return context.TestRuns.OrderBy(r => r.TestStart).Select(r => r.TestStart).ToList();
    }

    [Fact]
    public void Initialize_as_a_station_migrates_both_databases_and_writes_missing_default_files()
    {
        TestAppData.UseDatabases();
        var databases = File.ReadAllText(DatabaseConnectionsManager.FilePath);
        // The database names are renamed, for example Database=te_tests becomes tes_tests, so
        // Initialize meets databases it has never migrated instead of the shared test ones.
        File.WriteAllText(DatabaseConnectionsManager.FilePath, databases.Replace("Database=te_", "Database=tes_").Replace("Database=tr_", "Database=trs_"));
        try
        {
            // Both files are deleted so the first Initialize has to create them.
            File.Delete(Signals);
            File.Delete(IoMap);
            TestExecutiveAppStartup.Initialize();

            Assert.Contains("0x0001", File.ReadAllText(Signals));
            Assert.Contains("Door Open", File.ReadAllText(IoMap));
            using (var te = new TEDatabaseService())
            {
                // A new database shows exactly one applied migration.
                Assert.Equal(["20261101000000_Initial"], te.Database.GetAppliedMigrations());
                // This user lets the second Initialize show that existing data survives.
                te.CreateUser("kept", Hash("x"), WorkerUserLevel.OPERATOR);
            }
            using (var runs = TestRuns())
                Assert.Equal(["20261120225856_PanelResultPersistence"], runs.Database.GetAppliedMigrations());

            // The signals file now exists with other content, so the second Initialize must leave
            // it untouched.
            File.WriteAllText(Signals, "[]");
            TestExecutiveAppStartup.Initialize();

            Assert.Equal("[]", File.ReadAllText(Signals));
            using (var te = new TEDatabaseService())
            {
                Assert.Empty(te.Database.GetPendingMigrations());
                Assert.Equal(["kept"], te.Users.Select(u => u.Name));
                // Both renamed databases are dropped, so a later run starts from nothing again.
                te.Database.EnsureDeleted();
            }
            using (var runs = TestRuns())
                runs.Database.EnsureDeleted();
        }
        finally
        {
            // The original connection strings are restored even when an assertion above fails.
            File.WriteAllText(DatabaseConnectionsManager.FilePath, databases);
        }
    }

    [Fact]
    public void Initialize_writes_no_default_files_when_their_flags_are_off()
    {
        TestAppData.UseDatabases();
        File.Delete(Signals);
        File.Delete(IoMap);
        // With every flag false, neither default file is written.
        TestExecutiveAppStartup.Initialize(new TestAppStartupSettings(false, false, false, false, false, false));
        Assert.False(File.Exists(Signals));
        Assert.False(File.Exists(IoMap));
    }

    /// <summary>
    /// TestManagerService is resolved twice, so the tests rely on the container handing back the
    /// same instance that received the two managers.
    /// </summary>
    private static (ScriptLoaderService, TestManagerService, IContainerProvider) CreateLoader()
    {
        TestAppData.UseDatabases();
        var container = new SimpleContainer();
        TestManagerModule.RegisterTypes(container);
        container.Resolve<TestManagerService>().CreateExplicitTestManagers(2);
        return (container.Resolve<ScriptLoaderService>(), container.Resolve<TestManagerService>(), container);
    }

    [Fact]
    public async Task Loading_the_selected_script_puts_it_in_every_nest_and_stores_it_as_last_model()
    {
        var (loader, tests, container) = CreateLoader();
        var script = TestAppData.AddScript("Loaded model");
        var changer = container.Resolve<ScriptChangerService>();
        Script? raised = null;
        // The event argument is captured so the test can check that the same Script object is
        // raised.
        loader.OnScriptLoaded += s => raised = s;
        loader.ItemCollection.SelectedItem = script;
        loader.IsOpen = true;

        loader.LoadScriptCommand.Execute();
        // The load finishes asynchronously and closes the panel, so the test waits for IsOpen to
        // turn false.
        await TestAppData.WaitFor(() => !loader.IsOpen);

        Assert.All(tests.TestManagers, m => Assert.Equal(script.Id, m.ScriptToRun.Id));
        Assert.Same(script, raised);
        Assert.Same(script, container.Resolve<BarcodeService>().LoadedScript);
        Assert.Null(changer.LatestScan);
        // The in-memory value is set to 0 and then reloaded, so a match proves the id was saved to
        // the settings file.
        SettingsManager.Instance.SetLastLoadedModelId(0);
        SettingsManager.Instance.Reload();
        Assert.Equal(script.Id, SettingsManager.Instance.GetLastLoadedModelId());
    }

    [Fact]
    public async Task Loading_refuses_a_non_script_selection_and_a_script_that_fails_to_load()
    {
        var (loader, tests, _) = CreateLoader();
        var raised = 0;
        loader.OnScriptLoaded += _ => raised++;
        // A non-Script selection is refused at once. The panel is unpinned but stays open, and
        // nothing is awaited.
        loader.ItemCollection.SelectedItem = "not a script";
        loader.IsOpen = loader.IsPinned = true;
        loader.LoadScriptCommand.Execute();
        Assert.False(loader.IsPinned);
        Assert.True(loader.IsOpen);

        // A value of -5 marks the setting, so the test can see whether a failed load overwrote it.
        SettingsManager.Instance.SetLastLoadedModelId(-5);
        // No stored script has id int.MaxValue, so the load fails. The panel still closes, but no
        // event fires and no manager gets a script.
        loader.ItemCollection.SelectedItem = new Script { Id = int.MaxValue, Name = "gone" };
        loader.LoadScriptCommand.Execute();
        await TestAppData.WaitFor(() => !loader.IsOpen);
        Assert.Equal(-5, SettingsManager.Instance.GetLastLoadedModelId());
        Assert.Equal(0, raised);
        Assert.All(tests.TestManagers, m => Assert.Null(m.ScriptToRun));
    }

    [Fact]
    public void Script_list_hides_deleted_scripts_and_filters_by_search_text_ignoring_case()
    {
        var (loader, _, _) = CreateLoader();
        // A Guid in each name keeps these scripts distinct from those of earlier runs in the
        // shared database.
        var label = TestAppData.AddScript("LABEL check " + Guid.NewGuid());
        var other = TestAppData.AddScript("Other " + Guid.NewGuid());
        var deleted = TestAppData.AddScript("Label deleted " + Guid.NewGuid(), deleted: true);
        // The listing part of OpenLoadScript (its sorting needs WPF's SortDescription).
        using (var te = new TEDatabaseService())
            loader.ItemCollection.LoadCollection(te.GetExistingScripts(false).Append<object>("separator"), null, null);
        // Binds the loader's instance method named CustomFilter, by name, as the view's filter.
        loader.ItemCollection.SetFilterHandler((Predicate<object>)Delegate.CreateDelegate(typeof(Predicate<object>), loader, "CustomFilter"));
        // Scripts are listed by Name and other items by ToString, so the separator string stays
        // visible.
        var names = () => loader.ItemCollection.View.Select(i => i is Script s ? s.Name : i.ToString()).ToList();

        Assert.Contains(other.Name, names());
        Assert.Contains("separator", names());
        Assert.DoesNotContain(deleted.Name, names());

        // "label ch" matches "LABEL check …" regardless of case. It does not match "Other …", and
        // the separator is filtered out as well.
        loader.SearchText = "label ch";
        loader.SearchCommand.Execute();
        Assert.Equal([label.Name], names());
    }

    [Fact]
    public void Users_log_in_and_edit_users_at_or_below_their_level()
    {
        TestAppData.UseDatabases();
        // An eight-character hex suffix keeps user names unique in the shared database.
        var suffix = Guid.NewGuid().ToString("N")[..8];
        using (var te = new TEDatabaseService())
        {
            te.CreateUser("tech" + suffix, Hash("secret"), WorkerUserLevel.TECHNICIAN);
            te.CreateUser("admin" + suffix, Hash("root"), WorkerUserLevel.ADMIN);
        }
        var login = new LoginService { UserName = "tech" + suffix };
        // A wrong password fails and sets ErrorText to the localized invalid-password text.
        Assert.False(login.Login(new Passwords("wrong")));
        Assert.Equal(Properties.Resource.InvalidPassword, login.ErrorText);
        Assert.True(login.Login(new Passwords("secret")));
        Assert.Equal("tech" + suffix, login.CurrentUser!.Name);

        var page = new UserSettingsViewModel(login, new SettingsService());
        page.LoadDataTask().Wait();
        // The selectable levels stop at the logged-in user's level (TECHNICIAN), and users above
        // that level are left out of the list.
        Assert.Equal([WorkerUserLevel.Disabled, WorkerUserLevel.OPERATOR, WorkerUserLevel.TECHNICIAN], page.UserLevels);
        Assert.DoesNotContain(page.Users, u => u.AccessLevel > WorkerUserLevel.TECHNICIAN);
        Assert.Contains(page.Users, u => u.Name == "tech" + suffix);

        // A new user is appended last, starts in password-change mode, and carries a default
        // password that verifies as "12345678".
        page.CreateUserCommand.Execute();
        var created = (TEUser)page.Users.Last();
        created.Name = "user" + suffix;
        Assert.True(page.IsChangingPassword);
        Assert.True(PasswordHash.Verify("12345678", created.Password));
        // Validation checks for empty passwords before it checks that they match. A matching pair
        // ends password-change mode.
        page.CommitPasswordCommand.Execute(new Passwords("", ""));
        Assert.Equal("Passwords cannot be empty", page.ErrorString);
        page.CommitPasswordCommand.Execute(new Passwords("new-one", "new-two"));
        Assert.Equal("Passwords do not match", page.ErrorString);
        page.CommitPasswordCommand.Execute(new Passwords("new-one", "new-one"));
        Assert.False(page.IsChangingPassword);
        Assert.NotEqual(Hash("new-one"), created.Password); // salted, not a bare SHA-1
        // After saving, the new user can log in through the name-and-password overload.
        page.SaveDataTask().Wait();
        Assert.True(new LoginService().Login("user" + suffix, "new-one"));

        // This tries to delete the logged-in user. The check after saving shows that user is still
        // stored, while the new user is gone.
        page.DeleteUserCommand.Execute(page.Users.First(u => u.Id == login.CurrentUser!.Id));
        page.DeleteUserCommand.Execute(created);
        page.SaveDataTask().Wait();
        using (var te = new TEDatabaseService())
        {
            Assert.True(te.Users.Any(u => u.Name == "tech" + suffix));
            Assert.False(te.Users.Any(u => u.Id == created.Id));
        }
        login.Logout();
        Assert.False(login.IsLogged);
    }

    [Fact]
    public void Debug_access_follows_the_level_and_the_debug_zone_minimum()
    {
        TestAppData.UseDatabases();
        var suffix = Guid.NewGuid().ToString("N")[..8];
        using (var te = new TEDatabaseService())
        {
            te.CreateUser("op" + suffix, Hash("op"), WorkerUserLevel.OPERATOR);
            te.CreateUser("off" + suffix, Hash("off"), WorkerUserLevel.Disabled);
        }
        var login = new LoginService();
        // With no one logged in there is no debug access.
        Assert.False(login.HasDebugAccess());
        // A Disabled user cannot log in even with the correct password.
        Assert.False(login.Login("off" + suffix, "off"));
        Assert.True(login.Login("op" + suffix, "op"));
        // With no debug zone entry, an OPERATOR has debug access. A zone minimum of TECHNICIAN
        // revokes it, and the entry is removed afterwards so other tests see no zone.
        SettingsManager.Instance.AccessZonesSettings.Remove(LoginService.DebugAccessZone);
        Assert.True(login.HasDebugAccess());
        SettingsManager.Instance.AccessZonesSettings[LoginService.DebugAccessZone] = new() { MinLevel = WorkerUserLevel.TECHNICIAN };
        Assert.False(login.HasDebugAccess());
        SettingsManager.Instance.AccessZonesSettings.Remove(LoginService.DebugAccessZone);
    }

    private static void SetBackup(bool enabled, int months, string folder)
    {
        var backup = SettingsManager.Instance.ResultsBackupSettings;
        (backup.Enabled, backup.MonthInterval, backup.Path) = (enabled, months, folder);
    }

    private static string BackupJson => Path.Combine(TestAppData.Dir, "backup.json");

    /// <summary>
    /// A null date deletes backup.json, which records no previous backup. Otherwise the file stores
    /// the date in the notification's JSON container.
    /// </summary>
    private static void LastBackup(DateTime? date)
    {
        File.Delete(BackupJson);
        if (date is { } d) File.WriteAllText(BackupJson, JsonConvert.SerializeObject(new NotificationDateContainer { DateTime = d }));
    }

    /// <summary>
    /// Each call builds a new notification and runs its all-nests-starting check.
    /// </summary>
    private static Task BeforeNestsStart() =>
        new DatabaseAutoBackupNotification(new object(), DialogCoordinator.Instance).OnAllNestsStarting(new TestCancelEventArgs());

    [Fact]
    public async Task Auto_backup_before_nests_start_dumps_the_runs_then_empties_them()
    {
        TestAppData.UseDatabases();
        var folder = Path.Combine(TestAppData.Dir, "backups-" + Guid.NewGuid().ToString("N"));
        AddRuns(DateTime.Now);
        SetBackup(true, 1, folder);
        // No recorded backup, with backups enabled at a one-month interval, makes a backup due.
        LastBackup(null);

        await BeforeNestsStart();

        // Exactly one dump file is written, and it holds the inserts for test_run.
        var dump = Assert.Single(Directory.GetFiles(folder, "DB_BAK_*.sql"));
        Assert.Contains("INSERT INTO `test_run`", File.ReadAllText(dump));
        // After the dump, both the runs and their step results are emptied.
        Assert.Empty(RunStarts());
        using (var context = TestRuns())
            Assert.Empty(context.StepResults);
        // The last-backup date is updated to the current time.
        var last = JsonConvert.DeserializeObject<NotificationDateContainer>(File.ReadAllText(BackupJson))!.DateTime;
        Assert.InRange(last, DateTime.Now.AddMinutes(-1), DateTime.Now);
        // The latest progress dialog carries the auto-backup title and is closed once the backup
        // ends.
        var progress = ((DialogCoordinator)DialogCoordinator.Instance).ProgressDialogs.Last();
        Assert.Equal(Properties.Resource.AutoBackup, progress.Title);
        Assert.False(progress.IsOpen);
        SetBackup(false, 1, "");
    }

    [Fact]
    public async Task Auto_backup_runs_only_when_enabled_and_the_month_interval_has_passed()
    {
        TestAppData.UseDatabases();
        var folder = Path.Combine(TestAppData.Dir, "backups-" + Guid.NewGuid().ToString("N"));
        AddRuns(DateTime.Now);
        var twoMonthsAgo = DateTime.Now.AddMonths(-2);
        // None of these three cases backs up: disabled; an interval of three months with the last
        // backup two months ago; and an interval of zero.
        foreach (var (enabled, months, last) in new[] { (false, 1, (DateTime?)null), (true, 3, twoMonthsAgo), (true, 0, twoMonthsAgo) })
        {
            SetBackup(enabled, months, folder);
            LastBackup(last);
            await BeforeNestsStart();
            Assert.NotEmpty(RunStarts());
        }
        // No backup ran, so the folder was never created.
        Assert.False(Directory.Exists(folder));

        // The last case left the last backup two months ago, so an interval of two makes a backup
        // due and the runs are emptied.
        SetBackup(true, 2, folder);
        await BeforeNestsStart();
        Assert.Empty(RunStarts());

        // A failing backup (no folder set) lets the next nest start go on.
        SetBackup(true, 1, null!);
        LastBackup(null);
        var notification = new DatabaseAutoBackupNotification(new object(), DialogCoordinator.Instance);
        // Both calls on the same instance have to raise the exception within five seconds. A hang
        // would make WaitAsync throw TimeoutException instead, and that fails the assertion.
        foreach (var _ in new[] { 1, 2 })
            await Assert.ThrowsAsync<ArgumentNullException>(() => notification.OnNestStarting(0, new TestCancelEventArgs()).WaitAsync(TimeSpan.FromSeconds(5)));
        SetBackup(false, 1, "");
    }

    [Fact]
    public void DeleteTestRunsOutsideFrom_deletes_runs_started_before_the_start_and_after_the_end()
    {
        TestAppData.UseDatabases();
        var data = DatabaseConnectionsManager.Instance.GetDockerConnectionData(TestRunDbContext.ConnSettingNameStr);
        using (var context = TestRuns())
            context.Database.ExecuteSqlRaw("DELETE FROM test_run");
        // Day(n) is the first day of month n at 08:00.
        DateTime Day(int month) => new(2026, month, 1, 8, 0, 0);
        AddRuns(Day(1), Day(2), Day(3), Day(4));

        // With only a start of one day after Day(2), the runs Day(1) and Day(2) are deleted, and
        // Day(3) and Day(4) remain.
        TestRunSqlUtilities.DeleteTestRunsOutsideFrom(data, Day(2).AddDays(1));
        Assert.Equal([Day(3), Day(4)], RunStarts());

        // With a start of Day(3) and an end of one day before Day(4), Day(4) is deleted and
        // Day(3), equal to the start, is kept.
        TestRunSqlUtilities.DeleteTestRunsOutsideFrom(data, Day(3), Day(4).AddDays(-1));
        Assert.Equal([Day(3)], RunStarts());
    }
}
