/*
 * Gamma input control whose Gamma property binds two-way by default and pushes every change to its
 * source at once. A button resets Gamma to DefaultGamma, which a host can set to any neutral value
 * it chooses.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for GammaSlider.xaml
    /// </summary>
    public partial class GammaSlider : UserControl
    {
        /// <summary>
        /// With BindsTwoWayByDefault and a PropertyChanged trigger, a plain {Binding} on Gamma
        /// writes each slider movement straight back to the bound source.
        /// </summary>
        public static readonly DependencyProperty GammaProperty =
            DependencyProperty.Register("Gamma", typeof(double), typeof(GammaSlider), new FrameworkPropertyMetadata() { DefaultValue = 1.0, BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        public static readonly DependencyProperty DefaultGammaProperty =
            DependencyProperty.Register("DefaultGamma", typeof(double), typeof(GammaSlider), new UIPropertyMetadata(1.0));

        public GammaSlider()
        {
            InitializeComponent();
        }

        public double Gamma
        {
            get { return (double)GetValue(GammaProperty); }
            set { SetValue(GammaProperty, value); }
        }

        public double DefaultGamma
        {
            get { return (double)GetValue(DefaultGammaProperty); }
            set { SetValue(DefaultGammaProperty, value); }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Assigning through the property system also updates any two-way bound source.
            Gamma = DefaultGamma;
        }
    }
}
