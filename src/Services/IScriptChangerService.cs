using IDEA.CommonModels.Interfaces.Tests;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.DB;
using System.Threading.Tasks;
namespace IDEA.TestExecutive.App.Services
{
    public interface IScriptChangerService : ITestNotification
    {
        /// <summary>Last scanned barcode</summary>
        ScriptChangerResult? LatestScan { get; }
        /// <summary>Configures tester on app startup</summary>
        /// <returns>Task</returns>
        Task ConfigureTesterOnStartup();
        /// <summary>Configures tester when the user changes the model</summary>
        /// <returns>Task</returns>
        Task ConfigureTesterOnModelChanged();
        /// <summary>Sets the current script object</summary>
        /// <param name="script">Current script</param>
        void SetCurrentScript(Script script);
        /// <summary>Sets last barcode reader state machine ready</summary>
        void StateMachineReady();

        /// <summary>Clears scan and panel state from an abandoned execution.</summary>
        void ClearPendingScans() { }

        /// <summary>Whether this changer provides a required frozen panel for a nest.</summary>
        bool RequiresPanelScan(int nest) => false;
    }
}
