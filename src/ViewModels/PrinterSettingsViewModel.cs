/*
 * Backs the printer page. LoadDataTask makes sure printer settings exist, exposes that shared
 * object for binding, and lists installed font family names. It also builds the print-mode choice,
 * whose callback stores the mode it receives straight into SettingsManager, which leaves
 * SaveDataTask with nothing to do. The test-page command prints a default report through the
 * injected printer service and logs any failure instead of throwing.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;

using Prism.Commands;

using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.UI.Wpf.Models;
using IDEA.Settings.Models;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Models;
using IDEA.CommonModels.Reporting;
using IDEA.TestExecutive.App.Services;
using IDEA.UI.Wpf.Properties;
using Serilog;

namespace IDEA.TestExecutive.App.ViewModels;

public class PrinterSettingsViewModel : SettingsViewModelBase
{
    public PrinterSettingsViewModel(IPrinterService printerService, SettingsService settingsService) : base(Properties.Resource.Printer, settingsService)
    {
        PrinterService = printerService;
        // The command is created in the constructor so it exists before LoadDataTask runs.
        PrintTestPageCommand = new DelegateCommand(PrintTestPage);
    }

    public ObservableCollection<string> Fonts
    {
        get { return _fonts; }
        set { SetProperty(ref _fonts, value); }
    }

    public PrinterSettings PrinterSettings
    {
        get { return _printSettings; }
        set { SetProperty(ref _printSettings, value); }
    }

    public CollectionWrapperBinder<TestRunPrintMode> PrintModes
    {
        get { return _printModes; }
        set { SetProperty(ref _printModes, value); }
    }

    public IPrinterService PrinterService { get; }

    public DelegateCommand PrintTestPageCommand { get; set; }

    public override async Task LoadDataTask()
    {
        if (SettingsManager.Instance.PrinterSettings == null)
        {
            SettingsManager.Instance.PrinterSettings = new PrinterSettings();
        }

        PrinterSettings = SettingsManager.Instance.PrinterSettings;

        // Families is fetched on a pool thread, but Select is deferred, so the Name reads happen
        // when the collection is built below.
        IEnumerable<string> collection = await Task.Run(() =>
        {
            return FontFamily.Families.Select(f => f.Name);
        });

        Fonts = new ObservableCollection<string>(collection);

        // Each entry pairs a localized label with a TestRunPrintMode, and this list order is the
        // option order handed to the binder.
        List<ObjectWrapperModel> generatoroptions = new()
        {
            new ObjectWrapperModel(Resource.GeneratorOptionDisabled, TestRunPrintMode.Disabled),
            new ObjectWrapperModel(Resource.GeneratorOptionsAllTests, TestRunPrintMode.Any),
            new ObjectWrapperModel(Resource.GeneratorOptionPassedTests, TestRunPrintMode.OnlyPass),
            new ObjectWrapperModel(Resource.GeneratorOptionsFailedTests, TestRunPrintMode.OnlyFail)
        };

        // The binder starts from the stored mode, and the lambda assigns the mode it is given to
        // SettingsManager.Instance.TestRunPrintMode.
        PrintModes = new CollectionWrapperBinder<TestRunPrintMode>(generatoroptions, SettingsManager.Instance.TestRunPrintMode, (obj) =>
        {
            SettingsManager.Instance.TestRunPrintMode = obj;
        });
    }

    public override Task SaveDataTask()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// This is async void because DelegateCommand takes an Action. The catch keeps exceptions from
    /// escaping to the dispatcher, where an async void method would rethrow them.
    /// </summary>
    private async void PrintTestPage()
    {
        try
        {
            string text = TestRunReportUtilities.GenerateDefaultReportText(null);

            await PrinterService.PrintAsync(text);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unable to print test page");
        }
    }

    private ObservableCollection<string> _fonts;
    private PrinterSettings _printSettings;
    private CollectionWrapperBinder<TestRunPrintMode> _printModes;
}
