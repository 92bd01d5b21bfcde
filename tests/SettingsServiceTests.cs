/*
 * Checks the order in which SettingsService calls its registered module and hooks when the open,
 * save and cancel commands run. Every fake appends "name:action" to one shared list, and each test
 * compares that list with an expected sequence. CreateService registers one module, two leveled
 * hooks and one failing plain hook, which is added twice. The save and cancel tests also edit
 * SettingsManager.Instance and then reload it, to check what was actually written to the settings
 * file.
 */
using IDEA.CommonModels.Interfaces;
using IDEA.Settings.Interfaces;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Services;
using Xunit;

namespace IDEA.TestExecutive.App.Tests;

[Collection("AppData")]
public class SettingsServiceTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts with an empty log.
    /// </summary>
    private readonly List<string> _calls = [];

    /// <summary>
    /// Record throws synchronously after logging, so a failing hook's entry still appears in the
    /// list before its exception.
    /// </summary>
    private class Hook(string name, List<string> calls, bool fail = false) : ISettingsHook
    {
        public Task OnSettingsOpened() => Record("open");
        public Task OnSettingsSaved() => Record("save");
        public Task OnSettingsCanceled() => Record("cancel");

        private Task Record(string what)
        {
            calls.Add($"{name}:{what}");
            return fail ? throw new InvalidOperationException(name) : Task.CompletedTask;
        }
    }

    /// <summary>
    /// A leveled hook never fails, because it passes no fail argument to Hook.
    /// </summary>
    private class LevelHook(string name, int level, List<string> calls) : Hook(name, calls), IHierarchySettingsHook
    {
        public int CoverageLevel => level;
    }

    private class Module(List<string> calls) : ISaveLoadSettings
    {
        public string Header => "module";
        public Task LoadDataTask() { calls.Add("module:load"); return Task.CompletedTask; }
        public Task SaveDataTask() { calls.Add("module:save"); return Task.CompletedTask; }
    }

    /// <summary>
    /// The plain hook is added twice but appears once in each expected list. It also throws, and
    /// the save and cancel lists show that the hooks after it still run.
    /// </summary>
    private SettingsService CreateService()
    {
        // The temporary app-data folder is set before the service is built, so settings files land
        // there.
        TestAppData.Use();
        var service = new SettingsService();
        service.AddModule(new Module(_calls));
        service.AddHook(new LevelHook("L1", 1, _calls));
        var plain = new Hook("P", _calls, fail: true);
        service.AddHook(plain);
        service.AddHook(plain);
        service.AddHook(new LevelHook("L3", 3, _calls));
        return service;
    }

    [Fact]
    public async Task Open_loads_modules_then_runs_hooks_highest_level_first()
    {
        var service = CreateService();
        service.OpenCommand.Execute();
        // Execute returns before the command's async work finishes, so the test polls IsOpen.
        await TestAppData.WaitFor(() => service.IsOpen);
        // Open loads the module first, then runs leveled hooks from the highest level (L3) to the
        // lowest (L1), and plain hooks last.
        Assert.Equal(["module:load", "L3:open", "L1:open", "P:open"], _calls);
    }

    [Fact]
    public async Task Save_writes_modules_and_file_then_runs_plain_hooks_then_lowest_level_up()
    {
        var service = CreateService();
        // The service is marked open so that the save closing it can be awaited.
        service.IsOpen = true;
        SettingsManager.Instance.TesterSettings.Name = "saved-station";
        service.SaveCommand.Execute();
        await TestAppData.WaitFor(() => !service.IsOpen);
        Assert.Equal(["module:save", "P:save", "L1:save", "L3:save"], _calls);
        // The in-memory name is overwritten and then reloaded, so the final assertion can only
        // pass if "saved-station" reached the file.
        SettingsManager.Instance.TesterSettings.Name = "edited";
        SettingsManager.Instance.Reload();
        Assert.Equal("saved-station", SettingsManager.Instance.TesterSettings.Name);
    }

    [Fact]
    public async Task Cancel_reloads_the_file_and_drops_edits()
    {
        var service = CreateService();
        SettingsManager.Instance.TesterSettings.Name = "kept";
        // This writes "kept" to the file as the value that cancel must restore.
        SettingsManager.Instance.Save(true);
        service.IsOpen = true;
        SettingsManager.Instance.TesterSettings.Name = "dropped";
        service.CancelCommand.Execute();
        await TestAppData.WaitFor(() => !service.IsOpen);
        Assert.Equal("kept", SettingsManager.Instance.TesterSettings.Name);
        // Cancel makes no module call, and it runs hooks in the same order as save.
        Assert.Equal(["P:cancel", "L1:cancel", "L3:cancel"], _calls);
    }
}
