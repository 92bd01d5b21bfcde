// Stand-in for the maker's AppDataPath (IDEA.Settings): the folder that holds the app's data files.
namespace IDEA.Settings;

public static class AppDataPath
{
    public const string EnvironmentVariable = "IDEA_APPDATA_PATH";

    public static string GetAppDataDir()
    {
        var dir = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (string.IsNullOrWhiteSpace(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IDEA");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string GetFilename(string fileName) => Path.Combine(GetAppDataDir(), fileName);
}
