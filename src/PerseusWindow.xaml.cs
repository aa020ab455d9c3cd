using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Windows.Interop;

using WinForms = System.Windows.Forms;

using Controls = System.Windows.Controls;

using Rendario.Applications.Common.Perseus.Dialogs;
using Rendario.Imaging.DisplayClient;
using Rendario.Applications.Common.WpfAnimatedControl;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for PerseusWindow.xaml
    /// </summary>
    public partial class PerseusWindow : Window, IPerseusWindow
    {
    }
}
