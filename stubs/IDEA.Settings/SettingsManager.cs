// Stand-in for the maker's SettingsManager (IDEA.Settings.Manager): every app setting, kept in settings.json in the app-data folder.
using System.Reflection;
using IDEA.CommonModels;
using IDEA.Settings.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Serilog;

namespace IDEA.Settings.Manager;

public class SettingsManager
{
    public const string FileName = "settings.json";

    private static readonly Lazy<SettingsManager> _instance = new(LoadOrDefault);
    private static readonly JsonSerializerSettings _json = new()
    {
        Formatting = Formatting.Indented,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        Converters = { new StringEnumConverter() },
    };
    private static readonly PropertyInfo[] _copied = typeof(SettingsManager)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).ToArray();

    private readonly object _sync = new();

    /// <summary>Sections the typed properties do not cover (e.g. "app-testExecutive.panelExecution"), kept as raw JSON.</summary>
    [JsonExtensionData]
    private IDictionary<string, JToken> _sections = new Dictionary<string, JToken>();

    private SettingsManager() { }

    public static SettingsManager Instance => _instance.Value;

    public static string FilePath => AppDataPath.GetFilename(FileName);

    public TesterSettings TesterSettings { get; set; } = TesterSettings.GetDefaultSettings();
    public BarcodeSettings BarcodeSettings { get; set; } = new();
    public PrinterSettings PrinterSettings { get; set; } = new();
    public ResultsBackupSettings ResultsBackupSettings { get; set; } = new();
    public ThemeSettings ThemeSettings { get; set; } = new();
    public Dictionary<string, AccessZoneSettings> AccessZonesSettings { get; set; } = new();
    public TestRunPrintMode TestRunPrintMode { get; set; }
    public string ScriptEditorPath { get; set; } = "";
    public string VisionEditorPath { get; set; } = "";
    public string TestRunExplorerPath { get; set; } = "";
    public bool KeepIsExpandedData { get; set; }
    public int? LastLoadedModelId { get; set; }
    public bool AppSideBarExpanded { get; set; } = true;

    public int? GetLastLoadedModelId() => LastLoadedModelId;
    public void SetLastLoadedModelId(int id) => LastLoadedModelId = id;
    public bool GetAppSideBarExpanded() => AppSideBarExpanded;
    public void SetAppSideBarExpanded(bool expanded) => AppSideBarExpanded = expanded;

    public JObject? GetSection(string key)
    {
        lock (_sync) return _sections.TryGetValue(key, out var token) ? token as JObject : null;
    }

    public void SetSection(string key, JObject? value)
    {
        lock (_sync)
        {
            if (value is null) _sections.Remove(key);
            else _sections[key] = value;
        }
    }

    /// <summary>Writes every setting to settings.json (no dialog here, whatever doNotShowDialog says).</summary>
    public void Save(bool doNotShowDialog)
    {
        string json;
        lock (_sync) json = JsonConvert.SerializeObject(this, _json);
        var path = FilePath;
        var temp = path + ".tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, path, true);
        Log.Verbose("Settings saved to {Path}", path);
    }

    /// <summary>
    /// Reads settings.json again into this instance; a missing file gives the defaults. A settings object already here
    /// (e.g. TesterSettings) stays and takes the read values, so what a page has bound to is what Save writes.
    /// </summary>
    public void Reload()
    {
        var fresh = Load();
        lock (_sync)
        {
            foreach (var p in _copied)
            {
                if (!p.PropertyType.IsValueType && p.GetValue(this) is { } current and not System.Collections.IEnumerable &&
                    p.GetValue(fresh) is { } read)
                {
                    foreach (var value in p.PropertyType.GetProperties().Where(v => v.CanRead && v.CanWrite))
                        value.SetValue(current, value.GetValue(read));
                }
                else p.SetValue(this, p.GetValue(fresh));
            }
            _sections = fresh._sections;
        }
    }

    private static SettingsManager Load()
    {
        var settings = new SettingsManager();
        var path = FilePath;
        if (File.Exists(path)) JsonConvert.PopulateObject(File.ReadAllText(path), settings, _json);
        return settings;
    }

    private static SettingsManager LoadOrDefault()
    {
        try { return Load(); }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not read {Path}; using default settings", FilePath);
            return new SettingsManager();
        }
    }
}

public class TesterSettings
{
    public const string DefaultTesterName = "Tester";
    public const string DefaultSerialNumber = "000000";
    public const string DefaultProductionLine = "Line 1";

    public string Name { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string ProductionLine { get; set; } = "";

    public static TesterSettings GetDefaultSettings() =>
        new() { Name = DefaultTesterName, SerialNumber = DefaultSerialNumber, ProductionLine = DefaultProductionLine };

    public void Deconstruct(out string name, out string serialNumber, out string productionLine)
    {
        name = Name;
        serialNumber = SerialNumber;
        productionLine = ProductionLine;
    }
}
