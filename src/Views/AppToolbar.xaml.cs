/*
 * Has only a constructor, which loads the control's markup-defined content through
 * InitializeComponent.
 */
using MahApps.Metro.IconPacks;
using System.Windows.Media.Animation;

namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for AppToolbar.xaml
    /// </summary>
    public partial class AppToolbar : UserControl
    {
        public AppToolbar()
        {
            InitializeComponent();
        }
    }
}
