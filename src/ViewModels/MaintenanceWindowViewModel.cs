/*
 * Gives the maintenance window the maintenance service and a bindable title that starts as the
 * localized maintenance toolbar text.
 */
using IDEA.TestExecutive.App.Properties;
using IDEA.TestExecutive.App.Services;
using Prism.Mvvm;

namespace IDEA.TestExecutive.App.ViewModels;

public class MaintenanceWindowViewModel : BindableBase
{
  public MaintenanceWindowViewModel(MaintenanceService maintenanceService)
  {
    MaintenanceService = maintenanceService;
  }

  public MaintenanceService MaintenanceService { get; set; }

  public string Title
  {
    get => _title;
    set => SetProperty(ref _title, value);
  }

  private string _title = Resource.ToolbarMaintenance;
}
