namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for NestDebug.xaml
    /// </summary>
    public partial class NestDebug : UserControl
    {
        public NestDebug()
        {
            InitializeComponent();
        }
    }
}
