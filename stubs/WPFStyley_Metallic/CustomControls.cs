// Stand-in for the outside style library's custom controls (WPFStyley_Metallic.CustomControls):
// the plain WPF controls they are built on, with the layer tree's processing icon drawn as a ring.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFStyley_Metallic.CustomControls
{
    public class ImageButton : Button
    {
    }

    public class PerseusContextMenu : ContextMenu
    {
    }

    public class ProcessingIconControl : Control
    {
        public ProcessingIconControl()
        {
            this.Width = 16;
            this.Height = 16;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            double radius = System.Math.Min(this.ActualWidth, this.ActualHeight) / 2 - 1;
            drawingContext.DrawEllipse(Brushes.Transparent, new Pen(this.Foreground ?? Brushes.Gray, 2),
                new Point(this.ActualWidth / 2, this.ActualHeight / 2), radius, radius);
        }
    }
}
