namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for PanelNestDebug.xaml
    /// </summary>
    public partial class PanelNestDebug : UserControl
    {
        public PanelNestDebug()
        {
            InitializeComponent();
        }
    }
}
