namespace IDEA.TestExecutive.App.Views;

// <summary>
// Interaction logic for NestStatus2026.xaml
// </summary>
public partial class NestStatus2026 : UserControl
{
    public NestStatus2026()
    {
        InitializeComponent();
    }
}
