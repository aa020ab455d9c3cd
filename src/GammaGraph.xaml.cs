/*
 * Draws a gamma curve for the Gamma property. GeneratePoints fills a polyline in the unit square,
 * and it runs when the control loads and again whenever Gamma changes at run time. The curve's
 * colour shows whether gamma differs from the neutral value 1.0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for GammaGraph.xaml
    /// </summary>
    public partial class GammaGraph : UserControl
    {
        public static readonly DependencyProperty GammaProperty =
            DependencyProperty.Register("Gamma", typeof(double), typeof(GammaGraph), new PropertyMetadata(1.0));

        public GammaGraph()
        {
            InitializeComponent();
        }

        public double Gamma
        {
            get { return (double)GetValue(GammaProperty); }
            set { SetValue(GammaProperty, value); }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // In the designer the curve is not rebuilt, which keeps the property code away from
            // design-time rendering.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            if (e.Property.Equals(GammaProperty))
            {
                GeneratePoints();
            }
        }

        private void GeneratePoints()
        {
            double gamma = Gamma;
            // The step sets the number of samples. At 0.05 there are about 20 points, and once the
            // control is wider than 100 pixels, 0.01 gives about 100. Before layout, ActualWidth
            // is 0, so the coarse step is used.
            double dx = 0.05;
            if (this.ActualWidth > 100)
            {
                dx = 0.01;
            }

            PointCollection pc = new PointCollection();
            // Because x builds up by repeated floating-point addition and stops below 1.0, the
            // last sample lies near 1 − dx rather than exactly at 1.
            for (double x = 0.0; x < 1.0; x += dx)
            {
                // The y value is 1 − x^γ, so higher outputs sit nearer the top, since WPF y grows
                // downward. For example, γ = 2 at x = 0.5 gives y = 0.75.
                pc.Add(new Point(x, 1.0 - System.Math.Pow(x, gamma)));
            }

            GammaCurve.Points = pc;

            // An exact comparison works here because the default and the reset values are both
            // exactly 1.0.
            if (gamma == 1.0)
            {
                GammaCurve.Stroke = Brushes.Black;
            }
            else
            {
                GammaCurve.Stroke = Brushes.Red;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            GeneratePoints();
        }
    }
}
