namespace IDEA.TestExecutive.App.Views.Layouts;

/// <summary>Station data, language and theme (GeneralSettingsViewModel).</summary>
public partial class GeneralSettings : UserControl
{
    public GeneralSettings()
    {
        InitializeComponent();
    }
}
