namespace IDEA.TestExecutive.App.Views.Layouts;

/// <summary>Automatic database backup settings (BackupSettingsViewModel).</summary>
public partial class BackupSettings : UserControl
{
    public BackupSettings()
    {
        InitializeComponent();
    }
}
