// Stand-in for the outside renderer's zoom layer: holds the image-to-screen transformation that
// the image layers are drawn with, and zooms or pans it from bound mouse functions and hotkeys.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Rendario.Imaging.DisplayClient
{
    /// <summary>
    /// Each change builds a new matrix and assigns it through the Transformation setter, which
    /// raises TransformationChanged and tells the owner that the coordinates changed. ZoomAt
    /// appends a move to the screen point, the scale, and the move back, so that point stays fixed
    /// on screen. A click doubles the zoom and the wheel zooms by 1.25 to the power of delta. A
    /// drag pans by the screen distance from the point that DragStarted records.
    /// </summary>
    public class ZoomLayer : InputOutputLayer
    {
        public enum Functions
        {
            ZoomIn,
            Drag
        }

        public class TransformationEventArgs : EventArgs
        {
        }

        private Matrix transformation = new Matrix();
        private Point lastDragPoint;

        public event EventHandler<TransformationEventArgs> TransformationChanged;

        public double AspectRatio { get; set; }

        public Matrix Transformation
        {
            get { return this.transformation; }
            set
            {
                this.transformation = value;
                if (this.TransformationChanged != null)
                {
                    this.TransformationChanged(this, new TransformationEventArgs());
                }
                if (this.Owner != null)
                {
                    this.Owner.OnCoordinatesChanged();
                }
            }
        }

        public void Reset()
        {
            this.Transformation = new Matrix();
        }

        /// <summary>
        /// Zooms about the centre of the client area.
        /// </summary>
        public void ZoomBy(double factor)
        {
            Rectangle client = this.Owner != null ? this.Owner.ClientRectangle : Rectangle.Empty;
            this.ZoomAt(factor, new PointF(client.Width / 2f, client.Height / 2f));
        }

        /// <summary>
        /// Puts the image origin at the given screen point.
        /// </summary>
        public void MoveToScreen(int x, int y)
        {
            float[] e = this.transformation.Elements;
            this.Transformation = new Matrix(e[0], e[1], e[2], e[3], x, y);
        }

        /// <summary>
        /// Moves the image by a distance in image units.
        /// </summary>
        public void MoveBy(int dx, int dy)
        {
            Matrix m = this.transformation.Clone();
            m.Translate(dx, dy);
            this.Transformation = m;
        }

        private void ZoomAt(double factor, PointF screenPoint)
        {
            Matrix m = this.transformation.Clone();
            m.Translate(-screenPoint.X, -screenPoint.Y, MatrixOrder.Append);
            m.Scale((float)factor, (float)factor, MatrixOrder.Append);
            m.Translate(screenPoint.X, screenPoint.Y, MatrixOrder.Append);
            this.Transformation = m;
        }

        public override bool MouseDown(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            if (index != (int)Functions.ZoomIn)
            {
                return false;
            }
            this.ZoomAt(2, point);
            return true;
        }

        public override bool DragStarted(ILayerMgrInternal mgr, Rectangle client, Point point0, Point point1, int index)
        {
            if (index != (int)Functions.Drag)
            {
                return false;
            }
            this.lastDragPoint = point0;
            this.MouseMoved(mgr, client, point1, index);
            return true;
        }

        public override void MouseMoved(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            if (index != (int)Functions.Drag)
            {
                return;
            }
            Matrix m = this.transformation.Clone();
            m.Translate(point.X - this.lastDragPoint.X, point.Y - this.lastDragPoint.Y, MatrixOrder.Append);
            this.lastDragPoint = point;
            this.Transformation = m;
        }

        public override void MouseWheel(ILayerMgrInternal mgr, Rectangle client, Point point, double delta, int index)
        {
            if (index == (int)Functions.ZoomIn)
            {
                this.ZoomAt(Math.Pow(1.25, delta), point);
            }
        }
    }
}
