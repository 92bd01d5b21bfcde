/*
 * Backs a toolbar that starts external tools: a script editor, a vision editor and a test run
 * explorer, each at a path read from SettingsManager. Both editor commands check the shared IsBusy
 * flag through CanExecute. Each editor launch holds IsBusy for five seconds when its tool was not
 * already running. The script editor opens on the script currently loaded in a TestManagerService
 * passed as the command parameter. CustomItems holds extra toolbar entries that callers add and
 * remove.
 */
using IDEA.Settings.Manager;
using IDEA.TestExecutive.Core.Services;
using IDEA.UI.Wpf.Models;
using Prism.Commands;
using Prism.Mvvm;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace IDEA.TestExecutive.App.Services
{
    public class SimpleToolbarService : BindableBase
    {
        private ObservableCollection<ToolbarItemModel> _customItems;
        private bool _isbusy;
        /// <summary>
        /// Process names without an extension, the form GetProcessesByName matches. They are used
        /// only to detect an instance that is already running.
        /// </summary>
        private const string ScriptEditorProcessName = "ScriptEditor";
        private const string VisionEditorProcessName = "VisionEditor";

        public ObservableCollection<ToolbarItemModel> CustomItems
        {
            get => _customItems;
            private set => SetProperty(ref _customItems, value);
        }

        public bool IsBusy
        {
            get => _isbusy;
            set => SetProperty(ref _isbusy, value);
        }

        #region Props
        public DelegateCommand<object> OpenScriptEditorCommand { get; set; }
        public DelegateCommand<object> OpenVisionEditorCommand { get; set; }
        public DelegateCommand OpenExplorerCommand { get; set; }
        #endregion

        public SimpleToolbarService()
        {
            CustomItems = new ObservableCollection<ToolbarItemModel>();
            OpenScriptEditorCommand = new DelegateCommand<object>(OpenScriptEditor, CanExecute);
            OpenVisionEditorCommand = new DelegateCommand<object>(OpenVisionEditor, CanExecute);
            OpenExplorerCommand = new DelegateCommand(OpenExplorer);
        }

        /// <summary>
        /// Shared by both editor commands. Each command re-queries it only when
        /// RaiseCanExecuteChanged is called on that command.
        /// </summary>
        private bool CanExecute(object arg)
        {
            return !IsBusy;
        }

        /// <summary>
        /// If the parameter is not a TestManagerService, the command does nothing and IsBusy stays
        /// unset.
        /// </summary>
        private async void OpenScriptEditor(object obj)
        {
            if (!(obj is TestManagerService testManagerService)) return;

            try
            {
                bool isAlreadyOpened = false;

                // A new process is started either way. This count only decides whether to wait
                // five seconds below.
                Process[] running = Process.GetProcessesByName(ScriptEditorProcessName);
                int processesCount = running.Length;
                foreach (Process runningProcess in running) runningProcess.Dispose();
                if (processesCount > 0)
                {
                    Log.Verbose("Script Editor already opened");
                    isAlreadyOpened = true;
                }
                
                IsBusy = true;
                // Raised right after IsBusy is set so bound controls re-query CanExecute while the
                // launch is in progress.
                OpenScriptEditorCommand.RaiseCanExecuteChanged();
                OpenVisionEditorCommand.RaiseCanExecuteChanged();
                
                int? id = testManagerService.LoadedScript?.Id;
                using Process process = new Process();
                
                process.StartInfo.FileName = SettingsManager.Instance.ScriptEditorPath;
                Log.Verbose("Opening script editor at path: {Path}", process.StartInfo.FileName);
                
                // With no loaded script the editor starts with no arguments. Example: script id 42
                // gives "open --id 42 --doc-type ScriptDocument --ignore-all".
                if (id.HasValue)
                {
                    var sb = new StringBuilder();
                    sb.Append("open ");
                    sb.Append("--id");
                    sb.Append(' ');
                    sb.Append(id.Value);
                    sb.Append(' ');
                    sb.Append("--doc-type ScriptDocument");
                    
                    sb.Append(' ');
                    sb.Append("--ignore-all");
                    
                    Log.Verbose("args: {Args}", sb.ToString());
                    
                    process.StartInfo.Arguments = sb.ToString();
                }
                
                process.Start();
                Log.Verbose("Process was started");

                // When the editor was not already running, the method waits five seconds before
                // reaching finally, so IsBusy stays true for that time.
                if (!isAlreadyOpened) await Task.Delay(5000);
                OpenScriptEditorCommand.RaiseCanExecuteChanged();

            }
            catch (Exception e)
            {
                Log.Error(e, "unable to open script editor");
            }
            finally
            {
                // Cleared in finally so IsBusy is reset whether the launch succeeds or throws.
                IsBusy = false;
                OpenScriptEditorCommand.RaiseCanExecuteChanged();
                OpenVisionEditorCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Starts a new explorer process on every call, with no busy flag or running-instance
        /// check.
        /// </summary>
        private void OpenExplorer()
        {
            try
            {
                using Process process = new Process();
                process.StartInfo.FileName = SettingsManager.Instance.TestRunExplorerPath;
                Log.Verbose("Opening explorer at path: {Path}", process.StartInfo.FileName);
                
                process.Start();
                Log.Verbose("Process was started");
            }
            catch (Exception e)
            {
                Log.Error(e, "unable to open explorer");
            }
        }

        /// <summary>
        /// Unlike the script editor, this takes no parameter and sets IsBusy before the try. The
        /// running-instance check only decides whether to wait five seconds, as in
        /// OpenScriptEditor.
        /// </summary>
        private async void OpenVisionEditor(object obj)
        {
            IsBusy = true;
            OpenVisionEditorCommand.RaiseCanExecuteChanged();
            OpenScriptEditorCommand.RaiseCanExecuteChanged();

            try
            {
                Process[] running = Process.GetProcessesByName(VisionEditorProcessName);
                bool isAlreadyOpened = running.Length > 0;
                foreach (Process runningProcess in running) runningProcess.Dispose();
                
                using Process process = new Process();
                
                process.StartInfo.FileName = SettingsManager.Instance.VisionEditorPath;
                Log.Verbose("Opening vision editor at path: {Path}", process.StartInfo.FileName);
                
                process.Start();
                Log.Verbose("Process was started");

                if (!isAlreadyOpened) await Task.Delay(5000);
                OpenVisionEditorCommand.RaiseCanExecuteChanged();
            }
            catch (Exception e)
            {
                Log.Error(e, "unable to open vision editor");
            }
            finally
            {
                IsBusy = false;
                OpenVisionEditorCommand.RaiseCanExecuteChanged();
                OpenScriptEditorCommand.RaiseCanExecuteChanged();
            }
        }

        public void AddItem(ToolbarItemModel model)
        {
            // Null is rejected with ArgumentNullException. Duplicates are accepted because
            // ObservableCollection does not check for them.
            if (model == null) throw new ArgumentNullException(nameof(model));
            
            CustomItems.Add(model);
        }

        public void RemoveItem(ToolbarItemModel toRemove)
        {
            if (toRemove == null) throw new ArgumentNullException(nameof(toRemove));

            // Removes only the first entry equal to toRemove. An entry that is not in the
            // collection is ignored.
            CustomItems.Remove(toRemove);
        }
    }
}
