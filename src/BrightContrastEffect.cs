/*
 * Wraps a compiled pixel shader as a WPF ShaderEffect that adjusts brightness, contrast, gamma,
 * the input range and per-channel values, and can highlight saturated pixels. Each public
 * dependency property is registered with PixelShaderConstantCallback, so setting it writes its
 * value into a numbered shader constant register. The brush in Input goes to sampler register 0.
 * The constructor attaches one shader shared by every instance and pushes every current value
 * once. The bool saturation switch has no register of its own, so OnPropertyChanged copies it into
 * a private double property that does.
 */
using System;
using System.Linq;
using System.Windows.Media.Effects;
using System.Windows;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Effect that does a brightness / contrast effect. Must be hooked up to HLSL shader.
    /// </summary>
    public class BrightContrastEffect : ShaderEffect
    {
        public BrightContrastEffect()
        {
            PixelShader = m_shader;

            // Constant callbacks fire only when a value changes, so without these calls the
            // registered defaults would never reach the shader's registers. The list covers every
            // property bound to a register and leaves out SaturationWarningEnabled, which has
            // none.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(BrightnessProperty);
            UpdateShaderValue(ContrastProperty);
            UpdateShaderValue(GammaProperty);
            UpdateShaderValue(MinProperty);
            UpdateShaderValue(MaxProperty);
            UpdateShaderValue(RedProperty);
            UpdateShaderValue(GreenProperty);
            UpdateShaderValue(BlueProperty);
            UpdateShaderValue(AlphaProperty);
            UpdateShaderValue(PixelDepthProperty);
            UpdateShaderValue(PixelRangeMaxProperty);
            UpdateShaderValue(SaturationColorProperty);
            UpdateShaderValue(SaturationWarningEnabledFloatProperty);
        }

        /// <summary>
        /// Runs for every dependency property change on this effect. The base call must stay,
        /// because it invokes the metadata callbacks that copy values into the shader registers.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // HACK! HLSL doesn't have a way to return bool values from a shader, so we map the bool
            // Enabled to a float that is bound to SaturationWarningEnabledFloat
            if (e.Property == SaturationWarningEnabledProperty)
            {
                // Example: setting SaturationWarningEnabled to true stores 1.0 here, and this
                // property's callback then writes 1.0 into register 12. Setting it to false writes
                // 0.0.
                SaturationWarningEnabledFloat = (SaturationWarningEnabled ? 1.0 : 0.0);
            }
        }

		/// <summary>
		/// The brush the shader samples as its input texture, through sampler register 0.
		/// </summary>
		public Brush Input
		{
			get { return (Brush)GetValue(InputProperty); }
			set { SetValue(InputProperty, value); }
		}

        public double Brightness
        {
            get { return (double)GetValue(BrightnessProperty); }
            set { SetValue(BrightnessProperty, value); }
        }

        public double Contrast
        {
            get { return (double)GetValue(ContrastProperty); }
            set { SetValue(ContrastProperty, value); }
        }

        public double Gamma
        {
            get { return (double)GetValue(GammaProperty); }
            set { SetValue(GammaProperty, value); }
        }

        /// <summary>
        /// Min value for input
        /// </summary>
        public double Min
        {
            get { return (double)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }

        /// <summary>
        /// Max value for input
        /// </summary>
        public double Max
        {
            get { return (double)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }

        /// <summary>
        /// Red multiplier
        /// </summary>
        public float Red
        {
            // The property is registered as double, so the stored value is unboxed as double
            // before it is narrowed to float.
            get { return (float)(double)GetValue(RedProperty); }
            // The float is widened first because SetValue rejects a value whose type differs from
            // the registered double type.
            set { SetValue(RedProperty, (double)value); }
        }

        /// <summary>
        /// Green multiplier
        /// </summary>
        public float Green
        {
            get { return (float)(double)GetValue(GreenProperty); }
            set { SetValue(GreenProperty, (double)value); }
        }

        /// <summary>
        /// Blue multiplier
        /// </summary>
        public double Blue
        {
            get { return (double)GetValue(BlueProperty); }
            set { SetValue(BlueProperty, value); }
        }

        /// <summary>
        /// Alpha
        /// </summary>
        public double Alpha
        {
            get { return (double)GetValue(AlphaProperty); }
            set { SetValue(AlphaProperty, value); }
        }

        /// <summary>
        /// Pixel depth, 16 for 16-bit
        /// </summary>
        public double PixelDepth
        {
            get { return (double)GetValue(PixelDepthProperty); }
            set { SetValue(PixelDepthProperty, value); }
        }

        /// <summary>
        /// Max pixel value, 65535 for 16-bit
        /// </summary>
        public double PixelRangeMax
        {
            get { return (double)GetValue(PixelRangeMaxProperty); }
            set { SetValue(PixelRangeMaxProperty, value); }
        }

        /// <summary>
        /// Color to highlight saturated regions
        /// </summary>
        public Color SaturationColor
        {
            get { return (Color)GetValue(SaturationColorProperty); }
            set { SetValue(SaturationColorProperty, value); }
        }

        /// <summary>
        /// Indicates whether to highlight saturated regions
        /// </summary>
        public bool SaturationWarningEnabled
        {
            get { return (bool)GetValue(SaturationWarningEnabledProperty); }
            set { SetValue(SaturationWarningEnabledProperty, value); }
        }

        /// <summary>
        /// Internal holder for SaturationWarningEnabled -- passed to ATL shader
        /// </summary>
        private double SaturationWarningEnabledFloat
        {
            // Private, so code outside this class changes it only through
            // SaturationWarningEnabled.
            get { return (double)GetValue(SaturationWarningEnabledFloatProperty); }
            set { SetValue(SaturationWarningEnabledFloatProperty, value); }
        }
        public static readonly DependencyProperty InputProperty
            = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(BrightContrastEffect), 0);
        /// <summary>
        /// Registers are numbered in declaration order: Brightness 0, Contrast 1, Gamma 2, Min 3,
        /// Max 4, Red to Alpha 5 to 8, PixelDepth 9, PixelRangeMax 10, SaturationColor 11 and the
        /// saturation flag 12. These indices must match the constants the shader reads.
        /// </summary>
        public static readonly DependencyProperty BrightnessProperty
            = DependencyProperty.Register("Brightness", typeof(double),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty ContrastProperty
            = DependencyProperty.Register("Contrast", typeof(double),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty GammaProperty
            = DependencyProperty.Register("Gamma", typeof(double),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(1.0, PixelShaderConstantCallback(2)));
        public static readonly DependencyProperty MinProperty
            = DependencyProperty.Register("Min", typeof(double),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(3)));
        /// <summary>
        /// Max and PixelRangeMax both default to 65535, which is 2^16 - 1 and matches the
        /// PixelDepth default of 16.
        /// </summary>
        public static readonly DependencyProperty MaxProperty
            = DependencyProperty.Register("Max", typeof(double),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(65535.0, PixelShaderConstantCallback(4)));

        /// <summary>
        /// Red, Green, Blue and Alpha all default to -1.0. Shader constants are single floats, so
        /// each double is narrowed when it is sent.
        /// </summary>
        public static readonly DependencyProperty RedProperty
            = DependencyProperty.Register("Red", typeof(double),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(5)));
        public static readonly DependencyProperty GreenProperty
            = DependencyProperty.Register("Green", typeof(double),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(6)));
        public static readonly DependencyProperty BlueProperty
            = DependencyProperty.Register("Blue", typeof(double),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(7)));
        public static readonly DependencyProperty AlphaProperty
            = DependencyProperty.Register("Alpha", typeof(double),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(8)));

        public static readonly DependencyProperty PixelDepthProperty
            = DependencyProperty.Register("PixelDepth", typeof(double),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(16.0, PixelShaderConstantCallback(9)));
        public static readonly DependencyProperty PixelRangeMaxProperty
            = DependencyProperty.Register("PixelRangeMax", typeof(double),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(65535.0, PixelShaderConstantCallback(10)));

        /// <summary>
        /// The color's four channels fill the four components of register 11.
        /// </summary>
        public static readonly DependencyProperty SaturationColorProperty
            = DependencyProperty.Register("SaturationColor", typeof(Color),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(Colors.Red, PixelShaderConstantCallback(11)));

        /// <summary>
        /// Has no callback and no register, so this value never reaches the shader by itself.
        /// </summary>
        public static readonly DependencyProperty SaturationWarningEnabledProperty
            = DependencyProperty.Register("SaturationWarningEnabled", typeof(bool),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(false));
        /// <summary>
        /// The default of 0.0 matches the false default of SaturationWarningEnabled, so the two
        /// agree before any change.
        /// </summary>
        private static readonly DependencyProperty SaturationWarningEnabledFloatProperty
            = DependencyProperty.Register("SaturationWarningEnabledFloat", typeof(double),
            typeof(BrightContrastEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(12)));

        /// <summary>
        /// Static, so one PixelShader loaded from the bricon.ps resource serves every instance. The
        /// pack URI needs that file built into the named assembly as a resource.
        /// </summary>
        private static PixelShader m_shader = new PixelShader()
            { UriSource = new Uri("pack://application:,,,/Rendario.Applications.Perseus.Views;component/bricon.ps") };


    }
}
