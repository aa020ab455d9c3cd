/*
 * Control that, once loaded, fixes its Width to the width layout first gave it. After that, parent
 * resizes no longer stretch it.
 */
using System.Windows.Controls;
using System.Windows;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for HistogramSliderControl.xaml
    /// </summary>
    public partial class HistogramSliderControl : UserControl
    {
        public HistogramSliderControl()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Copying ActualWidth into Width turns the measured width into a fixed one.
            this.Width = this.ActualWidth;
        }
    }
}
