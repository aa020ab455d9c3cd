/*
 * Draws a holder's outline and its fiducial crosses into a bitmap sized to HolderOutlineCanvas,
 * and shows that bitmap in HolderImage. Drawing runs on every render pass and again whenever
 * HolderDefinition changes, once the control has a width. AddHolderOutline draws with
 * System.Drawing, then converts the result to a WPF BitmapSource through a GDI bitmap handle. A
 * double-click on a list item runs SampleAreaClickedCommand with the item's content as the
 * parameter.
 */
namespace Rendario.Applications.Perseus.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Interop;
    using System.Windows.Threading;
    using System.Linq;
    using System.Runtime.InteropServices;
    using ViewerControlComponents;
    using Rendario.Applications.Perseus.Base.Types;

    using HolderManager;
    using ViewModels.Util;
    using Rendario.Applications.Perseus.Views.Interfaces;
    using Rendario.Applications.Perseus.ViewModels;
    using Rendario.Imaging.DisplayClient;
    using Rendario.Applications.Common.Utils;
    using Rendario.Types;
    using Rendario.Applications.Perseus.Common.Views;

    /// <summary>
    /// Interaction logic for HolderControl.xaml
    /// </summary>
    public partial class HolderControl : UserControl
    {
        #region constructor

        public HolderControl()
        {
            this.InitializeComponent();
        }

        protected void HandleDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The sender must be a ListViewItem; its bound data item, not the container, becomes
            // the command parameter.
            object o = ((ListViewItem)sender).Content;
            // With no command bound, a double-click does nothing.
            if (SampleAreaClickedCommand != null)
                SampleAreaClickedCommand.Execute(o);
        }
      
        #endregion

        #region fields and properties

        /// <summary>
        /// Holder definition property
        /// </summary>
        public static readonly DependencyProperty HolderDefinitionProperty = DependencyProperty.Register("HolderDefinition", typeof(HolderDefinition), typeof(HolderControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None, new PropertyChangedCallback(HolderDefinitionCallback)));

        /// <summary>
        /// Gets or sets Holder Definition.
        /// </summary>
        public HolderDefinition HolderDefinition
        {
            get { return (HolderDefinition)GetValue(HolderDefinitionProperty); }
            set { SetValue(HolderDefinitionProperty, value); }
        }

        /// <summary>
        /// HolderDefinitionCallback
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        public static void HolderDefinitionCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            HolderControl holderUC = (HolderControl)d;

            // Before the first layout pass ActualWidth is 0, so no drawing is tried; OnRender
            // draws the outline once the control is laid out.
            if (holderUC.ActualWidth > 0)
                holderUC.AddHolderOutline();
        }

        #endregion      

        #region methods

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// override OnRender, then draw the holder outline
        /// </summary>
        /// <param name="drawingContext"></param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Any drawing error is logged and swallowed, so a bad definition or an empty canvas
            // size does not stop the rest of the control from rendering.
            try
            {
                this.AddHolderOutline();
            }
            catch (Exception exception)
            {
                Rendario.Logging.Log.WriteException("Error drawing holder graphics", "InternalError", "HolderControl", exception);
            }
        }
                         
        protected void AddHolderOutline()
        {                                                              
            if (this.HolderDefinition != null)
            {
                // The bitmap matches the canvas's current pixel size, truncated to whole pixels,
                // so it is rebuilt at the new size on every redraw.
                using (Bitmap bmp = new Bitmap((int)HolderOutlineCanvas.ActualWidth, (int)HolderOutlineCanvas.ActualHeight))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // assume sample area center is origin, correct it by tranlation. 
                        FovRectangle sampleAreaArea = this.HolderDefinition.GetBounds();
                        // The bounds are converted to the same drawing units that
                        // DrawHolderOutline and the fiducial coordinates use, so the transform
                        // below fits all of them.
                        float w = (float)ViewportTransform.ToDouble(sampleAreaArea.Width);
                        float h = (float)ViewportTransform.ToDouble(sampleAreaArea.Height);
                        float left = (float)ViewportTransform.ToDouble(sampleAreaArea.Left);
                        float top = (float)ViewportTransform.ToDouble(sampleAreaArea.Top);

                        // scale the graphics image to canvas
                        float r = (float)(0.9 * Math.Min(HolderOutlineCanvas.ActualWidth / w, HolderOutlineCanvas.ActualHeight / h));
                        // The bounds are fitted to 90% of the canvas and centred; y is drawn
                        // negated, hence +r*top. Example: a 200x100 canvas and bounds w=40, h=10,
                        // left=-20, top=5 give r=4.5, dx=100, dy=50. Left -20 maps to x 10 and
                        // right 20 to x 190; top 5, drawn as -5, maps to y 27.5.
                        float dx = (float)(HolderOutlineCanvas.ActualWidth / 2 - r * w / 2 - r * left);
                        float dy = (float)(HolderOutlineCanvas.ActualHeight / 2 - r * h / 2 + r * top);
                        g.TranslateTransform(dx, dy);
                        g.ScaleTransform(r, r);

                        // make drawing quality high
                        g.Clear(System.Drawing.Color.Transparent);
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.CompositingMode = CompositingMode.SourceOver;
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                        // Dividing by r cancels the scale transform, so lines come out about 1.6
                        // pixels wide at any zoom.
                        System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.Black, 1.6f / r);

                        DrawingLayer.DrawHolderOutline(g, pen, this.HolderDefinition);

                        // Each fiducial is drawn as a plus sign whose arms reach
                        // fiducialMarkerSize either side of its location, with y negated to match
                        // the outline.
                        foreach (FiducialDefinition fm in this.HolderDefinition.FiducialDefinitions)
                        {
                            float x = (float)fm.Location.X.GetValue(ViewportTransform.ScaledUnit);
                            float y = (float)fm.Location.Y.GetValue(ViewportTransform.ScaledUnit);
                            float fiducialMarkerSize = ViewportTransform.ScaleUpFactor / 1000f;
                            g.DrawLine(pen, new PointF(x - fiducialMarkerSize, -y), new PointF(x + fiducialMarkerSize, -y));
                            g.DrawLine(pen, new PointF(x, -y - fiducialMarkerSize), new PointF(x, -y + fiducialMarkerSize));
                        }
                        pen.Dispose();
                        
                        // GetHbitmap creates an unmanaged GDI object; the finally block frees it
                        // with DeleteObject even if the conversion throws.
                        IntPtr hBitmap = bmp.GetHbitmap();
                        try
                        {
                            HolderImage.Source = Imaging.CreateBitmapSourceFromHBitmap(
                                hBitmap,
                                IntPtr.Zero,
                                Int32Rect.Empty,
                                BitmapSizeOptions.FromWidthAndHeight((int)HolderOutlineCanvas.ActualWidth, (int)HolderOutlineCanvas.ActualHeight));
                        }
                        finally
                        {
                            DeleteObject(hBitmap);
                        }
                    }
                }
            }
        }

     
        #endregion

        #region additional holder control
         
        /// <summary>
        /// Sample area clicked command property
        /// </summary>
        public static readonly DependencyProperty SampleAreaClickedCommandProppery = DependencyProperty.Register("SampleAreaClickedCommand", typeof(ICommand), typeof(HolderControl), new UIPropertyMetadata(null));

        public ICommand SampleAreaClickedCommand
        {
            get { return (ICommand)GetValue(SampleAreaClickedCommandProppery); }
            set { SetValue(SampleAreaClickedCommandProppery, value); }
        }
        
        #endregion
    }
}
