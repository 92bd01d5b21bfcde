namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for ShellStatusBar.xaml
    /// </summary>
    public partial class ShellStatusBar : UserControl
    {
        public ShellStatusBar()
        {
            InitializeComponent();
        }
    }
}
