/*
 * Maps a UserInterfaceVersion value to its template. Items that are not that enum, and enum values
 * without a mapping, fall back to the base DataTemplateSelector result.
 */
using System.Windows;
using System.Windows.Controls;
using IDEA.TestExecutive.App.Views;

namespace IDEA.TestExecutive.App.TemplateSelectors;

public class UserInterfaceVersionTemplateSelector : DataTemplateSelector
{
  public DataTemplate UIVersion2022 { get; set; }
  public DataTemplate UIVersion2024 { get; set; }

  public override DataTemplate SelectTemplate(object item, DependencyObject container)
  {
    if (item is not UserInterfaceVersion userInterfaceVersion)
    {
      return base.SelectTemplate(item, container);
    }

    return userInterfaceVersion switch
    {
      UserInterfaceVersion.UIVersion2022 => UIVersion2022,
      UserInterfaceVersion.UIVersion2024 => UIVersion2024,
      _ => base.SelectTemplate(item, container),
    };
  }
}
