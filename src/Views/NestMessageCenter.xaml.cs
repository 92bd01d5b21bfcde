using System.Windows.Media.Animation;

namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for NestMessageCenter.xaml
    /// </summary>
    public partial class NestMessageCenter : UserControl
    {
        public NestMessageCenter()
        {
            InitializeComponent();
        }
    }
}
