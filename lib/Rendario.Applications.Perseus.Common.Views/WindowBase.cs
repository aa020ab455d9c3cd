using System.Windows;

namespace Rendario.Applications.Perseus.Common.Views
{
    /// <summary>
    /// The base of the program's dialogs and notification windows: centred on the window that
    /// owns it, or on the screen, without a taskbar entry of its own.
    /// </summary>
    public class WindowBase : Window
    {
        public WindowBase()
        {
            this.Owner = Application.Current != null && Application.Current.MainWindow != this ? Application.Current.MainWindow : null;
            this.WindowStartupLocation = this.Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            this.ShowInTaskbar = this.Owner == null;
            this.SizeToContent = SizeToContent.WidthAndHeight;
        }
    }
}

namespace Rendario.Applications.Perseus.Common.Views.Interfaces
{
    internal static class NamespaceMarker
    {
    }
}
