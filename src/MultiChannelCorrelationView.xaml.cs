/*
 * Hosts its XAML only; the constructor loads it, and the class adds no behavior.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Rendario.Applications.Perseus.Views
{
    public partial class MultiChannelCorrelationView : UserControl
    {
        public MultiChannelCorrelationView()
        {
            InitializeComponent();
        }
    }
}
