using System;
using System.Windows;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Services;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.Views;

using SplashScreen = Rendario.Applications.Perseus.Views.SplashScreen;

namespace Rendario.Applications.Perseus
{
    /// <summary>
    /// The program's start: shows the splash screen while the services, the project and the main
    /// window with the tile viewer are made, then runs with the main window.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            App app = new App();
            SplashScreen splash = new SplashScreen();
            splash.Show();

            ServiceContainer serviceContainer = new ServiceContainer();
            serviceContainer.Register<ILayerLockService>(new LayerLockService());
            serviceContainer.Register<IConfigurationManager>(new ConfigurationManager());
            serviceContainer.Register<ILicenseManager>(new Rendario.Licensing.LicenseManager());
            serviceContainer.Register(new ViewerObjectsService());
            PerseusProject project = new PerseusProject();

            ViewerControl viewer = new ViewerControl
            {
                ServiceContainer = serviceContainer,
                PluginContainer = new PluginContainer(),
                ImagePyramidProvider = new ImagePyramidProvider(),
                ProjectData = project,
                Data = project.Layers,
                CurrentTool = ViewerTool.MouseNavigation
            };
            PerseusWindow window = new PerseusWindow { Title = "Perseus", Content = viewer };
            app.MainWindow = window;
            // The viewer sets its first view while its display is still 0 x 0; once the window is
            // laid out, the stage origin is centred in it.
            window.Loaded += (sender, e) => viewer.CenterOn(FovRectangle.Empty);
            window.Show();
            splash.Close();

            app.Run(window);
        }
    }
}
