namespace IDEA.TestExecutive.App.Views.Layouts;

/// <summary>The station's devices grouped by type (DevicesViewModel).</summary>
public partial class Devices : UserControl
{
    public Devices()
    {
        InitializeComponent();
    }
}
