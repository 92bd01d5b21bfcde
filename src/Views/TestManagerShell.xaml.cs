/*
 * Shows a layout chosen by a user-interface version. A dependency property maps each version to a
 * markup resource dictionary and a template key, and changing it reloads that dictionary and swaps
 * the host's content template. The constructor loads the 2024 layout directly, since the
 * property's default value never raises the change callback. The control also restores the sidebar
 * expander's state from the shared settings manager and saves it back.
 */
using IDEA.Settings.Manager;
using IDEA.TestExecutive.App.Services;
using MahApps.Metro.Controls;

namespace IDEA.TestExecutive.App.Views
{
    /// <summary>
    /// Interaction logic for TestManagerShell.xaml
    /// </summary>
    public partial class TestManagerShell : UserControl
    {
        /// <summary>
        /// Validation rejects any value that is not a UserInterfaceVersion. A change passes the new
        /// value to LoadTheme.
        /// </summary>
        public static readonly DependencyProperty UserInterfaceVersionProperty = DependencyProperty.Register(
            "UserInterfaceVersion", typeof(UserInterfaceVersion), typeof(TestManagerShell),
            new FrameworkPropertyMetadata(UserInterfaceVersion.UIVersion2024, OnUserInterfaceVersionChanged), ValidateUserInterfaceProperty);

        private LoginService? LoginService;

        /// <summary>
        /// Each version pairs the markup file to load with the key of the DataTemplate inside it. A
        /// version missing here makes LoadTheme throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<UserInterfaceVersion, ResourceInformation> UserInterfaces = new Dictionary<UserInterfaceVersion, ResourceInformation>
            {
                {UserInterfaceVersion.UIVersion2022, new("UserInterface2022.xaml", "UserInterfaceV2022")},
                {UserInterfaceVersion.UIVersion2024, new("UserInterface2024.xaml", "UserInterfaceV2024")},
                {UserInterfaceVersion.UIVersion2026, new("UserInterface2026.xaml", "UserInterfaceV2026")}
            };

        #region DPs

        private static void OnUserInterfaceVersionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TestManagerShell target)
            {
                return;
            }

            target.LoadTheme((UserInterfaceVersion)e.NewValue);
        }

        private static bool ValidateUserInterfaceProperty(object value)
        {
            return value is UserInterfaceVersion;
        }

        #endregion

        private record ResourceInformation(string XamlFilename, string ResourceKey);

        public UserInterfaceVersion UserInterfaceVersion
        {
            get => (UserInterfaceVersion)GetValue(UserInterfaceVersionProperty);
            set => SetValue(UserInterfaceVersionProperty, value);
        }

        public TestManagerShell()
        {
            InitializeComponent();
            // MUST default to 2024.
            LoadTheme(UserInterfaceVersion.UIVersion2024);
        }

        /// <summary>Shows the version's layout; its resources (the nest status view) serve the views inside.</summary>
        public void LoadTheme(UserInterfaceVersion version)
        {
            var layout = UserInterfaces[version];
            var resources = new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/IDEA.TestExecutive.App;component/Views/{layout.XamlFilename}")
            };
            // Clearing first leaves only the chosen version's dictionary merged, so switching from
            // 2024 to 2026 drops the 2024 resources.
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(resources);
            // The template is read from the dictionary just built. If the key names something
            // other than a DataTemplate, the cast throws.
            LayoutHost.ContentTemplate = (DataTemplate)resources[layout.ResourceKey];
        }

        private void UserControl_Loaded(object? sender, RoutedEventArgs e)
        {
            SidebarExpander.IsExpanded = SettingsManager.Instance.GetAppSideBarExpanded();
            SidebarExpander.ExpandedWidth = 350;
        }

        private void SidebarExpander_ExpandedOrCollapsed(object sender, RoutedEventArgs e)
        {
            // Any exception from storing or saving the state is logged and not rethrown, so a
            // settings error never escapes the expander event.
            try
            {

                // Save the settings to disk
                SettingsManager.Instance.SetAppSideBarExpanded(SidebarExpander.IsExpanded);
                SettingsManager.Instance.Save(doNotShowDialog: false);

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to save sidebar expanded state to settings.json");
            }
        }
    }
}
