/*
 * Drives the general page: language choices, the light/dark base and accent theme, and the
 * tester's production line. LoadDataTask makes sure tester and theme settings exist, offers two
 * fixed cultures, and lists only themes of the current base scheme, with the current theme
 * selected. SaveDataTask rebuilds a theme name from the dark flag and the chosen accent. It
 * applies and records that name only when it differs from the active theme, then pushes the
 * production line to the status service.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using System.Text;
using System.Windows;

using IDEA.UI.Events;
using ControlzEx.Theming;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.Models;
using Serilog;
using IDEA.TestExecutive.App.Utilities;
using IDEA.TestExecutive.App.Properties;

namespace IDEA.TestExecutive.App.ViewModels;

public class GeneralSettingsViewModel : SettingsViewModelBase
{
    public GeneralSettingsViewModel(SettingsService settingsService, TesterStatusService testerStatusService) : base("General", settingsService)
    {
        SettingsService = settingsService;
        _testerStatusService = testerStatusService;
    }

    public SettingsManager SettingsManager { get; set; }

    public ObservableCollection<CultureInfo> Languages
    {
        get { return _languages; }
        set { SetProperty(ref _languages, value); }
    }

    public ObservableCollection<Theme> Themes { get; set; }

    public Theme SelectedTheme
    {
        get { return _selectedTheme; }
        set { SetProperty(ref _selectedTheme, value); }
    }

    public bool IsDark
    {
        get { return _isDark; }
        set { SetProperty(ref _isDark, value); }
    }

    public SettingsService SettingsService { get; }

    /// <summary>
    /// Detects the theme on every read, so it reflects any change made by ChangeTheme.
    /// </summary>
    private static Theme CurrentTheme => ThemeManager.Current.DetectTheme(Application.Current);

    public override Task LoadDataTask()
    {
        SettingsManager = SettingsManager.Instance;

        if (SettingsManager.TesterSettings == null)
        {
            SettingsManager.TesterSettings = new TesterSettings();
        }

        if(SettingsManager.ThemeSettings == null)
        {
            SettingsManager.ThemeSettings = new Settings.Models.ThemeSettings();
        }

        // Passing true limits the lookup to predefined cultures, so an unknown name throws
        // CultureNotFoundException.
        Languages = new ObservableCollection<CultureInfo>
        {
            CultureInfo.GetCultureInfo("es-MX", true),
            CultureInfo.GetCultureInfo("en-US", true)
        };

        IsDark = CurrentTheme.BaseColorScheme.Equals("Dark");

        // Themes are filtered by the base scheme active now and are not refiltered when IsDark
        // changes. Instead, save recombines the chosen accent with whichever base IsDark selects.
        Themes = new ObservableCollection<Theme>(ThemeManager.Current.Themes.Where(t => t.BaseColorScheme.Equals(CurrentTheme.BaseColorScheme)).OrderBy(x => x.Name));

        SelectedTheme = Themes.FirstOrDefault(t => t.Name.Equals(CurrentTheme.Name));

        return Task.CompletedTask;
    }

    public override Task SaveDataTask()
    {
        StringBuilder sb = new();
        // Builds the ThemeManager name in the form Base.Accent; for example, IsDark true with
        // ColorScheme "Blue" gives "Dark.Blue".
        sb.Append(IsDark ? "Dark" : "Light");
        sb.Append('.');
        sb.Append(SelectedTheme.ColorScheme);

        string themeString = sb.ToString();

        if (!CurrentTheme.Name.Equals(themeString))
        {
            ThemeManager.Current.ChangeTheme(Application.Current, themeString, false);
            Log.Verbose("Set new theme to: {NewThemeString}", themeString);

            SettingsManager.Instance.ThemeSettings.MahApps = themeString;
        }

        // Runs on every save, even when the theme is unchanged, so a production line edited in
        // TesterSettings reaches the status service.
        _testerStatusService.ProductionLine = SettingsManager.Instance.TesterSettings.ProductionLine;

        return Task.CompletedTask;
    }

    private readonly TesterStatusService _testerStatusService;

    private ObservableCollection<CultureInfo> _languages;
    private Theme _selectedTheme;
    private bool _isDark;
}
