namespace IDEA.TestExecutive.App.Views.Layouts;

/// <summary>Application version and the maker's assemblies (AboutSettingsViewModel).</summary>
public partial class AboutSettings : UserControl
{
    public AboutSettings()
    {
        InitializeComponent();
    }
}
