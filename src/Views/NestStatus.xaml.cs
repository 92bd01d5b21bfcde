namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for NestStatus.xaml
    /// </summary>
    public partial class NestStatus : UserControl
    {
        public NestStatus()
        {
            InitializeComponent();
        }
    }
}
