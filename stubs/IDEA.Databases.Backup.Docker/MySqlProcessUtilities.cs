// Stand-in for the maker's MySQL backup utilities (IDEA.Databases.Backup.Docker): runs the mysqldump / mysql clients against the connection's host and port.
using System.Diagnostics;
using System.Text;
using IDEA.CommonModels.Database;

namespace IDEA.Databases.Backup.Docker;

/// <summary>
/// Backup writes mysqldump's output for the connection's database to a file, over TCP with utf8mb4,
/// and deletes the file if the dump fails. RunMySqlScript pipes a script into the mysql client.
/// Both throw when the process cannot start or exits with a nonzero code, quoting its error output.
/// </summary>
public class MySqlDatabaseBackupOptions
{
    public static MySqlDatabaseBackupOptions Default => new();

    public string DumpExecutable { get; set; } = "mysqldump";
    public bool SingleTransaction { get; set; } = true;
    public bool Routines { get; set; } = true;
    public bool Triggers { get; set; } = true;
}

public static class MySqlProcessUtilities
{
    public static string MySqlExecutable { get; set; } = "mysql";

    /// <summary>Dumps the connection's database to <paramref name="path"/> (the file is removed again if the dump fails).</summary>
    public static void Backup(DockerDatabaseConnectionData connectionData, string path, MySqlDatabaseBackupOptions options)
    {
        options ??= MySqlDatabaseBackupOptions.Default;
        var args = ConnectionArguments(connectionData);
        if (options.SingleTransaction) args.Add("--single-transaction");
        if (options.Routines) args.Add("--routines");
        if (options.Triggers) args.Add("--triggers");
        args.Add(connectionData.Database);

        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        try
        {
            using var file = File.Create(path);
            Run(options.DumpExecutable, args, null, file);
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    /// <summary>Runs <paramref name="script"/> with the mysql client on the connection's database (script on stdin, UTF-8 without BOM).</summary>
    public static void RunMySqlScript(DockerDatabaseConnectionData connectionData, string script)
    {
        var args = ConnectionArguments(connectionData);
        args.Add(connectionData.Database);
        Run(MySqlExecutable, args, script, null);
    }

    private static List<string> ConnectionArguments(DockerDatabaseConnectionData c) =>
    [
        $"--host={c.Host}", $"--port={c.Port}", $"--user={c.User}", $"--password={c.Password}",
        "--protocol=TCP", "--default-character-set=utf8mb4",
    ];

    private static void Run(string exe, List<string> args, string? stdin, Stream? stdout)
    {
        var info = new ProcessStartInfo(exe)
        {
            RedirectStandardInput = stdin is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (stdin is not null) info.StandardInputEncoding = new UTF8Encoding(false);
        args.ForEach(info.ArgumentList.Add);

        using var process = Process.Start(info) ?? throw new InvalidOperationException($"Could not start {exe}.");
        var error = process.StandardError.ReadToEndAsync();
        Task output = stdout is null ? process.StandardOutput.ReadToEndAsync() : process.StandardOutput.BaseStream.CopyToAsync(stdout);
        if (stdin is not null)
        {
            process.StandardInput.Write(stdin);
            process.StandardInput.Close();
        }
        process.WaitForExit();
        Task.WaitAll(error, output);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{exe} exited with code {process.ExitCode}: {error.Result.Trim()}");
    }
}
