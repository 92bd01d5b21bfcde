namespace IDEA.TestExecutive.App.Views.Layouts;

/// <summary>The log lines kept by LogService.</summary>
public partial class LogOutput : UserControl
{
    public LogOutput()
    {
        InitializeComponent();
    }
}
