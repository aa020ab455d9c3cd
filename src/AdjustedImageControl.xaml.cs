/*
 * Declares the bindable settings of an image display control: a value window (Min, Max), pixel
 * depth and range, brightness, contrast, gamma, and the source bitmap. Each setting is a WPF
 * dependency property with a default, and its CLR property only reads or writes the property
 * system. No change callbacks are registered, so nothing in this class reacts when a value
 * changes. Bindings and styles act on these registered properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for AdjustedImageControl.xaml
    /// </summary>
    public partial class AdjustedImageControl : UserControl
    {
        /// <summary>
        /// The registered name must match the CLR property name. XAML setters and bindings then
        /// resolve to the same store as the Min wrapper. The default window runs from 0.0 to 1.0.
        /// </summary>
        public static readonly DependencyProperty MinProperty = DependencyProperty.Register(
            "Min", typeof (double), typeof (AdjustedImageControl), new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty MaxProperty = DependencyProperty.Register(
            "Max", typeof (double), typeof (AdjustedImageControl), new UIPropertyMetadata(1.0));

        /// <summary>
        /// The defaults pair depth 8 with PixelRangeMax 255.0, which is 2^8 − 1. Nothing here keeps
        /// the two in step when one of them is set.
        /// </summary>
        public static readonly DependencyProperty PixelDepthProperty = DependencyProperty.Register(
            "PixelDepth", typeof (int), typeof (AdjustedImageControl), new UIPropertyMetadata(8));

        public static readonly DependencyProperty PixelRangeMaxProperty = DependencyProperty.Register(
            "PixelRangeMax", typeof (double), typeof (AdjustedImageControl), new UIPropertyMetadata(255.0));

        public static readonly DependencyProperty BrightnessProperty = DependencyProperty.Register(
            "Brightness", typeof (double), typeof (AdjustedImageControl), new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty ContrastProperty = DependencyProperty.Register(
            "Contrast", typeof (double), typeof (AdjustedImageControl), new UIPropertyMetadata(0.0));

        /// <summary>
        /// A default gamma of 1.0 with brightness and contrast at 0.0 are the neutral starting
        /// values.
        /// </summary>
        public static readonly DependencyProperty GammaProperty = DependencyProperty.Register(
            "Gamma", typeof (double), typeof (AdjustedImageControl), new UIPropertyMetadata(1.0));

        /// <summary>
        /// Defaults to null, so the control starts with no bitmap until one is set or bound.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(
            "ImageSource", typeof (BitmapSource), typeof (AdjustedImageControl), new UIPropertyMetadata(null));

        public AdjustedImageControl()
        {
            InitializeComponent();
        }

        public double Min
        {
            // The cast cannot fail, because the property system only stores values of the
            // registered type double.
            get { return (double) GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }

        public double Max
        {
            get { return (double) GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }

        public int PixelDepth
        {
            get { return (int) GetValue(PixelDepthProperty); }
            set { SetValue(PixelDepthProperty, value); }
        }

        public double PixelRangeMax
        {
            get { return (double) GetValue(PixelRangeMaxProperty); }
            set { SetValue(PixelRangeMaxProperty, value); }
        }

        public double Brightness
        {
            get { return (double) GetValue(BrightnessProperty); }
            set { SetValue(BrightnessProperty, value); }
        }

        public double Contrast
        {
            get { return (double) GetValue(ContrastProperty); }
            set { SetValue(ContrastProperty, value); }
        }

        public double Gamma
        {
            get { return (double) GetValue(GammaProperty); }
            set { SetValue(GammaProperty, value); }
        }

        public BitmapSource ImageSource
        {
            get { return (BitmapSource) GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }
    }
}
