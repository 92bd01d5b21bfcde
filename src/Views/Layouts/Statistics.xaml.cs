namespace IDEA.TestExecutive.App.Views.Layouts;

/// <summary>Pass/fail counts of this station (StatisticsViewModel).</summary>
public partial class Statistics : UserControl
{
    public Statistics()
    {
        InitializeComponent();
    }
}
