using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.Remoting.Contexts;

using Rendario.Common;
using Rendario.Applications.Perseus.Common.Views.Interfaces;
using Rendario.Applications.Perseus.Views.Utilities;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Common.Pyramid;
using System.Windows.Media.Effects;

using Rendario.Imaging.DisplayClient;
using Rendario.Imaging.RawImage;


namespace Rendario.Applications.Perseus.Views
{    
    /// <summary>
    /// Interaction logic for LiveView.xaml
    /// </summary>
    public partial class LiveImagingView : UserControl
    {
        #region Ctor
        public LiveImagingView()
        {
            InitializeComponent();

            // The double click goes through a command so the XAML can bind it. The parameter is
            // ignored, and the position is read from the mouse at run time.
            DoubleClickCommand = new RelayCommand( (x) => DoubleClick() );

            // The wheel comes from a global hook rather than WPF events, so it arrives even when
            // this view lacks focus. The view listens only while it is loaded, so the hook does
            // not keep a discarded view alive.
            Loaded += delegate { MouseHookSingleton.MouseHook.MouseWheel += new EventHandler<MouseHook.MouseWheelEventArgs>(MouseHook_MouseWheel); };
            Unloaded += delegate { MouseHookSingleton.MouseHook.MouseWheel -= new EventHandler<MouseHook.MouseWheelEventArgs>(MouseHook_MouseWheel); };
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// The hook may raise the event off the UI thread. In that case the handler re-queues
        /// itself on the dispatcher before touching layout.
        /// </summary>
        private void MouseHook_MouseWheel(object sender, MouseHook.MouseWheelEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<Object, MouseHook.MouseWheelEventArgs>(MouseHook_MouseWheel), sender, e);
            }
            else
            {
                // Only a visible view whose screen rectangle holds the cursor reacts. This stops
                // hidden or other views from stepping focus. IsVisible also needs the view to be
                // shown on screen, which PointToScreen needs.
                if (IsVisible)
                {
                    // if the mouse point is within the redirect area, take it
                    Point topLeft = PointToScreen(new Point(0, 0));
                    Point bottomRight = PointToScreen(new Point(ActualWidth, ActualHeight));
                    if (e.Point.X >= topLeft.X && e.Point.Y >= topLeft.Y
                        && e.Point.X <= bottomRight.X && e.Point.Y <= bottomRight.Y)
                    {
                        StepFocus(e.Delta);
                    }
                }
            }
        }

        /// <summary>
        /// Converts the click point from display units to image pixels before moving the stage. For
        /// example, a 2048-pixel-wide image shown 512 units wide scales a click at X 100 to pixel
        /// 400.
        /// </summary>
        private void DoubleClick()
        {
            // Before the first frame there is no image to take the click to.
            if (MoveToCommand != null && MoveToCommand.CanExecute(null) && LiveImage.Source is BitmapSource)
            {
                Point p = Mouse.GetPosition(LiveImage);
                // A shown BitmapSource has a non-zero rendered size; the divisions rely on it.
                BitmapSource source = (BitmapSource)LiveImage.Source;
                p.X *= source.Width / LiveImage.ActualWidth;
                p.Y *= source.Height / LiveImage.ActualHeight;

                MoveToCommand.Execute(p);
            }
        }

