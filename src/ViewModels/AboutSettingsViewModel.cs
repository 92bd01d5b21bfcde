/*
 * Builds a read-only about page when it is constructed. It makes sure tester settings exist, joins
 * the tester name with the entry assembly's file version, and gathers every referenced assembly
 * whose name contains "iDEA" in any letter case, sorted by name. Load and save do nothing because
 * nothing on this page is edited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

using System.Threading.Tasks;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.Properties;
using IDEA.Settings.Manager;

namespace IDEA.TestExecutive.App.ViewModels;

public class AboutSettingsViewModel : SettingsViewModelBase
{
    public AboutSettingsViewModel(SettingsService settingsService) : base(Resource.About, settingsService)
    {
        // Defaults are stored first so the Name read below cannot hit a null settings object.
        if (SettingsManager.Instance.TesterSettings == null)
        {
            SettingsManager.Instance.TesterSettings = TesterSettings.GetDefaultSettings();
        }

        _assembly = Assembly.GetEntryAssembly();
        AppInfo = SettingsManager.Instance.TesterSettings.Name + " v" + GetAssemblyVersion(_assembly);

        IDEAassemblies = [];
        foreach (var assemblyName in _assembly.GetReferencedAssemblies().Distinct().OrderBy(a => a.Name))
        {
            if (assemblyName.Name.Contains("iDEA", System.StringComparison.OrdinalIgnoreCase))
            {
                IDEAassemblies.Add($"{assemblyName.Name}, Version={assemblyName.Version}");
            }
        }
    }

    public string AppInfo { get; }

    public List<string> IDEAassemblies { get; }

    public override Task LoadDataTask()
    {
        return Task.CompletedTask;
    }

    public override Task SaveDataTask()
    {
        return Task.CompletedTask;
    }

    private readonly Assembly _assembly;

    private static string GetAssemblyVersion(Assembly assembly)
    {
        if (assembly is null)
        {
            throw new ArgumentNullException(nameof(assembly));
        }

        // Reads the Win32 file version of the file at the assembly's location, which can differ
        // from the assembly versions listed for referenced assemblies.
        return FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
    }
}
