// Stand-in for the maker's DockerDatabaseConnectionData (IDEA.CommonModels.Database): where a MySQL server is reached.
namespace IDEA.CommonModels.Database;

public class DockerDatabaseConnectionData
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 3306;
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string Database { get; set; } = "";

    /// <summary>Container the server runs in, if any (empty when the server is reached directly).</summary>
    public string ContainerName { get; set; } = "";
}
