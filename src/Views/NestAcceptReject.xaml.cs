namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for NestAcceptReject.xaml
    /// </summary>
    public partial class NestAcceptReject : UserControl
    {
        public NestAcceptReject()
        {
            InitializeComponent();
        }
    }
}
