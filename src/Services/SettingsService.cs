/*
 * Coordinates the settings panel. Opening reloads the shared SettingsManager, loads every
 * registered module's data and runs Opened hooks. Saving writes module data, saves the manager and
 * runs Saved hooks, while canceling reloads the manager and runs Canceled hooks. Modules and hooks
 * are kept in sets, so registering the same instance twice has no effect. Each module and hook
 * runs in its own try block, so one failure is logged and the rest still run.
 */
using IDEA.CommonModels.Interfaces;
using IDEA.Settings.Interfaces;
using IDEA.Settings.Manager;
using Prism.Commands;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IDEA.TestExecutive.App.Services;
public class SettingsService : BindableBase
{

    private bool _isOpen;
    private bool _istester;
    private bool _isBusy;
    private readonly HashSet<ISettingsHook> _hooks;
    private readonly HashSet<ISaveLoadSettings> _settingsModules;

    #region Props
    public bool IsOpen
    {
        get => _isOpen;
        set => SetProperty(ref _isOpen, value);
    }

    public bool IsTester
    {
        get => _istester;
        set => SetProperty(ref _istester, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }
    #endregion

    #region Commands
    public DelegateCommand SaveCommand
    {
        get;
        set;
    }
    
    public DelegateCommand CancelCommand
    {
        get;
        set;
    }

    public DelegateCommand OpenCommand
    {
        get; 
        set;
    }

    public DelegateCommand SimpleCloseCommand
    {
        get;
        set;
    }
    

    #endregion

    public SettingsService()
    {
        OpenCommand = new DelegateCommand(OpenSettingsDelegate);
        SaveCommand = new DelegateCommand(SaveSettings);
        CancelCommand = new DelegateCommand(CancelSettings);
        SimpleCloseCommand = new DelegateCommand(SimpleClose);
        IsTester = true;

        _hooks = new HashSet<ISettingsHook>();
        _settingsModules = new HashSet<ISaveLoadSettings>();

    }

    public void AddHook(ISettingsHook hook) => _hooks.Add(hook);
    
    public void RemoveHook(ISettingsHook hook) => _hooks.Remove(hook);

    public void AddModule(ISaveLoadSettings module) => _settingsModules.Add(module);

    public void RemoveModule(ISaveLoadSettings module) => _settingsModules.Remove(module);

    /// <summary>
    /// The panel opens only if nothing escapes the try. Module and hook errors are caught inside
    /// their own loops, so in practice only a throwing Reload keeps it closed. IsBusy is not used
    /// on this path.
    /// </summary>
    public async void OpenSettingsDelegate()
    {
        try
        {
            await Task.Run(() => SettingsManager.Instance.Reload());
            await SaveOrLoadItems(false);
            await ProcessHooks(SettingsHookProcessCommand.Opened);
            
        }
        catch (Exception e)
        {
            Log.Error(e, "An error occurred opening settings.");
            return;
        }

        IsOpen = true;
        
    }

    /// <summary>
    /// Reloads the manager instead of saving. The panel closes and IsBusy clears even if Reload
    /// throws, but in that case no Canceled hooks run.
    /// </summary>
    private async void CancelSettings()
    {
        IsBusy = true;
        try
        {
            await Task.Run(() => SettingsManager.Instance.Reload());
            await ProcessHooks(SettingsHookProcessCommand.Canceled);
        }
        catch (Exception e)
        {
            Log.Error(e, "Unable to process hooks on settings cancel.");
        }



        IsOpen = false;
        IsBusy = false;
    }
    
    /// <summary>
    /// Closes without reloading, saving or running any hooks.
    /// </summary>
    private void SimpleClose()
    {
        IsOpen = false;
    }

    /// <summary>
    /// Modules write their data first, then the manager is saved, and Saved hooks run only after
    /// that. If Save throws, the hooks are skipped but the panel still closes and IsBusy clears.
    /// </summary>
    private async void SaveSettings()
    {
        IsBusy = true;

        try
        {
            await SaveOrLoadItems(true);
            
            await Task.Run(() => SettingsManager.Instance.Save(true));
            await ProcessHooks(SettingsHookProcessCommand.Saved);
        }
        catch (Exception e)
        {
            Log.Error(e, "Unable to save settings saving.");
        }

        IsOpen = false;
        IsBusy = false;
    }

    /// <summary>
    /// Modules are awaited one at a time in set enumeration order, which a HashSet does not tie to
    /// registration order. A failing module is logged with its Header and the loop moves on.
    /// </summary>
    private async Task SaveOrLoadItems(bool save)
    {
        foreach (var item in _settingsModules)
        {
            try
            {
                if (save)
                    await item.SaveDataTask();
                else
                    await item.LoadDataTask();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while processing data from settingsItem: {Header}", item.Header);
            }
        }
    }

    /// <summary>
    /// Hooks are awaited one after another, not in parallel, so each hook starts only after the
    /// ones before it in the order have finished.
    /// </summary>
    private async Task ProcessHooks(SettingsHookProcessCommand command)
    {
        foreach (var hook in GetOrderedHooks(_hooks, command))
        {
            try
            {
                switch (command)
                {
                    case SettingsHookProcessCommand.Opened:
                        await hook.OnSettingsOpened();
                        break;
                    case SettingsHookProcessCommand.Canceled:
                        await hook.OnSettingsCanceled();
                        break;
                    case SettingsHookProcessCommand.Saved:
                        await hook.OnSettingsSaved();
                        break;
                    default:
                        Log.Error("Settings hook command {Command} not supported.", command);
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not process hook {Hook} in command '{Command}'.", hook.GetType().Name, command);
            }
        }
    }

    /// <summary>
    /// Hierarchy hooks run from highest CoverageLevel down before plain hooks on open, and after
    /// plain hooks from lowest up on save and cancel. Example: hierarchy hooks at levels 1 and 3
    /// plus a plain hook P give 3, 1, P on open and P, 1, 3 on save or cancel. Ties keep
    /// enumeration order because OrderBy is stable.
    /// </summary>
    private static IEnumerable<ISettingsHook> GetOrderedHooks(IEnumerable<ISettingsHook> hooks, SettingsHookProcessCommand command)
    {
        List<ISettingsHook> result = new List<ISettingsHook>();

        IEnumerable<IHierarchySettingsHook> hierarchy = hooks.Where(s => s is IHierarchySettingsHook).Cast<IHierarchySettingsHook>();
        // Except uses default equality, so this yields every registered hook that does not
        // implement the hierarchy interface.
        IEnumerable<ISettingsHook> simple = hooks.Except(hierarchy);

        if (command == SettingsHookProcessCommand.Canceled || command == SettingsHookProcessCommand.Saved)
        {
            result.AddRange(simple);
            result.AddRange(hierarchy.OrderBy(x => x.CoverageLevel));
            
            return result;
        }

        result.AddRange(hierarchy.OrderByDescending(x => x.CoverageLevel));
        result.AddRange(simple);
        return result;
    }

    private enum SettingsHookProcessCommand
    {
        Opened,
        Canceled,
        Saved
    }
}
