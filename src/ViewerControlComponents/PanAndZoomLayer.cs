/*
 * Turns mouse drags and wheel steps on a display client into pan, zoom and rotation of a zoom
 * layer by rewriting one WPF matrix, ZoomLayerTransform, whose setter copies it to the layer and
 * raises ZoomMatrixChanged. The Bind methods register ControlMode values as binding indices with
 * the control, and those indices come back into DragStarted, MouseMoved, MouseWheel and
 * OnSetCursor to choose the behaviour, while MouseUp uses the mode stored at drag start. Each move
 * is either applied at once through SetPositionAndScale or handed to a SpringAnimation, whose
 * value callbacks take effect only while their sequence id equals CurrentAnimationSequence. While
 * an animated zoom runs, targetZoom holds its destination so that later pans and wheel steps build
 * on it. Draw overlays the dashed zoom rectangle or a rotation dial for the active drag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Views.Utilities;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using System.ComponentModel;
using System.Windows.Forms;
using Point = System.Drawing.Point;
using Matrix = System.Windows.Media.Matrix;
using Pen = System.Drawing.Pen;
using Brush = System.Drawing.Brush;
using Color = System.Drawing.Color;
using MouseButtons = Rendario.Imaging.DisplayClient.MouseButtons;

namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
    public class PanAndZoomLayer : InputOutputLayer
    {
        /// <summary>
        /// Raised by the ZoomLayerTransform setter with the new matrix on every assignment, even
        /// when the value has not changed.
        /// </summary>
        public EventHandler<MediaMatrixEventArgs> ZoomMatrixChanged;

        private const float rotationMarkCrossSize = 100; // width and height of lines for the cross
        private const float rotationMarkCircleSize = 40; // circle diameter
        /// <summary>
        /// Its radius equals rotationMarkCrossSize, so the dark disc just reaches the outer ends of
        /// the axis lines.
        /// </summary>
        private const float rotationMarkBackgroundSize = 2 * rotationMarkCrossSize; // diameter of background circle 

        /// <summary>
        /// Backing value from which CurrentZoom, CurrentOffsetX and CurrentOffsetY are read back,
        /// so it is the one source of truth for the view.
        /// </summary>
        private Matrix internalZoomLayerTransform;
        public Matrix ZoomLayerTransform
        {
            get { return internalZoomLayerTransform; }
            set
            {
                // The layer is updated before the event fires, so handlers already see the new
                // transformation on zoomLayer.
                internalZoomLayerTransform = value;
                zoomLayer.Transformation = value.ToDrawing2dMatrix();
                if (ZoomMatrixChanged != null)
                    ZoomMatrixChanged(this, new MediaMatrixEventArgs(internalZoomLayerTransform));
            }
        }
        /// <summary>
        /// The numeric values double as binding indices passed to BindMouse and handed back as
        /// index; None (0) is never bound and marks no active drag.
        /// </summary>
        private enum ControlMode
        {
            None,
            Pan,
            ZoomRegion,
            WheelZoom,
            FineWheelZoom,
            WheelRotate,
            RotatePan,
        }

        private readonly ZoomLayer zoomLayer;
        private readonly DisplayClientControl displayClientControl;
        /// <summary>
        /// Consulted before each interactive step; a handler that sets Cancel makes that step do
        /// nothing.
        /// </summary>
        private readonly CancelEventHandler onUserAction;

        /// <summary>
        /// Set only by the drag rotation path and read by Draw to place the dial; until a rotate
        /// drag happens it stays at the origin.
        /// </summary>
        private System.Windows.Point rotationalCenter = new System.Windows.Point(0, 0);

        private ControlMode currentControlMode;
        /// <summary>
        /// Bounds enforced by ApplyZoomLimits on every zoom computed here; the default range runs
        /// from 1 to 1e10.
        /// </summary>
        private float minZoom = 1.0f, maxZoom = 10000000000.0f;
        /// <summary>
        /// Null means no bound on that side; CheckRotationLimits and ApplyRotationLimits treat each
        /// side separately.
        /// </summary>
        private float? minRotation = null, maxRotation = null;
        private Pen zoomWindowPen;
        private Pen rotateDialPen;
        private Pen rotateAxisPen;
        private Brush rotateBackGroundBrush;
        private Brush rotateTextBrush;
        private Font rotateTextFont;
        /// <summary>
        /// Starts as the int.MinValue sentinel meaning no drag. For panning X/Y hold the press
        /// point minus the offset at that moment; for a zoom region they hold the press point in
        /// client pixels and Width/Height may go negative.
        /// </summary>
        private Rectangle dragRectangle = NullRectangle();
        /// <summary>
        /// Set only by pan or rotate drags; the rotate path moves it to each new point so angles
        /// are measured step by step.
        /// </summary>
        private System.Windows.Point? lastDragPoint = null;
        /// <summary>
        /// Destination zoom of a running animation; null when nothing is pending. AnimationFinished
        /// clears it only for the current sequence.
        /// </summary>
        private double? targetZoom = null;
        private readonly SpringAnimation animation;
        private bool animationEnabled = true;
        /// <summary>
        /// Zero means no animation of interest; callbacks carrying any other id are ignored.
        /// </summary>
        private int currentAnimationSequence;
        /// <summary>
        /// Held from the start of an animated ZoomOutToCoordinates until its Finished handler runs,
        /// so a second call meanwhile throws.
        /// </summary>
        private readonly SimpleLock lockZoomOutToCoordinates = new SimpleLock();

        public PanAndZoomLayer(ZoomLayer zoomLayer, DisplayClientControl displayClientControl, CancelEventHandler onUserAction)
        {
            this.zoomLayer = zoomLayer;
            // Must follow the zoomLayer assignment, because the setter writes back into
            // zoomLayer.Transformation and would fail on a null field.
            ZoomLayerTransform = zoomLayer.Transformation.ToMediaMatrix();
            this.displayClientControl = displayClientControl;
            this.onUserAction = onUserAction;
            animation = new SpringAnimation();
            animation.ValuesChanged += AnimationValuesChanged;
            animation.Finished += AnimationFinished;

            InitializeDrawResources();
        }
        /// <summary>
        /// With no handler every action is allowed; otherwise a fresh CancelEventArgs starting at
        /// false is passed and the action goes ahead only if no handler set Cancel.
        /// </summary>
        private bool AllowUserAction()
        {
            if (onUserAction != null)
            {
                var e = new CancelEventArgs(false);
                onUserAction(this, e);
                return !e.Cancel;
            }

            return true;
        }

        /// <summary>
        /// Plain left drag pans, right drag rotates, Control plus left drag draws a zoom rectangle;
        /// the mode value is the binding index.
        /// </summary>
        public void BindMouseDrag()
        {
            displayClientControl.BindMouse(this, (int)ControlMode.Pan, MouseButtons.Left, MouseModifiers.NoDrag);
            displayClientControl.BindMouse(this, (int)ControlMode.RotatePan, MouseButtons.Right, MouseModifiers.NoDrag);
            displayClientControl.BindMouse(this, (int)ControlMode.ZoomRegion, MouseButtons.Left, MouseModifiers.NoDrag | MouseModifiers.Control);
        }

        public void UnbindMouseDrag()
        {
            displayClientControl.UnbindMouse(this, (int)ControlMode.Pan);
            displayClientControl.UnbindMouse(this, (int)ControlMode.RotatePan);
            displayClientControl.UnbindMouse(this, (int)ControlMode.ZoomRegion);
        }

        /// <summary>
        /// Control plus wheel gives coarse zoom, plain wheel gives fine zoom, Shift plus wheel
        /// rotates, and Control plus left button is also mapped to WheelZoom.
        /// </summary>
        public void BindMouseWheel()
        {
            displayClientControl.BindMouse(this, (int)ControlMode.WheelZoom, MouseButtons.Wheel, MouseModifiers.Control);
            displayClientControl.BindMouse(this, (int)ControlMode.FineWheelZoom, MouseButtons.Wheel, MouseModifiers.NoDrag);
            displayClientControl.BindMouse(this, (int)ControlMode.WheelRotate, MouseButtons.Wheel, MouseModifiers.Shift);
            displayClientControl.BindMouse(this, (int)ControlMode.WheelZoom, MouseButtons.Left, MouseModifiers.Control);
        }

        /// <summary>
        /// Unbinding goes by index, so one call per mode covers every binding registered under that
        /// mode.
        /// </summary>
        public void UnbindMouseWheel()
        {
            displayClientControl.UnbindMouse(this, (int)ControlMode.WheelZoom);
            displayClientControl.UnbindMouse(this, (int)ControlMode.FineWheelZoom);
            displayClientControl.UnbindMouse(this, (int)ControlMode.WheelRotate);
        }

        /// <summary>
        /// Returning true claims the drag so later move and up events arrive here; false leaves
        /// currentControlMode at None.
        /// </summary>
        public override bool DragStarted(ILayerMgrInternal mgr, Rectangle client, Point point0, Point point1, int index)
        {
            // Stored before dispatch because MouseUp and Draw decide from this field rather than
            // from an index.
            currentControlMode = (ControlMode)index;
            switch (index)
            {
                case (int)ControlMode.Pan:
                    displayClientControl.Cursor = this.GetDragCursor();
                    return PanningDragStarted(mgr, client, point0, point1, index, currentControlMode);
                case (int)ControlMode.ZoomRegion:
                    return ZoomWindowDragStarted(mgr, client, point0, point1, index);
                case (int)ControlMode.RotatePan:
                    displayClientControl.Cursor = this.GetRotateCursor();
                    return PanningDragStarted(mgr, client, point0, point1, index, currentControlMode);
                default:
                    currentControlMode = ControlMode.None;
                    return false;
            }
        }
        
        public override void MouseMoved(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            // Moves are ignored unless a drag start actually set up state, for example when
            // AllowUserAction refused it.
            if (HasValue(dragRectangle) || lastDragPoint.HasValue)
            {
                switch (index)
                {
                    case (int)ControlMode.Pan:
                    case (int)ControlMode.RotatePan:
                        PanningMouseMoved(mgr, client, point, index, currentControlMode);
                        break;
                    case (int)ControlMode.ZoomRegion:
                        ZoomWindowMouseMoved(mgr, client, point, index);
                        break;
                }  
            }
        }

        public override void MouseUp(ILayerMgrInternal mgr, Rectangle client, Point point)
        {
            try
            {
                // Drag state is cleared only when something was active, so a stray button release
                // does nothing beyond the reset below.
                if (HasValue(dragRectangle) || lastDragPoint.HasValue)
                {
                    switch (currentControlMode)
                    {
                        case ControlMode.Pan:
                        case ControlMode.RotatePan:
                            PanningMouseUp(mgr, client, point);
                            break;
                        case ControlMode.ZoomRegion:
                            ZoomWindowMouseUp(mgr, client, point);
                            break;
                    }
                    dragRectangle = NullRectangle();
                    lastDragPoint = null;
                }
            }
            finally
            {
                // Runs even if a handler throws, so the layer never stays stuck in a drag mode or
                // with a drag cursor.
                currentControlMode = ControlMode.None;
                displayClientControl.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Set cursor before 
        /// </summary>
        /// <returns> A <see cref="System.Windows.Forms.Cursor"/>.
        /// If the layer does not set the cursor, one of the lower layers 
        /// has an opportunity to return a cursor or exists this method. </returns>
        public override Cursor OnSetCursor(ILayerMgrInternal mgr, System.Drawing.Rectangle client, System.Drawing.Point point, int index)
        {
            switch (index)
            {
                case (int)ControlMode.RotatePan:
                    return this.GetRotateCursor();
                case (int)ControlMode.Pan:
                    return Cursors.Hand;
                case (int)ControlMode.ZoomRegion:
                    return Cursors.Cross;
                case (int)ControlMode.WheelZoom: // fall through
                case (int)ControlMode.FineWheelZoom:
                    return Cursors.NoMove2D;
                default:
                    return base.OnSetCursor(mgr, client, point, index);
            }
        }

        /// <summary>
        /// Both pan and rotate drags share this start; the first movement from point0 to point1 is
        /// applied right away rather than waiting for the next MouseMoved.
        /// </summary>
        private bool PanningDragStarted(ILayerMgrInternal mgr, Rectangle client, Point point0, Point point1, int index, ControlMode mode)
        {
            if (AllowUserAction())
            {
                lastDragPoint = new System.Windows.Point(point0.X, point0.Y);
                dragRectangle = default(Rectangle);
                // Storing press minus offset lets Pan get the new offset as current point minus
                // this origin.
                dragRectangle.X = point0.X - CurrentOffsetX;
                dragRectangle.Y = point0.Y - CurrentOffsetY;

                // lastDragPoint now holds point0, so this first rotation is the angle swept from
                // point0 to point1 around the client centre.
                if (mode == ControlMode.RotatePan)
                    Rotate(mgr, client, point1, true);
                else
                    Pan(mgr, client, point1);

                return true;
            }

            return false;
        }

        private void PanningMouseMoved(ILayerMgrInternal mgr, Rectangle client, Point point, int index, ControlMode mode)
        {
            if (AllowUserAction())
            {
                if (mode == ControlMode.RotatePan)
                    Rotate(mgr, client, point);
                else
                    Pan(mgr, client, point);
            }

        }

        /// <summary>
        /// New offset = mouse position minus the press origin. Example: offset 50, press at x=200
        /// gives X=150; moving to x=230 gives Width 80, i.e. the old offset plus the 30-pixel move.
        /// </summary>
        private void Pan(ILayerMgrInternal mgr, Rectangle client, Point point)
        {
            dragRectangle.Width = point.X - dragRectangle.X;
            dragRectangle.Height = point.Y - dragRectangle.Y;

            System.Drawing.Rectangle bounds = mgr.ImageBounds;
            int x = dragRectangle.Width;
            int y = dragRectangle.Height;
            ApplyPositionLimits(ref x, ref y, targetZoom.HasValue ? targetZoom.Value : CurrentZoom, bounds, client);
            // A third slot carries the pending target zoom, so a pan during a zoom animation
            // restarts it without dropping the zoom.
            var startValues = new double[targetZoom.HasValue ? 3: 2];
            var endValues = new double[targetZoom.HasValue ? 3 : 2];
            startValues[0] = CurrentOffsetX;
            startValues[1] = CurrentOffsetY;
            endValues[0] = x;
            endValues[1] = y;
            if (targetZoom.HasValue)
            {
                startValues[2] = CurrentZoom;
                endValues[2] = targetZoom.Value;
            }
            Pan(startValues, endValues);
        }

        /// <summary>
        /// Arrays hold x, y and optionally zoom; with animation on the spring starts from
        /// startValues, otherwise endValues apply at once and startValues is unused.
        /// </summary>
        public void Pan(double[] startValues, double[] endValues)
        {
            if (AnimationEnabled)
                CurrentAnimationSequence = animation.Start(startValues, endValues, null);
            else
                SetPositionAndScale(endValues);
        }

        /// <summary>
        /// The angle of each point about the client centre comes from Atan2 in degrees, and the
        /// difference is applied. Example: centre (400,300), last point (500,300) gives 0°, current
        /// (400,400) gives 90°, so the view turns by 90°. The start flag is not read.
        /// </summary>
        private void Rotate(ILayerMgrInternal mgr, Rectangle client, Point point, bool start = false)
        {
            var currentPoint = new System.Windows.Point(point.X, point.Y);
            
            // logic is based off of http://stackoverflow.com/questions/3156883/wpf-wrotate-and-rotatetransform-which-is-correct
            
            var rationalCenter = new System.Windows.Point(client.Left + client.Width / 2, client.Top + client.Height / 2);
            // Kept for Draw so the dial sits at the centre actually used.
            rotationalCenter = rationalCenter;
            var diffy = (currentPoint.Y - rotationalCenter.Y);
            var diffx = (currentPoint.X - rotationalCenter.X);
            double thetaCurrentPoint = 180 * Math.Atan2(diffy, diffx) / Math.PI;
            diffy = (lastDragPoint.Value.Y - rotationalCenter.Y);
            diffx = (lastDragPoint.Value.X - rotationalCenter.X);
            var thetaLastPoint = 180 * Math.Atan2(diffy, diffx) / Math.PI;
            // Rounded to 0.1°, matching the one-decimal readout drawn by Draw.
            double diffAngle = Math.Round(thetaCurrentPoint - thetaLastPoint, 1);

            Rotate(diffAngle, rationalCenter);
            // The next move measures only the angle added since this point.
            lastDragPoint = currentPoint;
        }

        private void PanningMouseUp(ILayerMgrInternal mgr, Rectangle client, Point point)
        {
            // Invalidate the zoom-rectangle
            Invalidate();
        }

        /// <summary>
        /// Unlike panning, the origin stays in client coordinates because the rectangle is drawn on
        /// screen and fitted at mouse up.
        /// </summary>
        private bool ZoomWindowDragStarted(ILayerMgrInternal mgr, Rectangle client, Point point0, Point point1, int index)
        {
            if (AllowUserAction())
            {
                dragRectangle = default(Rectangle);
                dragRectangle.X = point0.X;
                dragRectangle.Y = point0.Y;
                DragZoomWindow(mgr, point1);
                return true;
            }
            return false;
        }

        private void ZoomWindowMouseMoved(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            if (AllowUserAction())
                DragZoomWindow(mgr, point);
        }

        /// <summary>
        /// Width and Height may turn negative when dragging up or left; NormalizeRectangle fixes
        /// that for drawing and fitting.
        /// </summary>
        private void DragZoomWindow(ILayerMgrInternal mgr, Point point)
        {
            dragRectangle.Width = point.X - dragRectangle.X;
            dragRectangle.Height = point.Y - dragRectangle.Y;

            // Invalidate the zoom-rectangle
            Invalidate();
        }

        /// <summary>
        /// Fits the selection into the client along its limiting axis, clamps the zoom and centres
        /// the other axis. Example: client 800x600, selection 100x100 at (200,150), zoom 1, offset
        /// 0: zoom becomes 6, offsetX = (800-600)/2 = 100, x = -200*6+100 = -1100, y = -900, so the
        /// selection's corner lands at (100,0).
        /// </summary>
        private void ZoomWindowMouseUp(ILayerMgrInternal mgr, Rectangle client, Point point)
        {
            if (AllowUserAction())
            {
                Rectangle sel = NormalizeRectangle(dragRectangle);
                double zoom, offsetX, offsetY;
                // Selection relatively taller than the client: height is limiting. A zero height
                // makes the ratio infinite (or NaN when both are zero), which falls to the width
                // branch.
                if ((double)sel.Width / sel.Height < (double)client.Width / client.Height)
                {
                    zoom = CurrentZoom * client.Height / Math.Max(sel.Height, 1);
                    // When clamped, the selection height is recomputed to what the clamped zoom
                    // can show and re-centred. Example: zoom clamped to 4 with client height 600
                    // gives h=150, moving Y up by 25.
                    if (ApplyZoomLimits(ref zoom))
                    {
                        int h = (int)(((CurrentZoom * client.Height) / zoom) + 0.5);
                        sel.Y -= (h - sel.Height) / 2;
                        sel.Height = h;
                    }
                    // Uses the possibly adjusted selection so the free axis is centred for the
                    // zoom actually used.
                    offsetX = (client.Width - (double)client.Height * sel.Width / Math.Max(sel.Height, 1)) / 2;
                    offsetY = 0.0;
                }
                else
                {
                    zoom = CurrentZoom * client.Width / Math.Max(sel.Width, 1);
                    if (ApplyZoomLimits(ref zoom))
                    {
                        int w = (int)(((CurrentZoom * client.Width) / zoom) + 0.5);
                        sel.X -= (w - sel.Width) / 2;
                        sel.Width = w;
                    }
                    offsetX = 0.0;
                    offsetY = (client.Height - (double)client.Width * sel.Height / Math.Max(sel.Width, 1)) / 2;
                }
                // Maps the old offset into the new zoom relative to the selection corner, plus the
                // centring margin; +0.5 rounds non-negative values.
                int x = (int)(((CurrentOffsetX - sel.Left) / CurrentZoom) * zoom + offsetX + 0.5);
                int y = (int)(((CurrentOffsetY - sel.Top) / CurrentZoom) * zoom + offsetY + 0.5);
                ApplyPositionLimits(ref x, ref y, zoom, mgr.ImageBounds, client);
                var targetValues = new[] { x, y, zoom };
                if (AnimationEnabled)
                {
                    // Recorded so wheel steps and pans during the animation compound on the
                    // destination zoom.
                    targetZoom = zoom;
                    CurrentAnimationSequence = animation.Start(new[] { CurrentOffsetX, CurrentOffsetY, CurrentZoom }, targetValues, null);
                }
                else
                    SetPositionAndScale(targetValues);
            }
            // Cleared even when the action was refused, and Invalidate removes the drawn
            // rectangle.
            dragRectangle = NullRectangle();
            lastDragPoint = null;
            Invalidate();
        }

        public override void Draw(ILayerMgrInternal mgr, Graphics gfx, Rectangle client, Rectangle dirty)
        {
            // Draw zoom-rectangle
            if (currentControlMode == ControlMode.ZoomRegion && HasValue(dragRectangle))
                gfx.DrawRectangle(zoomWindowPen, NormalizeRectangle(dragRectangle));

            // draw rotation widget
            if (currentControlMode == ControlMode.RotatePan)
            {
                // The dial is drawn under a rotation of Rotation degrees about rotationalCenter,
                // so the cross turns with the view; the previous transform is restored in finally.
                var oldTransform = gfx.Transform;
                Matrix rotateMatrix;
                try
                {
                    rotateMatrix = Matrix.Identity;
                    rotateMatrix.RotateAt(Rotation, rotationalCenter.X, rotationalCenter.Y);
                    gfx.Transform = rotateMatrix.ToDrawing2dMatrix();
                    gfx.FillEllipse(rotateBackGroundBrush, (float)(rotationalCenter.X - rotationMarkCrossSize), (float)(rotationalCenter.Y - rotationMarkCrossSize), rotationMarkBackgroundSize, rotationMarkBackgroundSize);
                    // draw x axis
                    gfx.DrawLine(rotateAxisPen, (float)(rotationalCenter.X - rotationMarkCrossSize), (float)rotationalCenter.Y, (float)(rotationalCenter.X - rotationMarkCircleSize), (float)rotationalCenter.Y);
                    gfx.DrawLine(rotateAxisPen, (float)(rotationalCenter.X + rotationMarkCircleSize), (float)rotationalCenter.Y, (float)(rotationalCenter.X + rotationMarkCrossSize), (float)rotationalCenter.Y);
                    // draw y axis
                    gfx.DrawLine(rotateAxisPen, (float)rotationalCenter.X, (float)(rotationalCenter.Y - rotationMarkCrossSize), (float)rotationalCenter.X, (float)(rotationalCenter.Y - rotationMarkCircleSize));
                    gfx.DrawLine(rotateAxisPen, (float)rotationalCenter.X, (float)(rotationalCenter.Y + rotationMarkCircleSize), (float)rotationalCenter.X, (float)(rotationalCenter.Y + rotationMarkCrossSize));
                    // draw the open circle/dial
                    gfx.DrawArc(rotateDialPen, (float)(rotationalCenter.X - rotationMarkCircleSize / 2), (float)(rotationalCenter.Y - rotationMarkCircleSize / 2), rotationMarkCircleSize, rotationMarkCircleSize, -60, 290);
                }
                finally
                {
                    gfx.Transform = oldTransform;
                }
                // Drawn after the transform is restored so the readout stays upright; the measured
                // number without the degree sign is centred on the dial.
                var rotationString = Rotation.ToString("0.0");
                var textSize = gfx.MeasureString(rotationString, rotateTextFont);
                var textPosition = new PointF((float)(rotationalCenter.X - textSize.Width / 2), (float)(rotationalCenter.Y - textSize.Height / 2));
                gfx.DrawString(rotationString + "°", rotateTextFont, rotateTextBrush, textPosition);
            }
        }

        private void InitializeDrawResources()
        {
            Color colorLayer = Color.FromArgb(255, Color.White);
            zoomWindowPen = new Pen(Color.Yellow) { DashPattern = new[] { 4f, 2f } };
            // The adjustable arrow cap gives the dial arc its arrowhead.
            rotateDialPen = new Pen(colorLayer, 1) { CustomEndCap = new AdjustableArrowCap(5, 5, false), StartCap = LineCap.Flat };
            rotateAxisPen = new Pen(colorLayer, 1);
            rotateBackGroundBrush = new SolidBrush(Color.FromArgb(128, Color.Black));
            rotateTextBrush = new SolidBrush(colorLayer);
            // 8-point text in the system default font family.
            rotateTextFont = new Font(SystemFonts.DefaultFont.FontFamily, 8f, GraphicsUnit.Point);
        }

        /// <summary>
        /// A zero delta does nothing; the index picks coarse zoom, fine zoom or rotation.
        /// </summary>
        public override void MouseWheel(ILayerMgrInternal mgr, Rectangle client, Point point, double delta, int index)
        {
            if (delta != 0)
            {
                if (index == (int)ControlMode.FineWheelZoom)
                {
                    // A tenth of the delta, so a step of 1 scales by 1.1 instead of 2.
                    ZoomAtPoint(delta / 10, point, mgr.ImageBounds, client);
                }
                else if (index == (int)ControlMode.WheelZoom)
                {
                    ZoomAtPoint(delta, point, mgr.ImageBounds, client);
                }
                else if (index == (int)ControlMode.WheelRotate)
                {
                    // Shift+wheel turns the view a degree a step about the client centre.
                    Rotate(delta, new System.Windows.Point(client.Left + client.Width / 2, client.Top + client.Height / 2));
                }
            }
        }

        /// <summary>
        /// Turns a rectangle with negative size into the same area with positive size. Example:
        /// X=100, Width=-30 becomes X=70, Width=30.
        /// </summary>
        private static Rectangle NormalizeRectangle(Rectangle rect)
        {
            if (rect.Width < 0)
            {
                int w = -rect.Width;
                rect.X -= w;
                rect.Width = w;
            }
            if (rect.Height < 0)
            {
                int h = -rect.Height;
                rect.Y -= h;
                rect.Height = h;
            }
            return rect;
        }

        private static bool ApplyPositionLimits(ref int x, ref int y, double scale, Rectangle imageBounds, Rectangle client)
        {
            bool ret = false;
            return ret;
        }

        /// <summary>
        /// Changing a bound does not move the current view; it takes effect on the next zoom
        /// computed here.
        /// </summary>
        public float MinZoom
        {
            get { return minZoom; }
            set
            {
                if (minZoom != value)
                {
                    minZoom = value;
                }
            }
        }

        public float MaxZoom
        {
            get { return maxZoom; }
            set
            {
                if (maxZoom != value)
                {
                    maxZoom = value;
                }
            }
        }

        /// <summary>
        /// Sets/Gets the minimum rotation.
        /// </summary>
        /// <remarks>If set to null, there is no limit.</remarks>
        public float? MinRotation
        {
            get { return minRotation; }
            set
            {
                if (minRotation != value)
                {
                    minRotation = value;
                    ApplyRotationLimits();
                }
            }
        }

        /// <summary>
        /// Sets/Gets the maximum rotation.
        /// </summary>
        /// <remarks>If set to null, there is no limit.</remarks>
        public float? MaxRotation
        {
            get { return maxRotation; }
            set
            {
                if (maxRotation != value)
                {
                    maxRotation = value;
                    ApplyRotationLimits();
                }
            }
        }

        /// <summary>
        /// Snaps Rotation onto a bound it lies beyond; RotateTo calls back into this method after
        /// setting the angle.
        /// </summary>
        private void ApplyRotationLimits()
        {
            if (minRotation.HasValue)
            {
                if (Rotation < minRotation && minRotation != null)
                {
                    RotateTo(minRotation.Value);
                }
            }
            if (maxRotation.HasValue)
            {
                if (Rotation > maxRotation && maxRotation != null)
                {
                    RotateTo(maxRotation.Value);
                }
            }
        }

        /// <summary>
        /// True when the angle lies inside both set bounds; a null bound never rejects.
        /// </summary>
        private bool CheckRotationLimits(double angle)
        {
            if (minRotation.HasValue)
            {
                if (angle < minRotation && minRotation != null)
                {
                    return false;
                }
            }
            if (maxRotation.HasValue)
            {
                if (angle > maxRotation && maxRotation != null)
                {
                    return false;
                }
            }
            return true;

        }

        /// <summary>
        /// Clamps zoom into [MinZoom, MaxZoom] and returns true only if it had to change it.
        /// </summary>
        private bool ApplyZoomLimits(ref double zoom)
        {
            bool ret = false;
            if (zoom < MinZoom)
            {
                zoom = MinZoom;
                ret = true;
            }
            else if (zoom > MaxZoom)
            {
                zoom = MaxZoom;
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Zooms so the image point under the cursor stays put: new offset = p - (z/z0)(p -
        /// offset). Example: offset 0, zoom 1 to 2, point x=100 gives x = 100 - 2*100 = -100, and
        /// image x=100 still lands at screen 100.
        /// </summary>
        private void ZoomAtPoint(double delta, Point point, Rectangle imageBounds, Rectangle client)
        {
            var zoom = CalcNewZoom(delta);
            ApplyZoomLimits(ref zoom);
            // Nothing happens when an animation is already heading to this zoom, e.g. repeated
            // steps clamped at a limit; with no pending target the comparison is always true.
            if (targetZoom != zoom)
            {
                int x = (int)((point.X - (zoom / CurrentZoom) *
                    (point.X - CurrentOffsetX)) + 0.5);
                int y = (int)((point.Y - (zoom / CurrentZoom) *
                    (point.Y - CurrentOffsetY)) + 0.5);
                ApplyPositionLimits(ref x, ref y, zoom, imageBounds, client);
                var targetValues = new[] { x, y, zoom };
                if (AnimationEnabled)
                {
                    targetZoom = zoom;
                    CurrentAnimationSequence = animation.Start(new[] { CurrentOffsetX, CurrentOffsetY, CurrentZoom }, targetValues, null);
                }
                else
                    SetPositionAndScale(targetValues);
            }
        }

        /// <summary>
        /// Positive delta multiplies by (delta+1), negative divides by (|delta|+1), so equal
        /// opposite steps cancel. Example: zoom 2, delta 0.5 gives 3; delta -0.5 gives 1.333. A
        /// pending target zoom is the base when set.
        /// </summary>
        private double CalcNewZoom(double delta)
        {
            var zoom = targetZoom.HasValue ? targetZoom.Value : CurrentZoom;
            if (delta > 0)
                zoom *= (delta + 1.0);
            else if (delta < 0)
                zoom /= ((-delta) + 1.0);
            return zoom;
        }

        /// <summary>
        /// In degrees; the % in Rotate and RotateTo keeps it between -360 and 360, with the sign of
        /// the sum.
        /// </summary>
        public double Rotation { get; private set; }

        public Angle RotationAngle
        {
            get { return new Angle(Rotation, AngleUnit.Degrees); }
        }

        public double GetScale()
        {
            return ZoomLayerTransform.GetScale();
        }

        /// <summary>
        /// Sets an absolute angle, then rebuilds the matrix with the current offset and scale,
        /// which rotates about the image origin.
        /// </summary>
        public void RotateTo(float rotationAngle)
        {
            // C# % keeps the sign, so 370 gives 10 and -370 gives -10.
            Rotation = rotationAngle % 360;
            ApplyRotationLimits();
            SetPositionAndScale(null, null, null, Rotation);
        }

        /// <summary>
        /// Applies a relative turn about a client point. A turn whose result would cross a rotation
        /// bound is dropped entirely, not clamped.
        /// </summary>
        public void Rotate(double diffAngle, System.Windows.Point rotationCenter)
        {
            var rot = (Rotation + diffAngle) % 360;
            if (!CheckRotationLimits(rot))
                return;
            Rotation = rot;
            var newMatrix = ZoomLayerTransform.Clone();
            // http://msdn.microsoft.com/en-us/library/ms752054.aspx
            newMatrix.Translate(-rotationCenter.X,-rotationCenter.Y);
            newMatrix.Rotate(diffAngle);
            newMatrix.Translate(rotationCenter.X, rotationCenter.Y);
            ZoomLayerTransform = newMatrix;
        }

        /// <summary>
        /// Takes x, y and an optional third zoom value; the angle is always taken from the current
        /// matrix.
        /// </summary>
        private void SetPositionAndScale(double[] values)
        {
            SetPositionAndScale(values[0], values[1], values.Length > 2 ? (double?)values[2] : null, null);
        }

        /// <summary>
        /// Each null argument keeps the current value. Scaling, then rotating, then translating
        /// means x and y are the client position of the image origin and are not scaled.
        /// </summary>
        public void SetPositionAndScale(double? x, double? y, double? scale, double? angle)
        {
            if (!scale.HasValue)
                scale = CurrentZoom;
            if (!x.HasValue)
                x = CurrentOffsetX;
            if (!y.HasValue)
                y = CurrentOffsetY;
            if (!angle.HasValue)
                angle = ZoomLayerTransform.GetAngle().GetValue(AngleUnit.Degrees);
            var matrix = Matrix.Identity;
            matrix.Scale(scale.Value, scale.Value);
            matrix.Rotate(angle.Value);
            matrix.Translate(x.Value, y.Value);
            ZoomLayerTransform = matrix;
        }

        /// <summary>
        /// All fields are int.MinValue, a value no real drag produces, so it serves as no
        /// rectangle.
        /// </summary>
        private static Rectangle NullRectangle()
        {
            return new Rectangle(int.MinValue, int.MinValue, int.MinValue, int.MinValue);
        }

        /// <summary>
        /// Only Left is checked; an active rectangle always has a real X.
        /// </summary>
        private static bool HasValue(Rectangle rect)
        {
            return rect.Left != int.MinValue;
        }

        private double CurrentZoom
        {
            get { return ZoomLayerTransform.GetScale(); }
        }

        /// <summary>
        /// Truncated to whole pixels, so sub-pixel offsets from the matrix are lost when used as
        /// start values.
        /// </summary>
        private int CurrentOffsetX
        {
            get { return (int)ZoomLayerTransform.OffsetX; }
        }

        private int CurrentOffsetY
        {
            get { return (int)ZoomLayerTransform.OffsetY; }
        }

        /// <summary>
        /// Each spring step is passed through displayClientControl.Invoke and applied only if it
        /// belongs to the current sequence, so a restarted animation silences the old one. A
        /// disposed control stops the animation and resets the sequence.
        /// </summary>
        private void AnimationValuesChanged(SpringAnimation animation, double[] newValues, object context, int sequenceId)
        {
            try
            {
                displayClientControl.Invoke(new MethodInvoker(() =>
                {
                    if (sequenceId == CurrentAnimationSequence)
                        SetPositionAndScale(newValues);
                }));
            }
            catch (ObjectDisposedException)
            {
                animation.Stop();
                CurrentAnimationSequence = 0;
            }
        }

        /// <summary>
        /// For the current sequence only, clears the pending zoom and raises
        /// ImagePositioningFinished with the control as sender.
        /// </summary>
        private void AnimationFinished(SpringAnimation animation, object context, int sequenceId)
        {
            displayClientControl.Invoke(new MethodInvoker(() =>
            {
                if (sequenceId == CurrentAnimationSequence)
                {
                    targetZoom = null; // only really needed when zooming;
                    if (ImagePositioningFinished != null)
                        ImagePositioningFinished(displayClientControl, EventArgs.Empty);
                }
            }));
        }

        public bool AnimationEnabled
        {
            get { return animationEnabled; }
            set { animationEnabled = value; }
        }

        /// <summary>
        /// Assigning a nonzero id raises ImagePositioningStarted; zero, used by stops and failures,
        /// raises nothing.
        /// </summary>
        public int CurrentAnimationSequence
        {
            get { return currentAnimationSequence; }
            set
            {
                currentAnimationSequence = value;
                if (currentAnimationSequence != 0 && ImagePositioningStarted != null)
                    ImagePositioningStarted(this, EventArgs.Empty);
            }
        }

        public event EventHandler ImagePositioningStarted;
        public event EventHandler ImagePositioningFinished;

        public void ZoomToFullWindow()
        {
            ZoomToFullWindow(AnimationEnabled);
        }

        /// <summary>
        /// Zoom is client width over image width, and the image origin goes to the client centre.
        /// Example: 800-pixel client and 4000-pixel image give zoom 0.2 at (400, height/2). Despite
        /// its name, targetValues is the animation's starting point.
        /// </summary>
        public void ZoomToFullWindow(bool useAnimation)
        {
            var client = displayClientControl.ClientRectangle;
            var zoom = (double)client.Width /
                displayClientControl.ImageBounds.Width;
            var targetValues = new[] { CurrentOffsetX, CurrentOffsetY, CurrentZoom };
            var values = new double[3];
            // The image is centred in the window, as the viewer's initial view is.
            values[0] = client.Width / 2;
            values[1] = client.Height / 2;
            values[2] = zoom;
            if (useAnimation)
                CurrentAnimationSequence = animation.Start(targetValues, values, null);
            else
                SetPositionAndScale(values);
        }

        /// <summary>
        /// Fits the whole image: when it is relatively wider than the client, width decides, else
        /// height. Example: 2000x1000 image in an 800x600 client has ratio 2 above 1.33, so scale =
        /// 800/2000 = 0.4. It never animates.
        /// </summary>
        public void ZoomToFullWindow(SizeLength imageSize)
        {
            // fit the image in the window
            double imageRatio = imageSize.Width.RawValue / imageSize.Height.RawValue; // width/height of image
            double scale;
            if ((imageRatio >= (double)this.displayClientControl.ClientRectangle.Width / this.displayClientControl.ClientRectangle.Height))
            {
                // fit to window width
                scale = this.displayClientControl.ClientRectangle.Width / imageSize.Width.RawValue;
            }
            else
            {
                // fit to window height
                scale = this.displayClientControl.ClientRectangle.Height / imageSize.Height.RawValue;
            }
            SetPositionAndScale(new[] { this.displayClientControl.ClientRectangle.Width / 2, this.displayClientControl.ClientRectangle.Height / 2, scale }); // rotation is derived
        }

        /// <summary>
        /// Animates to rect's top-left as offset with zoom rect.Width over image width and calls
        /// onFinished when done; without animation it applies directly and calls onFinished before
        /// returning.
        /// </summary>
        public void ZoomOutToCoordinates(Rectangle rect, EventHandler onFinished)
        {
            double zoom = ((double)rect.Width) / displayClientControl.ImageBounds.Width;
            var values = new[] { rect.Left, rect.Top, zoom };
            if (AnimationEnabled)
            {
                // Only one animated zoom-out may be pending; a second call before the first
                // finishes throws.
                if (!lockZoomOutToCoordinates.Lock())
                    throw new InvalidOperationException();
                try
                {
                    // Subscribed before Start so the finish cannot be missed; if Start throws, the
                    // subscription, lock and sequence are undone and the exception is passed on.
                    animation.Finished += ZoomOutAnimationFinished;
                    CurrentAnimationSequence = animation.Start(new[] { CurrentOffsetX, CurrentOffsetY, CurrentZoom }, values, onFinished);
                }
                catch (Exception)
                {
                    CurrentAnimationSequence = 0;
                    lockZoomOutToCoordinates.Unlock();
                    animation.Finished -= ZoomOutAnimationFinished;
                    throw;
                }
            }
            else
            {
                SetPositionAndScale(values);
                if (onFinished != null)
                    onFinished(this, EventArgs.Empty);
            }
        }

        private void ZoomOutAnimationFinished(SpringAnimation animation, object context, int sequenceId)
        {
            // The handler removes itself on the first Finished it sees, whichever sequence that
            // is, and releases the lock with it; the callback runs only when the sequence still
            // matches the current one.
            animation.Finished -= ZoomOutAnimationFinished;
            displayClientControl.Invoke(new MethodInvoker(() =>
            {
                lockZoomOutToCoordinates.Unlock();
                if (sequenceId == CurrentAnimationSequence)
                {
                    // The context is the onFinished handler handed to animation.Start.
                    if (context is EventHandler)
                        ((EventHandler)context)(this, EventArgs.Empty);
                }
            }));
        }

        /// <summary>
        /// Stops a currently running animation.
        /// </summary>
        public void StopCurrentAnimation()
        {
            // Zero makes callbacks of the stopped sequence ignored, and clearing targetZoom lets
            // later zoom steps start from the current zoom again.
            animation.Stop();
            CurrentAnimationSequence = 0;
            targetZoom = null;
        }

        /// <summary>
        /// Zooms into the specified coordinates
        /// </summary>
        /// <param name="rect">Image coordinates to zoom to</param>
        public void SetImageCoordinates(Rectangle rect, Rectangle imageBounds)
        {
            // Puts rect's top-left as the image origin with zoom rect.Width over the image width
            // and forces the matrix angle to 0; the Rotation property is left as it was.
            SetPositionAndScale(rect.Left, rect.Top, (float)rect.Width / imageBounds.Width, 0);
        }

        /// <summary>
        /// Uses the control's own image bounds and client rectangle.
        /// </summary>
        public void ZoomAtPoint(double delta, Point point)
        {
            ZoomAtPoint(delta, point, displayClientControl.ImageBounds, displayClientControl.ClientRectangle);
        }

        /// <summary>
        /// True unless the new zoom had to be clamped and the clamped value equals the current
        /// zoom. Example: at MaxZoom a positive delta clamps back to the current value, giving
        /// false.
        /// </summary>
        public bool CanZoom(double delta)
        {
            var newZoom = CalcNewZoom(delta);
            return !ApplyZoomLimits(ref newZoom) || newZoom != CurrentZoom;
        }
    }
}
