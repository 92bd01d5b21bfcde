using IDEA.TestExecutive.App.Services;
using Prism.Mvvm;

namespace IDEA.TestExecutive.App.ViewModels
{
    /// <summary>
    /// A dummy class
    /// The actual viewmodel is <see cref="LogService"/>.
    /// This is because the <see cref="LogService"/> needs to capture log outputs throughout the app lifecycle.
    /// </summary>
    public class LogOutputViewModel : BindableBase
    {
    }
}
