// Stand-in for the outside renderer's editable graphics layer: shapes in image coordinates
// (rectangles and bitmaps) drawn through the zoom layer's transformation, which the bound Edit
// function selects and moves with the mouse.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Rendario.Imaging.DisplayClient
{
    /// <summary>
    /// Keeps a list of shapes whose order is the drawing order, so the last shape is painted on top
    /// and is also the one that hit-testing finds first. Draw swaps the graphics transform for the
    /// owner's image-to-screen matrix, paints each visible shape in image coordinates, then
    /// restores the old transform. A MouseDown bound to Edit selects only the topmost interactive
    /// shape under the point. In Move mode it then stores that shape and the image point in shared
    /// fields; MouseMoved shifts the shape by each image-space step, and MouseUp clears the stored
    /// shape, with events raised at the start and end. In Center mode, Bounds shifts the rectangle
    /// back by half its size.
    /// </summary>
    public class EditableGraphicsLayer : InputOutputLayer
    {
        public enum CoordinateModeType
        {
            TopLeft,
            Center
        }

        public enum EditModeType
        {
            None,
            Move
        }

        public enum EditLimitation
        {
            None,
            MoveOnly
        }

        public enum FillStyle
        {
            None
        }

        public enum Functions
        {
            Edit
        }

        public abstract class Shape
        {
            internal EditableGraphicsLayer Layer;

            protected Shape()
            {
                this.Visible = true;
                this.Interactive = true;
            }

            public bool Visible { get; set; }

            public bool Interactive { get; set; }

            public bool Selected { get; set; }

            /// <summary>
            /// The top-left corner, or the centre in CoordinateModeType.Center.
            /// </summary>
            public PointF Location { get; set; }

            public SizeF Size { get; set; }

            internal RectangleF Bounds
            {
                get
                {
                    PointF location = this.Location;
                    if (this.Layer != null && this.Layer.CoordinateMode == CoordinateModeType.Center)
                    {
                        location = new PointF(location.X - this.Size.Width / 2, location.Y - this.Size.Height / 2);
                    }
                    return new RectangleF(location, this.Size);
                }
            }

            public void ToFront()
            {
                this.Layer.shapes.Remove(this);
                this.Layer.shapes.Add(this);
                this.Layer.Invalidate();
            }

            public void ToBack()
            {
                this.Layer.shapes.Remove(this);
                this.Layer.shapes.Insert(0, this);
                this.Layer.Invalidate();
            }

            internal abstract void Draw(Graphics gfx);
        }

        public class Rectangle : Shape
        {
            public FillStyle FillStyle { get; set; }

            public Color LineColor { get; set; }

            public int LineWidth { get; set; }

            internal override void Draw(Graphics gfx)
            {
                RectangleF bounds = this.Bounds;
                using (Pen pen = new Pen(this.LineColor, this.LineWidth))
                    gfx.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            }
        }

        public class Bitmap : Shape
        {
            internal RawImage Image;

            public EditLimitation EditLimitation { get; set; }

            public PointF LeftTop
            {
                get { return this.Bounds.Location; }
            }

            internal override void Draw(Graphics gfx)
            {
                if (this.Image != null && this.Image.Bitmap != null)
                {
                    gfx.DrawImage(this.Image.Bitmap, this.Bounds);
                }
            }
        }

        private readonly List<Shape> shapes = new List<Shape>();
        private Shape moving;
        private PointF lastImagePoint;

        public event EventHandler UserInteractionStarted;
        public event EventHandler UserInteractionEnded;

        public CoordinateModeType CoordinateMode { get; set; }

        public EditModeType EditMode { get; set; }

        public IEnumerable<Shape> Selection
        {
            get { return this.shapes.Where(s => s.Selected).ToList(); }
        }

        internal IEnumerable<Shape> Shapes
        {
            get { return this.shapes; }
        }

        public void Clear()
        {
            this.shapes.Clear();
            this.Invalidate();
        }

        public void Remove(Shape shape)
        {
            this.shapes.Remove(shape);
            this.Invalidate();
        }

        public Rectangle CreateRectangle(RectangleF bounds)
        {
            return this.AddShape(new Rectangle { Location = bounds.Location, Size = bounds.Size, LineColor = Color.Black, LineWidth = 1 });
        }

        public Bitmap CreateBitmap(PointF location, SizeF size, RawImage image)
        {
            return this.AddShape(new Bitmap { Location = location, Size = size, Image = image });
        }

        private T AddShape<T>(T shape) where T : Shape
        {
            shape.Layer = this;
            this.shapes.Add(shape);
            this.Invalidate();
            return shape;
        }

        public override void Draw(ILayerMgrInternal mgr, Graphics gfx, System.Drawing.Rectangle client, System.Drawing.Rectangle dirty)
        {
            Matrix old = gfx.Transform;
            gfx.Transform = this.Owner.ImageToScreen;
            foreach (Shape shape in this.shapes.Where(s => s.Visible))
            {
                shape.Draw(gfx);
            }
            gfx.Transform = old;
        }

        /// <summary>
        /// The topmost interactive shape under the point becomes the only selected one; an empty
        /// spot clears the selection.
        /// </summary>
        public override bool MouseDown(ILayerMgrInternal mgr, System.Drawing.Rectangle client, Point point, int index)
        {
            if (index != (int)Functions.Edit)
            {
                return false;
            }
            PointF imagePoint = this.Owner.ScreenToImage(point);
            Shape hit = this.shapes.LastOrDefault(s => s.Visible && s.Interactive && s.Bounds.Contains(imagePoint));
            foreach (Shape shape in this.shapes)
            {
                shape.Selected = shape == hit;
            }
            this.Invalidate();
            if (hit == null || this.EditMode != EditModeType.Move)
            {
                return false;
            }
            this.moving = hit;
            this.lastImagePoint = imagePoint;
            if (this.UserInteractionStarted != null)
            {
                this.UserInteractionStarted(this, EventArgs.Empty);
            }
            return true;
        }

        public override void MouseMoved(ILayerMgrInternal mgr, System.Drawing.Rectangle client, Point point, int index)
        {
            if (this.moving == null)
            {
                return;
            }
            PointF imagePoint = this.Owner.ScreenToImage(point);
            this.moving.Location = new PointF(this.moving.Location.X + imagePoint.X - this.lastImagePoint.X,
                this.moving.Location.Y + imagePoint.Y - this.lastImagePoint.Y);
            this.lastImagePoint = imagePoint;
            this.Invalidate();
        }

        public override void MouseUp(ILayerMgrInternal mgr, System.Drawing.Rectangle client, Point point)
        {
            if (this.moving == null)
            {
                return;
            }
            this.moving = null;
            if (this.UserInteractionEnded != null)
            {
                this.UserInteractionEnded(this, EventArgs.Empty);
            }
        }
    }
}
