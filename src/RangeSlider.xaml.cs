/*
 * Range selector built from two inner sliders, LowerSlider and UpperSlider. Their value-change
 * handlers, attached once the control has loaded, keep lower at or below upper by moving the other
 * thumb. With UseDiscreteValues set, each moved value is first rounded to a whole number. The
 * dependency properties are only declared and wrapped here; no code in this class copies them to
 * or from the inner sliders.
 */
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Views;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for RangeSlider.xaml
    /// </summary>
    public partial class RangeSlider : UserControl
    {

        /// <summary>
        /// Defaults are continuous values, SmallChange 1, Minimum 0, Maximum 1, and both values 0.
        /// </summary>
        public static readonly DependencyProperty UseDiscreteValuesProperty =
            DependencyProperty.Register("UseDiscreteValues", typeof(bool), typeof(RangeSlider),
            new UIPropertyMetadata(false));

        public static readonly DependencyProperty SmallChangeProperty =
          DependencyProperty.Register("SmallChange", typeof(double), typeof(RangeSlider),
          new UIPropertyMetadata(1.0));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(RangeSlider),
            new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty LowerValueProperty =
            DependencyProperty.Register("LowerValue", typeof(double), typeof(RangeSlider),
            new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty UpperValueProperty =
       DependencyProperty.Register("UpperValue", typeof(double), typeof(RangeSlider),
       new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(RangeSlider),
            new UIPropertyMetadata(1.0));

        public RangeSlider()
        {
            InitializeComponent();

            this.Loaded += Slider_Loaded;
        }

        void Slider_Loaded(object sender, RoutedEventArgs e)
        {
            LowerSlider.ValueChanged += LowerSlider_ValueChanged;
            UpperSlider.ValueChanged += UpperSlider_ValueChanged;
        }

        /// <summary>
        /// Rounds the lower value when discrete, then raises the upper thumb if needed. For
        /// example, if lower moves to 2.6 with upper at 2, rounding gives 3; that assignment fires
        /// this handler once more with an already round value, and upper becomes 3. Math.Round
        /// rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        private void LowerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UseDiscreteValues)
                LowerSlider.Value = System.Math.Round(LowerSlider.Value, 0);

            UpperSlider.Value = System.Math.Max(UpperSlider.Value, LowerSlider.Value);
        }

        /// <summary>
        /// Mirrors the lower handler: after optional rounding, it pulls the lower thumb down to the
        /// upper value. For example, upper 4 with lower 6 sets lower to 4.
        /// </summary>
        private void UpperSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UseDiscreteValues)
                UpperSlider.Value = System.Math.Round(UpperSlider.Value, 0);

            LowerSlider.Value = System.Math.Min(UpperSlider.Value, LowerSlider.Value);
        }

        public bool UseDiscreteValues
        {
            get { return (bool)GetValue(UseDiscreteValuesProperty); }
            set { SetValue(UseDiscreteValuesProperty, value); }
        }

        public double SmallChange
        {
            get { return (double)GetValue(SmallChangeProperty); }
            set { SetValue(SmallChangeProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double LowerValue
        {
            get { return (double)GetValue(LowerValueProperty); }
            set { SetValue(LowerValueProperty, value); }
        }

        public double UpperValue
        {
            get { return (double)GetValue(UpperValueProperty); }
            set
            {
                SetValue(UpperValueProperty, value);
            }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }


    }
}
