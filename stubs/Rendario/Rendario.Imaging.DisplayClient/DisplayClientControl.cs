// Stand-in for the outside renderer's display control (Rendario.Imaging.DisplayClient): a
// WinForms control that holds layers in the order they are added, paints them in that order,
// and routes the mouse buttons, drags, clicks and wheel bound with BindMouse to the bound layer
// and function. A binding matches when its button and its modifier keys are exactly those
// pressed. A press goes to every matching binding; those whose MouseDown returns true get the
// moves. Past the drag distance the matching bindings are offered the drag in layer order, then
// bind order, and the first to take it gets the moves too. The release goes to every layer that
// saw the press. The wheel goes to the first matching binding.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Buttons = Rendario.Imaging.DisplayClient.MouseButtons;

namespace Rendario.Imaging.DisplayClient
{
    public class DisplayClientControl : Control, ILayerMgrInternal
    {
        private class Binding
        {
            public InputLayer Layer;
            public int Function;
            public Buttons Buttons;
            public MouseModifiers Modifiers;
        }

        private readonly List<Layer> layers = new List<Layer>();
        private readonly List<Binding> bindings = new List<Binding>();
        private readonly Dictionary<Keys, Action> hotKeys = new Dictionary<Keys, Action>();
        private List<Binding> pressed;
        private List<Binding> receivers;
        private Binding dragging;
        private bool dragTried;
        private Point pressPoint;

        public DisplayClientControl()
        {
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            this.ImageTransform = new Matrix();
        }

        /// <summary>
        /// When set, the control takes the focus under the pointer, so the wheel reaches it.
        /// </summary>
        public bool HoverMouseWheel { get; set; }

        public Matrix ImageTransform { get; set; }

        /// <summary>
        /// The bounds of the image on the editable layers, in image units; with no image, the
        /// unit square.
        /// </summary>
        public Rectangle ImageBounds
        {
            get
            {
                RectangleF bounds = RectangleF.Empty;
                foreach (EditableGraphicsLayer layer in this.layers.OfType<EditableGraphicsLayer>())
                {
                    foreach (EditableGraphicsLayer.Shape shape in layer.Shapes)
                    {
                        bounds = bounds.IsEmpty ? shape.Bounds : RectangleF.Union(bounds, shape.Bounds);
                    }
                }
                return bounds.IsEmpty ? new Rectangle(0, 0, 1, 1) : Rectangle.Round(bounds);
            }
        }

        public void Add(Layer layer)
        {
            layer.Owner = this;
            this.layers.Add(layer);
            this.Invalidate();
        }

        public void Remove(Layer layer)
        {
            this.layers.Remove(layer);
            this.bindings.RemoveAll(b => b.Layer == layer);
            layer.Owner = null;
            this.Invalidate();
        }

        public void BindMouse(InputLayer layer, int function, Buttons buttons)
        {
            this.BindMouse(layer, function, buttons, MouseModifiers.None);
        }

        public void BindMouse(InputLayer layer, int function, Buttons buttons, MouseModifiers modifiers)
        {
            this.bindings.Add(new Binding { Layer = layer, Function = function, Buttons = buttons, Modifiers = modifiers });
        }

        public void BindMouse(InputLayer layer, Enum function, Buttons buttons)
        {
            this.BindMouse(layer, Convert.ToInt32(function), buttons, MouseModifiers.None);
        }

        public void BindMouse(InputLayer layer, Enum function, Buttons buttons, MouseModifiers modifiers)
        {
            this.BindMouse(layer, Convert.ToInt32(function), buttons, modifiers);
        }

        public void UnbindMouse(InputLayer layer, int function)
        {
            this.bindings.RemoveAll(b => b.Layer == layer && b.Function == function);
        }

        /// <summary>
        /// Calls the named method of the layer with the arguments when the key (a Keys name) is
        /// pressed.
        /// </summary>
        public void SetHotKey(string key, Layer layer, string methodName, params object[] args)
        {
            Keys keys = (Keys)Enum.Parse(typeof(Keys), key, true);
            System.Reflection.MethodInfo method = layer.GetType().GetMethods()
                .First(m => m.Name == methodName && m.GetParameters().Length == args.Length);
            object[] values = method.GetParameters()
                .Select((p, i) => Convert.ChangeType(args[i], p.ParameterType)).ToArray();
            this.hotKeys[keys] = () => method.Invoke(layer, values);
        }

        internal PointF ScreenToImage(Point point)
        {
            PointF[] points = { point };
            Matrix inverse = this.ImageToScreen.Clone();
            inverse.Invert();
            inverse.TransformPoints(points);
            return points[0];
        }

