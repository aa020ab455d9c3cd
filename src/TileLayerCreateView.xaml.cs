/*
 * User control that reports completion. Its button click raises ViewDone with the control as
 * sender and empty arguments, so the host can react.
 */
using System;

using System.Windows;
using System.Windows.Controls;


namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for TileLayerCreateView.xaml
    /// </summary>
    public partial class TileLayerCreateView : UserControl
    {
        public TileLayerCreateView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OnViewDone();
        }

        private void OnViewDone()
        {
            // Without subscribers, the click does nothing.
            if(ViewDone != null)
            {
                ViewDone(this, EventArgs.Empty);
            }
        }
        public event EventHandler ViewDone;
    }
}
