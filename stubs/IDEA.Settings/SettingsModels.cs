// Stand-in for the maker's settings sections (IDEA.Settings.Models): plain objects stored in settings.json.
using IDEA.CommonModels;

namespace IDEA.Settings.Models;

public class AccessZoneSettings
{
    public WorkerUserLevel MinLevel { get; set; }
}

public class BarcodeSettings
{
    public bool Enabled { get; set; }

    /// <summary>Parser name -> regular expression a scan must match.</summary>
    public Dictionary<string, string> ParsersDic { get; set; } = new();

    /// <summary>Pause between two consecutive reads, in milliseconds.</summary>
    public int TimeBetweenReads { get; set; } = 500;

    /// <summary>Time a single scan may take, in milliseconds.</summary>
    public int ReadTimeout { get; set; } = 5000;
}

public class PrinterSettings
{
    public string FontFamily { get; set; } = "Consolas";
    public double FontSize { get; set; } = 9;
    public double WidthIn { get; set; } = 3.15;
    public double HeightIn { get; set; } = 11;
    public double Margin { get; set; } = 0.1;
    public bool PrintErrorNode { get; set; }
}

public class ResultsBackupSettings
{
    public string Path { get; set; } = "";
    public int MonthInterval { get; set; } = 1;
    public bool Enabled { get; set; }
    /// <summary>Paths of the mysqldump / mysql clients (empty: the ones on PATH).</summary>
    public string SQLDumpPath { get; set; } = "";
    public string SQLExePath { get; set; } = "";
}

public class ThemeSettings
{
    /// <summary>Theme name in the form Base.Accent, e.g. "Dark.Blue".</summary>
    public string MahApps { get; set; } = "Light.Blue";
}
