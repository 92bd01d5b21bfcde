/*
 * Lets an operator pick a test script from a searchable, sorted list and load it. OpenLoadScript
 * opens the panel, reads existing scripts from the database on a worker thread into ItemCollection
 * and attaches a name filter driven by SearchText. LoadScript takes the selected script, loads it
 * through TestManagerService, stores its id as the last loaded model and reconfigures the tester.
 * It then notifies OnScriptLoaded subscribers and the barcode service. Both paths set and reset
 * the shared IsBusy, IsOpen and IsPinned view state.
 */
using IDEA.Settings.Manager;
using IDEA.TestExecutive.Core.Services;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Services;
using IDEA.UI.Wpf.Models;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace IDEA.TestExecutive.App.Services;

public class ScriptLoaderService : BindableBase
{
    private CollectionBinder<object> _itemCollection;
    private bool _isbusy;
    private string _searchText;
    private bool _isOpen;
    private readonly BarcodeService _barcodeService;
    private readonly IScriptChangerService _scriptChangerService;
    private bool _isPinned;
    public CollectionBinder<object> ItemCollection
    {
        get => _itemCollection;
        set => SetProperty(ref _itemCollection, value);
    }
    public bool IsBusy
    {
        get => _isbusy;
        set => SetProperty(ref _isbusy, value);
    }
    public string SearchText
    {
        get => _searchText;
        set => SetProperty(ref _searchText, value);
    }
    public bool IsOpen
    {
        get => _isOpen;
        set => SetProperty(ref _isOpen, value);
    }

    public bool IsPinned
    {
        get => _isPinned;
        set => SetProperty(ref _isPinned, value);
    }

    public delegate void OnScriptLoadedByUserDelegate(Script script);
    public event OnScriptLoadedByUserDelegate OnScriptLoaded;
    
    public DelegateCommand SearchCommand { get; set; }
    public DelegateCommand<object> OpenLoadScriptCommand { get; set; }
    public DelegateCommand LoadScriptCommand { get; set; }

    public TestManagerService TestManagerService { get; }

    public ScriptLoaderService(TestManagerService testManagerService, BarcodeService barcodeService,
        IScriptChangerService scriptChangerService)
    {
        TestManagerService = testManagerService;
        _barcodeService = barcodeService;
        _scriptChangerService = scriptChangerService;
        ItemCollection = new CollectionBinder<object>();
        OpenLoadScriptCommand = new DelegateCommand<object>(OpenLoadScript);
        LoadScriptCommand = new DelegateCommand(LoadScript);
        SearchCommand = new DelegateCommand(() => ItemCollection.Refresh());
    }

    /// <summary>
    /// Runs as async void, so failures are caught and logged here. A selection that is not a
    /// Script, including null, only unpins and leaves the panel open. If any step throws, the later
    /// steps are skipped, but the busy, open and pinned flags are still cleared after the catch.
    /// </summary>
    private async void LoadScript()
    {
       var item = ItemCollection.SelectedItem;
        if (!(item is Script script))
        {
            IsPinned = false;
            return;
        }

        IsBusy = true;

        try
        {
            if (!await TestManagerService.LoadScriptAsync(script, false, false))
                throw new InvalidOperationException($"Script {script.Id} was not loaded");
            
            // The id is stored only after the load succeeds, so a failed load leaves the saved
            // last-loaded model unchanged.
            SaveNewModelId(script.Id);
            await _scriptChangerService.ConfigureTesterOnModelChanged();

            // Subscribers are notified before the barcode service gets the script. An exception
            // from a subscriber is logged inside RaiseOnScriptLoaded and does not stop the barcode
            // step.
            RaiseOnScriptLoaded(script);
            SetScriptToBarcodeService(script);
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "Unable to change script");
        }

        IsBusy = false;
        IsOpen = false;
        IsPinned = false;
    }

    private void SetScriptToBarcodeService(Script script)
    {
        if (_barcodeService == null)
        {
            Serilog.Log.Verbose("Barcode service is null, cannot assign current script '{Name}'", script.Name);
            return;
        }
        
        Serilog.Log.Verbose("Assigning current script '{Name}' to barcode service", script.Name);
        
        _barcodeService.SetLoadedScript(script);
    }

    private void RaiseOnScriptLoaded(Script script)
    {
        try
        {
            // An exception from a handler is logged and swallowed here. Handlers after the
            // throwing one in the invocation list are not called.
            OnScriptLoaded?.Invoke(script);
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "RaiseOnScriptLoade unhandled exception error");
        }
    }

    /// <summary>
    /// Stores the id and saves straight away rather than waiting for the settings panel's save.
    /// </summary>
    private static void SaveNewModelId(int scriptId)
    {
        SettingsManager.Instance.SetLastLoadedModelId(scriptId);
        SettingsManager.Instance.Save(false);
    }

    /// <summary>
    /// Any argument that is not a bool, including null, counts as false for pinning. The search
    /// text is cleared first so the filter passes every item when the list appears.
    /// </summary>
    private async void OpenLoadScript(object stateObj)
    {
        bool state = stateObj is bool b && b;
        
        SearchText = string.Empty;
        IsOpen = true;
        IsBusy = true;

        SetIsPinned(state);
        
        try
        {
            // The database read and the collection load run off the calling thread. The filter handler
            // is attached there as well, after the items are loaded.
            await Task.Run(() =>
            {
                using var ted = new TEDatabaseService();

                var items = ted.GetExistingScripts(false);

                ItemCollection.LoadCollection(items, null, null);
                ItemCollection.SetFilterHandler(CustomFilter);
            });

            // Runs after the await, so it resumes on the calling context and sorts the loaded items by
            // Script.Name ascending.
            ItemCollection.AddSortDescription(new SortDescription(nameof(Script.Name), ListSortDirection.Ascending));
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "Unable to list the scripts");
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void SetIsPinned(bool state)
    {
        IsPinned = state;
    }

    private bool CustomFilter(object obj)
    {

        if (string.IsNullOrEmpty(SearchText)) return true;

        // Case-insensitive substring match: with SearchText "ab", a script named "LABEL" matches
        // because both sides are lower-cased. Once any text is entered, items that are not Scripts
        // are hidden.
        return obj is Script script && script.Name.ToLower().Contains(SearchText.ToLower());
    }
}
