/*
 * Chooses PassedTemplate or FailedTemplate for a bool item, and UnknownTemplate for anything else,
 * including null.
 */
using System.Windows;
using System.Windows.Controls;

namespace IDEA.TestExecutive.App.TemplateSelectors;

public class IsPassedTemplateSelector : DataTemplateSelector
{
  public DataTemplate PassedTemplate { get; set; }
  public DataTemplate FailedTemplate { get; set; }
  public DataTemplate UnknownTemplate { get; set; }

  public override DataTemplate SelectTemplate(object item, DependencyObject container)
  {
    if (item is bool isPassed)
    {
      return isPassed ? PassedTemplate : FailedTemplate;
    }
    return UnknownTemplate;
  }
}