        /// <summary>
        /// A positive delta steps focus up. A zero or negative delta steps it down, so a zero wheel
        /// delta still moves focus down.
        /// </summary>
        private void StepFocus(int delta)
        {
            if (delta > 0)
            {
                if (StepFocusUpCommand != null)
                {
                    StepFocusUpCommand.Execute(null);
                }
            }
            else
            {
                if (StepFocusDownCommand != null)
                {
                    StepFocusDownCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// A right-button drag starts the focus gesture. The start and last positions are both
        /// reset to the press point, so the first step needs a full 10-unit move.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Right)
            {
                focusChangeActive = true;

                focusStartPos = e.GetPosition(LiveImage);
                focusLastPos = focusStartPos;

                // capture the mouse in case user drags out of bounds of image -- this way
                // mouse up and mouse move are still captured
                LiveImage.CaptureMouse();
            }
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Right)
            {
                focusChangeActive = false;

                LiveImage.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Each horizontal move of more than 10 units from the last step point fires one focus
        /// step. The reference point then resets, so a 35-unit drag right gives three steps up.
        /// </summary>
        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (focusChangeActive)
            {
                Point currPos = e.GetPosition(LiveImage);

                if (currPos.X - focusLastPos.X > 10)
                {                    
                    StepFocus(1);   // Going up
                    focusLastPos = currPos;
                }
                else if (currPos.X - focusLastPos.X < -10)
                {
                    StepFocus(-1);  // Going down
                    focusLastPos = currPos;
                }
            }
        }
        #endregion

        #region DependencyProperties

        /// <summary>
        /// The gray minimum used in the shader for scaling brightness (gamma).
        /// </summary>
		public double GrayMinFloat
		{
			get { return (double)GetValue(GrayMinFloatProperty); }
			set { SetValue(GrayMinFloatProperty, value); }
		}
		/// <summary>
		/// The gray minimum and maximum default to 0 and 1, a normalised range that the shader
		/// scales against PixelRangeMax.
		/// </summary>
		public static readonly DependencyProperty GrayMinFloatProperty
		   = DependencyProperty.Register("GrayMinFloat", typeof(double), typeof(LiveImagingView),
            new FrameworkPropertyMetadata(0.0) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// The gray maximum used in shader for scaling brightness.
        /// </summary>
		public double GrayMaxFloat
		{
			get { return (double)GetValue(GrayMaxFloatProperty); }
			set { SetValue(GrayMaxFloatProperty, value); }
		}
        public static readonly DependencyProperty GrayMaxFloatProperty
		   = DependencyProperty.Register("GrayMaxFloat", typeof(double), typeof(LiveImagingView),
            new FrameworkPropertyMetadata(1.0) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// Pixel range used to scale pixels into shader.
        /// </summary>
		public double PixelRangeMax
		{
			get { return (double)GetValue(PixelRangeMaxProperty); }
			set { SetValue(PixelRangeMaxProperty, value); }
		}
        public static readonly DependencyProperty PixelRangeMaxProperty
		   = DependencyProperty.Register("PixelRangeMax", typeof(double), typeof(LiveImagingView),
            new FrameworkPropertyMetadata(65535.0) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

		public BitmapSource LiveImageSource
		{
			get { return (BitmapSource)GetValue(LiveImageSourceProperty); }
			set { SetValue(LiveImageSourceProperty, value); }
		}
		public static readonly DependencyProperty LiveImageSourceProperty
		   = DependencyProperty.Register("LiveImageSource", typeof(BitmapSource), typeof(LiveImagingView),
            new UIPropertyMetadata(null));

        /// <summary>
        /// The up focus command, triggered when mouse wheel up over live imaging.
        /// </summary>
		public ICommand StepFocusUpCommand
		{
			get { return (ICommand)GetValue(StepFocusUpCommandProperty); }
			set { SetValue(StepFocusUpCommandProperty, value); }
		}
		public static readonly DependencyProperty StepFocusUpCommandProperty
		   = DependencyProperty.Register("StepFocusUpCommand", typeof(ICommand), typeof(LiveImagingView),
            new UIPropertyMetadata(null));

        /// <summary>
        /// The down focus command, triggered when mouse wheel down over live imaging.
        /// </summary>
		public ICommand StepFocusDownCommand
		{
			get { return (ICommand)GetValue(StepFocusDownCommandProperty); }
			set { SetValue(StepFocusDownCommandProperty, value); }
		}
		public static readonly DependencyProperty StepFocusDownCommandProperty
		   = DependencyProperty.Register("StepFocusDownCommand", typeof(ICommand), typeof(LiveImagingView),
            new UIPropertyMetadata(null));

        /// <summary>
        /// The pixel depth of the pixels, such as 16.
        /// </summary>
        public int PixelDepth
        {
            get { return (int)GetValue(PixelDepthProperty); }
            set { SetValue(PixelDepthProperty, value); }
        }
        public static readonly DependencyProperty PixelDepthProperty
		   = DependencyProperty.Register("PixelDepth", typeof(int), typeof(LiveImagingView),
            new UIPropertyMetadata(16));

        /// <summary>
        /// The move command, triggered when user double clicks on image.
        /// </summary>
        public ICommand MoveToCommand
        {
            get { return (ICommand)GetValue(MoveToCommandProperty); }
            set { SetValue(MoveToCommandProperty, value); }
        }
        public static readonly DependencyProperty MoveToCommandProperty =
            DependencyProperty.Register("MoveToCommand", typeof(ICommand), typeof(LiveImagingView), new UIPropertyMetadata(null));

        /// <summary>
        /// The double click command, triggered when user double clicks on image.
        /// </summary>
        internal ICommand DoubleClickCommand
        {
            get { return (ICommand)GetValue(DoubleClickCommandProperty); }
            set { SetValue(DoubleClickCommandProperty, value); }
        }
        public static readonly DependencyProperty DoubleClickCommandProperty =
            DependencyProperty.Register("DoubleClickCommand", typeof(ICommand), typeof(LiveImagingView), new UIPropertyMetadata(null));

        /// <summary>
        /// Color used for saturation warning highlighting.
        /// </summary>
		public Color SaturationColor
		{
			get { return (Color)GetValue(SaturationColorProperty); }
			set { SetValue(SaturationColorProperty, value); }
		}
		public static readonly DependencyProperty SaturationColorProperty =
			DependencyProperty.Register("SaturationColor", typeof(Color),
			typeof(LiveImagingView), new UIPropertyMetadata(Colors.Red));

		/// <summary>
		/// Switch on/off to turn on saturation warning highlighting.
		/// </summary>
		public bool SaturationWarningEnabled
		{
			get { return (bool)GetValue(SaturationWarningEnabledProperty); }
			set { SetValue(SaturationWarningEnabledProperty, value); }
		}
        public static readonly DependencyProperty SaturationWarningEnabledProperty =
			DependencyProperty.Register("SaturationWarningEnabled", typeof(bool),
			typeof(LiveImagingView), new UIPropertyMetadata(false));

        /// <summary>
        /// The gamma adjustment value, passed to the shader as exponnent power value.
        /// </summary>
		public double Gamma
		{
			get { return (double)GetValue(GammaProperty); }
			set { SetValue(GammaProperty, value); }
		}
		public static readonly DependencyProperty GammaProperty
		   = DependencyProperty.Register("Gamma", typeof(double), typeof(LiveImagingView),
            new FrameworkPropertyMetadata(1.0) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        #endregion

        #region Fields
        /// <summary>
        /// focusChangeActive is true only between a right-button press and its release.
        /// </summary>
        private bool focusChangeActive;
        private Point focusStartPos, focusLastPos;
        #endregion
    }
}
