/*
 * A user control with no logic of its own beyond loading its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for TileSetTemplatesEditControl.xaml
    /// </summary>
    public partial class TileSetTemplatesEditControl : UserControl
    {
        public TileSetTemplatesEditControl()
        {
            InitializeComponent();
        }
    }
}