        internal Matrix ImageToScreen
        {
            get
            {
                ZoomLayer zoom = this.layers.OfType<ZoomLayer>().FirstOrDefault();
                return zoom != null ? zoom.Transformation : this.ImageTransform;
            }
        }

        internal void OnCoordinatesChanged()
        {
            foreach (InputLayer layer in this.layers.OfType<InputLayer>().ToList())
            {
                layer.CoordinatesChanged(this, this.ClientRectangle);
            }
            this.Invalidate();
        }

        private static MouseModifiers PressedModifiers()
        {
            Keys keys = Control.ModifierKeys;
            MouseModifiers modifiers = MouseModifiers.None;
            if ((keys & Keys.Shift) != 0)
            {
                modifiers |= MouseModifiers.Shift;
            }
            if ((keys & Keys.Control) != 0)
            {
                modifiers |= MouseModifiers.Control;
            }
            if ((keys & Keys.Alt) != 0)
            {
                modifiers |= MouseModifiers.Alt;
            }
            return modifiers;
        }

        private List<Binding> Matching(Buttons buttons)
        {
            MouseModifiers modifiers = PressedModifiers();
            return this.layers.SelectMany(l => this.bindings.Where(b => b.Layer == l))
                .Where(b => b.Buttons == buttons && (b.Modifiers & ~MouseModifiers.NoDrag) == modifiers)
                .ToList();
        }

        private static Buttons ToButtons(System.Windows.Forms.MouseButtons button)
        {
            switch (button)
            {
                case System.Windows.Forms.MouseButtons.Left:
                    return Buttons.Left;
                case System.Windows.Forms.MouseButtons.Right:
                    return Buttons.Right;
                default:
                    return Buttons.None;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            foreach (InputOutputLayer layer in this.layers.OfType<InputOutputLayer>().ToList())
            {
                layer.Draw(this, e.Graphics, this.ClientRectangle, e.ClipRectangle);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            this.Focus();
            this.pressPoint = e.Location;
            this.dragging = null;
            this.dragTried = false;
            this.pressed = this.Matching(ToButtons(e.Button) | (e.Clicks == 2 ? Buttons.Double : Buttons.None));
            this.receivers = this.pressed.Where(b => b.Layer.MouseDown(this, this.ClientRectangle, e.Location, b.Function)).ToList();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (this.pressed == null)
            {
                this.SetLayerCursor(e.Location);
                return;
            }
            if (!this.dragTried)
            {
                Size drag = SystemInformation.DragSize;
                if (Math.Abs(e.X - this.pressPoint.X) < drag.Width && Math.Abs(e.Y - this.pressPoint.Y) < drag.Height)
                {
                    return;
                }
                this.dragTried = true;
                this.dragging = this.pressed.FirstOrDefault(
                    b => b.Layer.DragStarted(this, this.ClientRectangle, this.pressPoint, e.Location, b.Function));
            }
            foreach (Binding binding in this.receivers.Concat(new[] { this.dragging }).Where(b => b != null).Distinct().ToList())
            {
                binding.Layer.MouseMoved(this, this.ClientRectangle, e.Location, binding.Function);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            List<InputLayer> released = (this.pressed ?? new List<Binding>()).Select(b => b.Layer).Distinct().ToList();
            this.pressed = null;
            this.receivers = null;
            this.dragging = null;
            foreach (InputLayer layer in released)
            {
                layer.MouseUp(this, this.ClientRectangle, e.Location);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Binding binding = this.Matching(Buttons.Wheel).FirstOrDefault();
            if (binding != null)
            {
                binding.Layer.MouseWheel(this, this.ClientRectangle, e.Location, e.Delta / 120.0, binding.Function);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            if (this.HoverMouseWheel)
            {
                this.Focus();
            }
            foreach (InputLayer layer in this.layers.OfType<InputLayer>().ToList())
            {
                layer.OnMouseEnter();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            foreach (InputLayer layer in this.layers.OfType<InputLayer>().ToList())
            {
                layer.OnMouseLeave();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            Action action;
            if (this.hotKeys.TryGetValue(e.KeyCode, out action))
            {
                action();
            }
        }

        /// <summary>
        /// Every layer is asked, with the function its left button would start; the first cursor
        /// given is shown.
        /// </summary>
        private void SetLayerCursor(Point point)
        {
            List<Binding> left = this.Matching(Buttons.Left);
            Cursor cursor = null;
            foreach (InputLayer layer in this.layers.OfType<InputLayer>().ToList())
            {
                Binding binding = left.FirstOrDefault(b => b.Layer == layer);
                Cursor layerCursor = layer.OnSetCursor(this, this.ClientRectangle, point, binding != null ? binding.Function : -1);
                if (cursor == null)
                {
                    cursor = layerCursor;
                }
            }
            Cursor.Current = cursor ?? this.Cursor;
        }
    }
}
