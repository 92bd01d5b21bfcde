// Stand-in for the maker's database connection settings (IDEA.Settings.Database*): connection strings by name from databases.json.
using System.Data.Common;
using IDEA.CommonModels.Database;
using IDEA.Settings.Database.Models;
using IDEA.Settings.Database.Utils;
using Newtonsoft.Json;

namespace IDEA.Settings.Database
{
    public class DatabaseConnectionsManager
    {
        public const string FileName = "databases.json";

        /// <summary>Optional entry of databases.json naming the container the server runs in.</summary>
        public const string ContainerNameKey = "DockerContainerName";

        public static DatabaseConnectionsManager Instance { get; } = new();

        public static string FilePath => AppDataPath.GetFilename(FileName);

        public string GetConnectionString(string connectionSettingName)
        {
            if (ReadAll().TryGetValue(connectionSettingName, out var value) && !string.IsNullOrWhiteSpace(value))
                return value;
            throw new KeyNotFoundException($"No connection string named '{connectionSettingName}' in {FilePath}.");
        }

        public DockerDatabaseConnectionData GetDockerConnectionData(string connectionSettingName)
        {
            var data = DatabaseConnectionStringUtilites.ParseFromConnectionString(GetConnectionString(connectionSettingName));
            return new DockerDatabaseConnectionData
            {
                Host = data.Host, Port = data.Port, User = data.User, Password = data.Password,
                Database = data.Database, ContainerName = GetDockerContainerName(),
            };
        }

        public string GetDockerContainerName() =>
            ReadAll().TryGetValue(ContainerNameKey, out var name) ? name ?? "" : "";

        private static Dictionary<string, string?> ReadAll()
        {
            var path = FilePath;
            if (!File.Exists(path)) return new();
            return JsonConvert.DeserializeObject<Dictionary<string, string?>>(File.ReadAllText(path)) ?? new();
        }
    }
}

namespace IDEA.Settings.Database.Models
{
    public class SimpleDatabaseConnectionData
    {
        public string Host { get; set; } = "localhost";
        public int Port { get; set; } = 3306;
        public string Database { get; set; } = "";
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
    }
}

namespace IDEA.Settings.Database.Utils
{
    public static class DatabaseConnectionStringUtilites
    {
        public static SimpleDatabaseConnectionData ParseFromConnectionString(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string? Get(params string[] keys) =>
                keys.Where(builder.ContainsKey).Select(k => builder[k]?.ToString()).FirstOrDefault(v => !string.IsNullOrEmpty(v));

            var data = new SimpleDatabaseConnectionData
            {
                Host = Get("Server", "Host", "Data Source", "DataSource", "Address") ?? "localhost",
                Database = Get("Database", "Initial Catalog") ?? "",
                User = Get("User ID", "UserID", "Uid", "User", "Username", "User Name") ?? "",
                Password = Get("Password", "Pwd") ?? "",
            };
            var port = Get("Port");
            if (port is not null) data.Port = int.Parse(port, System.Globalization.CultureInfo.InvariantCulture);
            return data;
        }
    }
}
