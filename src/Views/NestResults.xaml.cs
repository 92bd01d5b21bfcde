namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for NestResults.xaml
    /// </summary>
    public partial class NestResults : UserControl
    {
        public NestResults()
        {
            InitializeComponent();
        }
    }
}
