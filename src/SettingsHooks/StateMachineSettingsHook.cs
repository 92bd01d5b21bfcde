using IDEA.Hardware.Interfaces;
using IDEA.Settings.Interfaces;

using System;
using System.Threading.Tasks;

namespace IDEA.TestExecutive.App.SettingsHooks
{
    /// <summary>
    /// Handles state machine reinitialization during settings activation/cancellation.
    /// </summary>
    public class StateMachineSettingsHook : IHierarchySettingsHook
    {
        /// <summary>
        /// Performs root level tasks during settings activation/cancellation.
        /// Root level tasks are set to occur prior to any other component's level-specific task.
        /// </summary>
        public int CoverageLevel => int.MaxValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="StateMachineSettingsHook"/> class.
        /// </summary>
        /// <param name="stateMachine">The state machine to manage</param>
        /// <exception cref="ArgumentNullException">If stateMachine is null</exception>
        public StateMachineSettingsHook(IStateMachine stateMachine)
        {
            _stateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
        }

        /// <summary>
        /// Executed when settings are opened.
        /// Disables the state machine before allowing settings changes.
        /// </summary>
        public async Task OnSettingsOpened()
        {
            try
            {
                bool result = await Task.Run(() => _stateMachine.Disable());

                if (!result)
                {
                    Serilog.Log.Error("An error occurred while disabling SM before opening settings.");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Could not disable SM before opening settings.");
            }
        }

        /// <summary>
        /// Executed when settings are canceled.
        /// Reinitializes the state machine to restore original settings.
        /// </summary>
        public async Task OnSettingsCanceled()
        {
            try
            {
                bool smInitResult = await ReinitializeSMAsync();

                if (!smInitResult)
                {
                    Serilog.Log.Error("An error occurred while reinitializing SM after canceling settings.");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Could not reinitialize SM after canceling settings.");
            }
        }

        /// <summary>
        /// Executed when settings are saved.
        /// Reinitializes the state machine to apply new settings.
        /// </summary>
        public async Task OnSettingsSaved()
        {
            try
            {
                bool smInitResult = await ReinitializeSMAsync();

                if (!smInitResult)
                {
                    Serilog.Log.Error("An error occurred while reinitializing SM after saving settings.");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Could not reinitialize SM after saving settings.");
            }
        }

        /// <summary>
        /// Private method to initialize and make ready a state machine.
        /// Shared by both OnSettingsCanceled and OnSettingsSaved to avoid duplication.
        /// </summary>
        /// <returns>True if initialization succeeded, false if an error occurred</returns>
        private async Task<bool> ReinitializeSMAsync()
        {
            return await Task.Run(() => _stateMachine.Initialize() & _stateMachine.Ready());
        }

        public readonly IStateMachine _stateMachine;
    }
}
