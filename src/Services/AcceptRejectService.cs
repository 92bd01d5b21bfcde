using IDEA.TestExecutive.Core.Interfaces;

using Prism.Commands;
using Prism.Mvvm;


namespace IDEA.TestExecutive.App.Services
{
    /// <summary>
    /// Service for managing Accept (Iterate) / Reject (Fail) user actions.
    /// Allows TestExecutive (subject) to wait on user decision instead of continuous polling.
    /// </summary>
    public class AcceptRejectService : BindableBase, IAcceptRejectService
    {
        /// <summary>
        /// Initializes a new instance of the AcceptRejectService.
        /// </summary>
        public AcceptRejectService()
        {
            Enabled = false;
            Nest = 0;

            // Initialize commands once - they'll be bound in XAML and stay bound
            AcceptCommand = new DelegateCommand(Accept);
            RejectCommand = new DelegateCommand(Reject);
        }

        /// <summary>
        /// Starts the Accept/Reject service for a nest.
        /// Enables service and resets result so dialog can show.
        /// </summary>
        /// <param name="nest">Nest number waiting for Accept/Reject decision</param>
        public void Start(int nest)
        {
            Nest = nest;
            Result = null;  // Clear previous result
            Enabled = true;  // Enable service (signals dialog to show)
        }

        /// <summary>
        /// Resets the service to disabled state.
        /// Called by TestExecutive after receiving Accept/Reject result.
        /// </summary>
        public void Reset()
        {
            Result = null;
            Enabled = false;  // Signals dialog to hide
        }

        /// <summary>
        /// Called by user clicking "Iterate" button.
        /// Sets result to true, signaling TestExecutive to iterate the test.
        /// Thread-safe.
        /// </summary>
        public void Accept()
        {
            lock (_lockResult)
            {
                Result = true;
            }
        }

        /// <summary>
        /// Called by user clicking "Fail" button.
        /// Sets result to false, signaling TestExecutive to mark test failed.
        /// Thread-safe.
        /// </summary>
        public void Reject()
        {
            lock (_lockResult)
            {
                Result = false;
            }
        }

        /// <summary>
        /// Enables Accept/Reject service and shows dialog.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set => SetProperty(ref _enabled, value);
        }

        /// <summary>
        /// Gets or sets the result of an Accept/Reject operation.
        /// true = Accept (iterate test)
        /// false = Reject (fail test)
        /// null = Pending (waiting for user decision)
        /// </summary>
        public bool? Result
        {
            get => _result;
            set => SetProperty(ref _result, value);
        }

        /// <summary>
        /// Gets or sets the nest number that is waiting for Accept/Reject decision.
        /// </summary>
        public int Nest
        {
            get => _nest;
            set => SetProperty(ref _nest, value);
        }

        /// <summary>
        /// Gets the DelegateCommand bound to Accept button in UI.
        /// </summary>
        public DelegateCommand AcceptCommand { get; set; }

        /// <summary>
        /// Gets the DelegateCommand bound to Reject button in UI.
        /// </summary>
        public DelegateCommand RejectCommand { get; set; }


        private readonly object _lockResult = new object();
        private bool _enabled;
        private bool? _result;
        private int _nest;
    }
}
