using Serilog;

using System;
using System.Windows;

namespace IDEA.TestExecutive.App.Startup
{
    /// <summary>
    /// Helps to manage displaying and closing splash screen on app startup.
    /// </summary>
    public class SplashHelper
    {
        /// <summary>
        /// Show the splash screen.
        /// </summary>
        public static void Show(string filename = "SplashScreen.png")
        {
            try
            {
                SplashScreen = new SplashScreen(filename);
                SplashScreen.Show(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "unable to load splashscreen");
            }
        }

        /// <summary>
        /// Close the splash screen.
        /// </summary>
        public static void Close()
        {
            SplashScreen?.Close(TimeSpan.FromMilliseconds(500));
        }


        private static SplashScreen? SplashScreen;
    }
}
