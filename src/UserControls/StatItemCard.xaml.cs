/*
 * Displays a statistic as a card with an icon, two labels and a free content slot, all held in
 * dependency properties so XAML can bind and style them. Each CLR property only forwards to
 * GetValue or SetValue on its registered field, and each registration's default value is what the
 * card shows until a binding or setter supplies one.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace IDEA.TestExecutive.App.UserControls
{
    public partial class StatItemCard : UserControl
    {
        // Dependency Properties
        public static readonly DependencyProperty IconKindProperty =
            DependencyProperty.Register(nameof(IconKind), typeof(PackIconCodiconsKind), typeof(StatItemCard),
                new PropertyMetadata((PackIconCodiconsKind)339));

        /// <summary>
        /// Icons render in black unless a brush is set or bound.
        /// </summary>
        public static readonly DependencyProperty IconForegroundProperty =
            DependencyProperty.Register(nameof(IconForeground), typeof(System.Windows.Media.Brush), typeof(StatItemCard),
                new PropertyMetadata(System.Windows.Media.Brushes.Black));

        /// <summary>
        /// Defaults to an empty string, so an unset label reads as empty text rather than null.
        /// </summary>
        public static readonly DependencyProperty Label1Property =
            DependencyProperty.Register(nameof(Label1), typeof(string), typeof(StatItemCard),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Typed as object so a value of any type can be bound; it stays null until set.
        /// </summary>
        public static readonly DependencyProperty Label2Property =
            DependencyProperty.Register(nameof(Label2), typeof(object), typeof(StatItemCard),
                new PropertyMetadata(null));

        public static readonly DependencyProperty Label2IsPercentageProperty =
            DependencyProperty.Register(nameof(Label2IsPercentage), typeof(bool), typeof(StatItemCard),
                new PropertyMetadata(false));

        public static readonly DependencyProperty SlotContentProperty =
            DependencyProperty.Register(nameof(SlotContent), typeof(object), typeof(StatItemCard),
                new PropertyMetadata(null));

        public StatItemCard()
        {
            InitializeComponent();
        }

        // CLR Wrappers
        public PackIconCodiconsKind IconKind
        {
            get => (PackIconCodiconsKind)GetValue(IconKindProperty);
            // WPF bindings and XAML setters call SetValue on the dependency property directly, so
            // logic added to this wrapper would be skipped for them.
            set => SetValue(IconKindProperty, value);
        }

        public System.Windows.Media.Brush IconForeground
        {
            get => (System.Windows.Media.Brush)GetValue(IconForegroundProperty);
            set => SetValue(IconForegroundProperty, value);
        }

        public string Label1
        {
            get => (string)GetValue(Label1Property);
            set => SetValue(Label1Property, value);
        }

        public object Label2
        {
            // No cast is needed because the property is registered with type object.
            get => GetValue(Label2Property);
            set => SetValue(Label2Property, value);
        }

        public bool Label2IsPercentage
        {
            get => (bool)GetValue(Label2IsPercentageProperty);
            set => SetValue(Label2IsPercentageProperty, value);
        }

        public object SlotContent
        {
            get => GetValue(SlotContentProperty);
            set => SetValue(SlotContentProperty, value);
        }
    }
}
