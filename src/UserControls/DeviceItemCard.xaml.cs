/*
 * Code-behind for a WPF user control without logic of its own; its constructor only builds the
 * XAML-declared layout.
 */
using MahApps.Metro.IconPacks;

using System.Windows;
using System.Windows.Controls;

namespace IDEA.TestExecutive.App.UserControls
{
    /// <summary>
    /// Interaction logic for DeviceItemCard.xaml
    /// </summary>
    public partial class DeviceItemCard : UserControl
    {
        public DeviceItemCard()
        {
            InitializeComponent();
        }
    }
}
