// Stand-in for the outside renderer's layer types (Rendario.Imaging.DisplayClient): plain bases
// that DisplayClientControl paints in order and routes bound mouse input to.
using System;
using System.Drawing;
using Forms = System.Windows.Forms;

namespace Rendario.Imaging.DisplayClient
{
    /// <summary>
    /// The mouse button (or wheel) a function is bound to; Double marks a double-click.
    /// </summary>
    [Flags]
    public enum MouseButtons
    {
        None = 0,
        Left = 1,
        Right = 2,
        Wheel = 8,
        Double = 16,
        DoubleClick = Double
    }

    /// <summary>
    /// The modifier keys a binding needs; None and NoDrag both mean no modifier key held.
    /// </summary>
    [Flags]
    public enum MouseModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Ctrl = Control,
        Alt = 4,
        NoDrag = 8
    }

    public interface ILayerMgrInternal
    {
        Rectangle ImageBounds { get; }
    }

    public abstract class Layer
    {
        internal DisplayClientControl Owner { get; set; }
    }

    /// <summary>
    /// A layer that receives the mouse functions bound to it; the index is the bound function.
    /// </summary>
    public class InputLayer : Layer
    {
        public virtual Forms.Cursor OnSetCursor(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            return null;
        }

        public virtual void OnMouseEnter()
        {
        }

        public virtual void OnMouseLeave()
        {
        }

        /// <summary>
        /// Returning true takes the gesture: the layer gets the moves and the release.
        /// </summary>
        public virtual bool MouseDown(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            return false;
        }

        public virtual void MouseMoved(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
        }

        public virtual void MouseUp(ILayerMgrInternal mgr, Rectangle client, Point point)
        {
        }

        /// <summary>
        /// Returning true takes the drag that began at point0 and has reached point1.
        /// </summary>
        public virtual bool DragStarted(ILayerMgrInternal mgr, Rectangle client, Point point0, Point point1, int index)
        {
            return false;
        }

        public virtual void MouseWheel(ILayerMgrInternal mgr, Rectangle client, Point point, double delta, int index)
        {
        }

        public virtual void CoordinatesChanged(ILayerMgrInternal mgr, Rectangle client)
        {
        }
    }

    /// <summary>
    /// A layer that also paints; Invalidate asks the control that holds it to repaint.
    /// </summary>
    public class InputOutputLayer : InputLayer
    {
        public virtual void Draw(ILayerMgrInternal mgr, Graphics gfx, Rectangle client, Rectangle dirty)
        {
        }

        public void Invalidate()
        {
            DisplayClientControl owner = this.Owner;
            if (owner != null)
            {
                owner.Invalidate();
            }
        }
    }

    /// <summary>
    /// An image in the renderer's raw form: the pixels of a bitmap.
    /// </summary>
    public class RawImage
    {
        public RawImage(Bitmap bitmap)
        {
            this.Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; private set; }
    }

    /// <summary>
    /// A layer for plain graphics drawn by its owner; it holds nothing of its own.
    /// </summary>
    public class SimpleGraphicsLayer : InputOutputLayer
    {
    }

    /// <summary>
    /// Reports the image coordinate under a bound click.
    /// </summary>
    public class SelectionLayer : InputOutputLayer
    {
        public enum Functions
        {
            SelectCoordinate
        }

        public class CoordinateSelectedEventArgs : EventArgs
        {
            public Point point;

            public CoordinateSelectedEventArgs(Point point)
            {
                this.point = point;
            }
        }

        public event EventHandler<CoordinateSelectedEventArgs> CoordinateSelected;

        public override bool MouseDown(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            EventHandler<CoordinateSelectedEventArgs> handler = this.CoordinateSelected;
            if (index != (int)Functions.SelectCoordinate || handler == null)
            {
                return false;
            }
            handler(this, new CoordinateSelectedEventArgs(Point.Truncate(this.Owner.ScreenToImage(point))));
            return true;
        }
    }
}
