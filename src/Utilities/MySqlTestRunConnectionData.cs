/*
 * Groups a container name with a username and password in one immutable record that compares by
 * value.
 */
namespace IDEA.TestExecutive.App.Utilities
{
    public record MySqlTestRunConnectionData(string ContainerName, string Username, string Password) { }
}
