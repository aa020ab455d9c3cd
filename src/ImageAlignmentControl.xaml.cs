/*
 * Code-behind for the image alignment control, whose constructor only builds the XAML-defined
 * content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
	/// Interaction logic for ImageAlignmentControl.xaml
	/// </summary>
    public partial class ImageAlignmentControl : UserControl
    {
        public ImageAlignmentControl()
        {
            this.InitializeComponent();
        }
    }
}
