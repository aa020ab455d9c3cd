/*
 * Control whose OK handler closes the window that hosts it. It has no other logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for CreateTileSetTemplateControl.xaml
    /// </summary>
    public partial class CreateTileSetTemplateControl : UserControl
    {
        public CreateTileSetTemplateControl()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // The control must be hosted in a Window. Otherwise GetWindow gives null and Close
            // throws.
            Window window = Window.GetWindow(this);
            window.Close();
        }
    }
}
