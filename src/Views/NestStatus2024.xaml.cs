namespace IDEA.TestExecutive.App.Views;

// <summary>
// Interaction logic for NestStatus2024.xaml
// </summary>
public partial class NestStatus2024 : UserControl
{
    public NestStatus2024()
    {
        InitializeComponent();
    }
}
