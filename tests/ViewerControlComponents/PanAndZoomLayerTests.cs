/*
 * Checks wheel zoom on PanAndZoomLayer through a control subclass that raises wheel events
 * directly, with animation off so each change applies at once.
 */
using System.Drawing;
using System.Windows.Forms;

using Rendario.Applications.Perseus.Views.ViewerControlComponents;
using Rendario.Imaging.DisplayClient;
using Xunit;

namespace Rendario.Applications.Perseus.Views.Tests.ViewerControlComponents
{
    public class PanAndZoomLayerTests
    {
        private class WheelDisplayClientControl : DisplayClientControl
        {
            public void Wheel(Point point, int notches)
            {
                // One notch is a wheel delta of 120, the standard Windows wheel unit.
                this.OnMouseWheel(new MouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, point.X, point.Y, notches * 120));
            }
        }

        [Fact]
        public void PlainWheelZoomsAboutThePointerAndBackAgain()
        {
            var control = new WheelDisplayClientControl { Size = new Size(400, 300) };
            var zoomLayer = new ZoomLayer();
            // A null third argument is accepted here, and animation is turned off so the scale can
            // be read straight after each wheel event.
            var layer = new PanAndZoomLayer(zoomLayer, control, null) { AnimationEnabled = false };
            control.Add(zoomLayer);
            control.Add(layer);
            layer.BindMouseWheel();
            layer.SetPositionAndScale(0, 0, 1, 0);

            // Ten notches forward double the scale from 1 to 2 and keep the point under the
            // pointer fixed; the ZoomLayer's own offset matches the layer's transform.
            control.Wheel(new Point(100, 60), 10);

            Assert.Equal(2, layer.GetScale(), 6);
            System.Windows.Point fixedPoint = layer.ZoomLayerTransform.Transform(new System.Windows.Point(100, 60));
            Assert.InRange(fixedPoint.X, 99, 101);
            Assert.InRange(fixedPoint.Y, 59, 61);
            Assert.Equal(layer.ZoomLayerTransform.OffsetX, zoomLayer.Transformation.OffsetX, 3);

            // Ten notches back return the scale to exactly 1.
            control.Wheel(new Point(100, 60), -10);

            Assert.Equal(1, layer.GetScale(), 6);
        }
    }
}
