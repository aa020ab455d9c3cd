/*
 * Code-behind for a user control that does nothing beyond loading its XAML-defined content when
 * constructed.
 */
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Views;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for NoLayerControl.xaml
    /// </summary>
    public partial class NoLayerControl : UserControl
    {
        public NoLayerControl()
        {
            InitializeComponent();
        }
    }
}
