/*
 * Code-behind for a WPF user control; its constructor builds the element tree declared in the
 * matching XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Rendario.Applications.Perseus.Base.ViewModels;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for FiducialListView.xaml
    /// </summary>
    public partial class FiducialListView : UserControl
    {
        public FiducialListView()
        {
            // Must run before any element named in the XAML is used, since this call creates those
            // elements.
            InitializeComponent();
        }

        private void FiducialControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
