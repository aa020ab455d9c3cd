/*
 * Code-behind that only loads the view's markup in its constructor and holds no logic or state.
 */
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for ChannelCorrelationView.xaml
    /// </summary>
    public partial class ChannelCorrelationView : UserControl
    {
        public ChannelCorrelationView()
        {
            InitializeComponent();
        }
    }
}
