/*
 * Code-behind for a user control whose constructor only loads the XAML-defined layout; the class
 * adds no logic or state of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for ImagePropertiesControl.xaml
    /// </summary>
    public partial class ImagePropertiesControl : UserControl
    {
        public ImagePropertiesControl()
        {
            InitializeComponent();
        }
    }
}
