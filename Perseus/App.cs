using System;
using System.Windows;

using Rendario.Applications.Perseus.Views;

using SplashScreen = Rendario.Applications.Perseus.Views.SplashScreen;

namespace Rendario.Applications.Perseus
{
    /// <summary>
    /// The program's start: shows the splash screen while the main window is made, then runs
    /// with the main window.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            App app = new App();
            SplashScreen splash = new SplashScreen();
            splash.Show();

            PerseusWindow window = new PerseusWindow { Title = "Perseus" };
            app.MainWindow = window;
            window.Show();
            splash.Close();

            app.Run(window);
        }
    }
}
