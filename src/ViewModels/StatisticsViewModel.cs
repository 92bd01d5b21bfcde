/*
 * Exposes the statistics and login services to the view and offers a command that erases the local
 * statistics only after the user confirms in a Yes/No dialog.
 */
using Prism.Commands;
using Prism.Mvvm;
using IDEA.TestExecutive.App.Services;
using System;
using MahApps.Metro.Controls.Dialogs;
using IDEA.TestExecutive.App.Properties;
using Serilog;

namespace IDEA.TestExecutive.App.ViewModels
{
    /// <summary>
    /// Display locally stored test statistics data
    /// </summary>
    public class StatisticsViewModel : BindableBase
    {

        public StatisticsService StatisticsService { get; }
        private LoginService _loginService;
        public LoginService LoginService { get => _loginService; set => SetProperty(ref _loginService, value); }
        public DelegateCommand ClearStatisticsCommand { get; set; }
        public StatisticsViewModel(StatisticsService statisticsService, LoginService loginService)
        {
            StatisticsService = statisticsService;
            LoginService = loginService;
            ClearStatisticsCommand = new DelegateCommand(ClearStats);
        }

        /// <summary>
        /// Declared async void so the command's synchronous action can await the dialog; no caller
        /// receives the task or its exceptions.
        /// </summary>
        private async void ClearStats()
        {
            // Any result other than Affirmative, including a dismissed dialog, returns without
            // touching the stored statistics.
            if (await DialogCoordinator.Instance.ShowMessageAsync(this, Resource.EraseLocalStatsTitle, Resource.EraseLocalStatsMessage, MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings() { AffirmativeButtonText = Resource.ToggleSwitchYes, NegativeButtonText = Resource.ToggleSwitchNo }) != MessageDialogResult.Affirmative)
                return;
            Log.Verbose("Clearing local statistics");
            StatisticsService.ClearStatistics();
        }

    }

}
