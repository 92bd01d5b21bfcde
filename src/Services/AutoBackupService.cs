using Prism.Mvvm;

using System.Threading.Tasks;

namespace IDEA.TestExecutive.App.Services
{
    /// <summary>
    /// Service intended for automatic backups.
    /// </summary>
    internal class AutoBackupService : BindableBase, IAutoBackupService
    {
        /// <summary>
        /// Initializes a <see cref="AutoBackupService"/>.
        /// </summary>
        public AutoBackupService()
        {

        }

        /// <summary>
        /// Waits one second; no backup is performed.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task DoWork()
        {
            await Task.Delay(1000);
        }
    }
}
