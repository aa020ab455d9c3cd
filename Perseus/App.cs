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
    /// window with the tile viewer are made, then runs with the main window. The application is
    /// itself the application service that services ask the container for.
    /// </summary>
    public class App : Application, IApplicationService
    {
        public ServiceContainer ServiceContainer { get; private set; }

        public PluginContainer PluginContainer { get; private set; }

        public ImagePyramidProvider ImagePyramidProvider { get; private set; }

        public PerseusProject Project { get; private set; }

        [STAThread]
        public static void Main()
        {
            App app = new App();
            SplashScreen splash = new SplashScreen();
            splash.Show();

            app.ServiceContainer = new ServiceContainer();
            app.ServiceContainer.Register<ILayerLockService>(new LayerLockService());
            app.ServiceContainer.Register<IConfigurationManager>(new ConfigurationManager());
            app.ServiceContainer.Register<ILicenseManager>(new Rendario.Licensing.LicenseManager());
            app.ServiceContainer.Register<IApplicationService>(app);
            app.ServiceContainer.Register(new ViewerObjectsService());
            app.PluginContainer = new PluginContainer();
            app.ImagePyramidProvider = new ImagePyramidProvider();
            app.Project = new PerseusProject();

            ViewerControl viewer = new ViewerControl
            {
                ServiceContainer = app.ServiceContainer,
                PluginContainer = app.PluginContainer,
                ImagePyramidProvider = app.ImagePyramidProvider,
                ProjectData = app.Project,
                Data = app.Project.Layers,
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
