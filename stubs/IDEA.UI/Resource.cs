// Stand-in for the maker's UI resource class (IDEA.UI.Wpf.Properties.Resource): the strings the app uses.
namespace IDEA.UI.Wpf.Properties;

public static class Resource
{
    public static string GeneratorOptionDisabled => "Disabled";
    public static string GeneratorOptionsAllTests => "All tests";
    public static string GeneratorOptionPassedTests => "Passed tests only";
    public static string GeneratorOptionsFailedTests => "Failed tests only";
}
