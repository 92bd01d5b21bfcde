using Serilog;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace IDEA.TestExecutive.App.Startup
{
    /// <summary>
    /// Handlers for generic exception handling within the application.
    /// Logs unhandled exceptions with Serilog and reports them to the user.
    /// </summary>
    public static class GenericAppExceptionHandlers
    {
        /// <summary>
        /// Handles DispatcherUnhandledException - exceptions in the WPF dispatcher thread.
        /// </summary>
        public static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Fatal(e.Exception, "something very bad happened in OnDispatcherUnhandledException()");
            System.Windows.MessageBox.Show(e.Exception.ToString(), "Unhandled Dispatcher Exception");
        }

        /// <summary>
        /// Handles UnobservedTaskException - exceptions from async tasks that were not awaited.
        /// </summary>
        public static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Fatal(e.Exception, "something very bad happened in UnobservedTaskException()");
            System.Windows.MessageBox.Show(e.Exception.ToString(), "Unhandled UnobservedTaskException");
        }

        /// <summary>
        /// Handles general UnhandledException - any other unhandled exceptions in the AppDomain.
        /// </summary>
        public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            Log.Fatal(ex, "General UnhandledException");
            System.Windows.MessageBox.Show(ex.ToString(), "General Unhandled Exception");
        }
    }
}
