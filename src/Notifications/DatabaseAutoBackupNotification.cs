/*
 * Runs an automatic database backup at the start of testing when the configured month interval has
 * passed since the last one. OnAllNestsStarting and OnNestStarting both call
 * ExecuteDatabaseCleanup. That method asks IsBackupNeeded, shows an indeterminate progress dialog,
 * backs up and deletes earlier test runs on a worker thread, and records the finish time in a JSON
 * file. The time is also kept in _lastDate, which is read from the file at most once and replaced
 * after each successful backup, so later checks use the in-memory value. The two finish handlers
 * do nothing.
 */
using IDEA.CommonModels.Database;
using IDEA.CommonModels.Interfaces.Tests;
using IDEA.CommonModels.Models;
using IDEA.Settings;
using IDEA.Settings.Database;
using IDEA.TestExecutive.App.Services;
using IDEA.TestExecutive.App.Utilities;
using IDEA.TestRuns.DB;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using IDEA.UI.Wpf.Services;
using System.Security.Cryptography;

namespace IDEA.TestExecutive.App.Notifications
{
    public class DatabaseAutoBackupNotification : ITestNotification
    {
        #region Private Fields

        /// <summary>
        /// Dialog context handed to ShowProgressAsync; the dialog coordinator uses it to find where
        /// the progress dialog is shown.
        /// </summary>
        private readonly object _context;

        public readonly IDialogCoordinator _dialogCoordinator;

        /// <summary>
        /// JSON file under the application data path holding the time of the last successful
        /// backup; if it is absent, a backup is due.
        /// </summary>
        private readonly string _cachePath;

        /// <summary>
        /// Count of one, so OnNestStarting calls run their check-and-backup one at a time.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;

        /// <summary>
        /// Null until the cache file is first read or a backup completes.
        /// </summary>
        private NotificationDateContainer _lastDate;

        #endregion Private Fields

        #region Constructors

        public DatabaseAutoBackupNotification(object context, IDialogCoordinator dialogCoordinator)
        {
            _context = context;
            _dialogCoordinator = dialogCoordinator;
            _cachePath = AppDataPath.GetFilename("backup.json");
            _semaphore = new SemaphoreSlim(1);
            _lastDate = null;
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Occurs just as before all test nests begin testing.
        /// </summary>
        /// <remarks>
        /// Marked as async so that the handling code can have <see cref="ITestNotification"/>
        /// synchronous, it gets a Task instead of void.
        /// </remarks>
        public async Task OnAllNestsStarting(TestCancelEventArgs cancelEvent)
        {
            await ExecuteDatabaseCleanup();
        }

        /// <summary>
        /// Occurs just before a single test nest begins testing.
        /// </summary>
        /// <remarks>
        /// Marked as async so that the handling code can have <see cref="ITestNotification"/>
        /// synchronous, it gets a Task instead of void.
        /// </remarks>
        public async Task OnNestStarting(int nest, TestCancelEventArgs cancelEvent)
        {
            // Several nests may start together. Waiting here keeps a second call from checking
            // before the first has stored its new date, so only one of them backs up.
            await _semaphore.WaitAsync();
            try
            {
                await ExecuteDatabaseCleanup();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Occurs after all test nests finish testing.
        /// </summary>
        public Task OnAllNestsFinished(bool globalResult)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Occurs after a single test nest finishes testing.
        /// </summary>
        public Task OnNestFinished(int nest, bool result)
        {
            return Task.CompletedTask;
        }

        #endregion Public Methods

        #region Private Methods
        private static NotificationDateContainer ReadJsonFile(string filePath)
        {
            string json = File.ReadAllText(filePath);
            return JsonConvert.DeserializeObject<NotificationDateContainer>(json);
        }

        private DateTime GetLatestWriteDate()
        {
            // The file is read only while _lastDate is null. If the JSON deserializes to null, the
            // next line throws, and IsBackupNeeded turns that into a due backup.
            _lastDate ??= ReadJsonFile(_cachePath);
            return _lastDate.DateTime;
        }

        private bool IsBackupNeeded()
        {
            // A disabled setting wins over everything; a missing record file then forces a backup
            // before the interval is even read.
            if (!SettingsManager.Instance.ResultsBackupSettings.Enabled) return false;
            if (!File.Exists(_cachePath)) return true;

            int monthInterval = SettingsManager.Instance.ResultsBackupSettings.MonthInterval;

            if(monthInterval <= 0)
            {
                Log.Warning("Backup month interval is set is {BackupIntervalInMonths}, no backup will be performed.", monthInterval);
                return false;
            }

            try
            {
                DateTime lastModified = GetLatestWriteDate();
                // With MonthInterval 3, a backup recorded two months ago lies after the cutoff, so
                // none runs. One recorded three months and a day ago lies on or before the cutoff,
                // so a backup runs.
                DateTime cutoff = DateTime.Now.AddMonths(-monthInterval);

                //Check to see if it is time to try it again
                return cutoff >= lastModified;
            }catch(Exception ex)
            {
                // An unreadable backup record counts as none, as a missing file does.
                Log.Error(ex, "something broke");
                return true;
            }
        }

        private static string CreateFilename()
        {
            DateTime date = DateTime.Now;
            // MMM writes the current culture's abbreviated month name and hh the hour on a 12-hour
            // clock.
            return $"DB_BAK_{date:yyyy-MMM-dd_hh_mm_ss}.sql";
        }

        private async Task ExecuteDatabaseCleanup()
        {
            // Returning here skips the dialog, the stopwatch and the final log line, so a skipped
            // backup leaves no trace.
            if (!IsBackupNeeded()) return;
            string folder = SettingsManager.Instance.ResultsBackupSettings.Path;
            string filename = CreateFilename();
            string fullPath = Path.Combine(folder,filename);
            
            Log.Debug("Starting automatic backup in progress to path: \"{Path}\"", fullPath);
            ProgressDialogController controller = null;

            var sw = Stopwatch.StartNew();
            try
            {
                controller = await _dialogCoordinator.ShowProgressAsync(_context,
                    Properties.Resource.AutoBackup, Properties.Resource.AutoBackupDescription);
                controller.SetIndeterminate();

                DockerDatabaseConnectionData connData = DatabaseConnectionsManager.Instance.GetDockerConnectionData(TestRunDbContext.ConnSettingNameStr);

                // The blocking backup runs off the calling thread so the dialog stays responsive.
                // The new date is kept and written only after it returns without throwing, so a
                // failed backup keeps the old record and is tried again at the next nest start.
                await Task.Run(() => TestRunSqlUtilities.BackupAndDeletePreviousTestRuns(connData, fullPath));
                
                _lastDate = new NotificationDateContainer()
                {
                    DateTime = DateTime.Now,
                };
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(_lastDate, Newtonsoft.Json.Formatting.Indented);
                await File.WriteAllTextAsync(_cachePath, json);
            }
            catch (Exception ex)
            {
                // Failures in the dialog, connection lookup, backup or file write are logged and
                // swallowed, so testing goes on.
                Log.Error(ex, "error in {Here}", nameof(DatabaseAutoBackupNotification));
            }
            finally
            {
                // controller stays null when ShowProgressAsync itself threw.
                if (controller != null)
                {
                    await controller.CloseAsync();
                }
                sw.Stop();
            }
            // Also reached after a swallowed failure, so the time is logged either way.
            Log.Information("Automatic backup finished in {Time}ms", sw.ElapsedMilliseconds);
        }

        #endregion Private Methods
    }
}
