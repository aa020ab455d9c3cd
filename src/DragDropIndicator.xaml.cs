using System.Windows.Controls;


namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for DragDropIndicator.xaml
    /// </summary>
    public partial class DragDropIndicator : Canvas
    {
        /// <summary>
        /// The indicator derives from Canvas, so its content is placed by absolute coordinates.
        /// </summary>
        public DragDropIndicator()
        {
            InitializeComponent();
        }
    }
}
