/*
 * Keeps two tree views scrolled together. When either one scrolls, the handler finds the scroll
 * viewer inside the other tree and copies the new vertical and horizontal offsets to it.
 */
using MahApps.Metro.Controls;

namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for NestScript.xaml
    /// </summary>
    public partial class NestScript : UserControl
    {
        public NestScript()
        {
            InitializeComponent();
        }

        private void TreeView_ScrollChanged(Object sender, ScrollChangedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            // Scrolling TVScript moves TVDebug's viewer, and any other sender moves TVScript's
            // viewer. The result is null if no ScrollViewer is found in the tree.
            ScrollViewer? other = (sender == this.TVScript) ?
                TreeHelper.FindChild<ScrollViewer>(this.TVDebug, null) :
                TreeHelper.FindChild<ScrollViewer>(this.TVScript, null);

            if (other == null)
            {
                return;
            }

            other.ScrollToVerticalOffset(e.VerticalOffset);
            other.ScrollToHorizontalOffset(e.HorizontalOffset);
        }
    }
}
