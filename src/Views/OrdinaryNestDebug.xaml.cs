namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for OrdinaryNestDebug.xaml
    /// </summary>
    public partial class OrdinaryNestDebug : UserControl
    {
        public OrdinaryNestDebug()
        {
            InitializeComponent();
        }
    }
}
