namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for NestDebugOptions.xaml
    /// </summary>
    public partial class NestDebugOptions : UserControl
    {
        public NestDebugOptions()
        {
            InitializeComponent();
        }
    }
}
