namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for TesterAsyncNest.xaml
    /// </summary>
    public partial class TesterAsyncNest : UserControl
    {
        public TesterAsyncNest()
        {
            InitializeComponent();
        }
    }
}
