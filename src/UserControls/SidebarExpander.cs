namespace IDEA.TestExecutive.App.UserControls;

/// <summary>
///     Expander for the shell's sidebar, with the width it takes when expanded.
/// </summary>
public class SidebarExpander : Expander
{
    public static readonly DependencyProperty ExpandedWidthProperty = DependencyProperty.Register(
        nameof(ExpandedWidth), typeof(double), typeof(SidebarExpander), new FrameworkPropertyMetadata(double.NaN));

    public double ExpandedWidth
    {
        get => (double)GetValue(ExpandedWidthProperty);
        set => SetValue(ExpandedWidthProperty, value);
    }
}
