/*
 * Builds the viewer's layers on one 400 x 300 DisplayClientControl. It registers services, adds
 * the zoom, pan-and-zoom, drawing, hit-test and tile-selector layers, binds mouse buttons and
 * modifiers to layer actions, and sets the view so the stage origin is at the centre. The layers
 * share the project's Layers list and one ViewportTransform, which follows every zoom matrix
 * change. Tests drive it through the Control's mouse methods, UseTool, Drag, ViewOf and Paint.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;

using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Services;
using Rendario.Applications.Perseus.Views.ViewerControlComponents;
using Rendario.Imaging.DisplayClient;
using Buttons = Rendario.Imaging.DisplayClient.MouseButtons;

// libgdiplus measures and draws text unsafely across threads, so the painting tests run one at
// a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Rendario.Applications.Perseus.Views.Tests.ViewerControlComponents
{
    /// <summary>
    /// The viewer's layers on the display stand-in, added and bound as ViewerControl does for the
    /// navigation tool, at 100 000 pixels a metre (10 µm a pixel) with the stage origin in the
    /// middle of a 400 x 300 view.
    /// </summary>
    internal class ViewerStack
    {
        /// <summary>
        /// Passed as the scale to SetPositionAndScale; every probe point a test computes with
        /// ViewOf depends on it.
        /// </summary>
        public const double Scale = 1e5;

        /// <summary>
        /// Exposes the control's protected mouse handlers so tests can feed events without a window
        /// or message loop.
        /// </summary>
        public class Control : DisplayClientControl
        {
            public void Press(Point point, System.Windows.Forms.MouseButtons button = System.Windows.Forms.MouseButtons.Left)
            {
                // Press and Release carry a click count of 1, moves a count of 0, and all carry a
                // zero wheel delta.
                this.OnMouseDown(new MouseEventArgs(button, 1, point.X, point.Y, 0));
            }

            public void MoveTo(Point point, System.Windows.Forms.MouseButtons button = System.Windows.Forms.MouseButtons.Left)
            {
                this.OnMouseMove(new MouseEventArgs(button, 0, point.X, point.Y, 0));
            }

            public void Release(Point point, System.Windows.Forms.MouseButtons button = System.Windows.Forms.MouseButtons.Left)
            {
                this.OnMouseUp(new MouseEventArgs(button, 1, point.X, point.Y, 0));
            }

            public void LeaveControl()
            {
                this.OnMouseLeave(System.EventArgs.Empty);
            }

            public void Hover(Point point)
            {
                // A move with no button held, as the pointer makes when passing over the view.
                this.OnMouseMove(new MouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, point.X, point.Y, 0));
            }
        }

        public readonly Control Display = new Control { Size = new Size(400, 300) };
        public readonly PerseusProject Project = new PerseusProject();
        public readonly ServiceContainer Services = new ServiceContainer();
        public readonly LayerLockService Locks = new LayerLockService();
        public readonly PanAndZoomLayer PanAndZoom;
        public readonly ViewportTransform Transform;
        public readonly DrawingLayer Drawing;
        public readonly HitTestLayer HitTest;
        public readonly TileSelector TileSelector;

        public ViewerStack()
        {
            // The same LayerLockService is registered and kept in Locks, so a lock a test takes
            // through Locks is the one the layers see.
            this.Services.Register<ILayerLockService>(this.Locks);
            this.Services.Register<IConfigurationManager>(new ConfigurationManager());
            this.Services.Register<ILicenseManager>(new Rendario.Licensing.LicenseManager());
            this.Services.Register(new ViewerObjectsService());

            var zoomLayer = new ZoomLayer();
            this.Display.Add(zoomLayer);
            // With animation off, every pan and zoom applies before the call returns.
            this.PanAndZoom = new PanAndZoomLayer(zoomLayer, this.Display, null) { AnimationEnabled = false, MinZoom = 2000 };
            this.Transform = new ViewportTransform(this.PanAndZoom.ZoomLayerTransform, this.PanAndZoom);
            // Keeps Transform in step with the zoom matrix; without this, drawing, hit testing and
            // ViewOf would use a stale mapping.
            this.PanAndZoom.ZoomMatrixChanged += (s, e) => this.Transform.UpdateImageMediaTransform(e.Matrix);
            // Data is the project's live Layers list, so layers a test adds after construction are
            // drawn on the next Paint.
            this.Drawing = new DrawingLayer(Dispatcher.CurrentDispatcher, this.Services, new PluginContainer(), this.Transform)
            {
                Data = this.Project.Layers,
                ProjectData = this.Project,
                ImagePyramidProvider = new ImagePyramidProvider()
            };
            this.Display.Add(this.Drawing);
            this.Display.Add(this.PanAndZoom);
            this.PanAndZoom.BindMouseWheel();
            this.PanAndZoom.BindMouseDrag();

            this.HitTest = new HitTestLayer(this.Transform) { AllLayers = this.Project.Layers };
            this.TileSelector = new TileSelector(this.Transform) { AllLayers = this.Project.Layers };
            this.Display.Add(this.HitTest);
            // A plain left button goes both to the drawing layer's MoveResize and to the tile
            // selector's Select; Alt and Ctrl pick the selector's NudgeLeft and NudgeUp.
            this.Display.BindMouse(this.Drawing, (int)DrawingLayerMouseAction.MoveResize, Buttons.Left);
            this.Display.Add(this.TileSelector);
            this.Display.BindMouse(this.TileSelector, (int)TileSelectorMouseAction.NudgeLeft, Buttons.Left, MouseModifiers.Alt);
            this.Display.BindMouse(this.TileSelector, (int)TileSelectorMouseAction.NudgeUp, Buttons.Left, MouseModifiers.Ctrl);
            this.Display.BindMouse(this.TileSelector, (int)TileSelectorMouseAction.Select, Buttons.Left);

            // Puts stage (0, 0) at view pixel (200, 150) with no rotation.
            this.PanAndZoom.SetPositionAndScale(200, 150, Scale, 0);
        }

        /// <summary>
        /// Binds the left button to a drawing tool's function in place of move and resize.
        /// </summary>
        public void UseTool(DrawingLayerMouseAction action)
        {
            // Unbinds the current tool first so that the left button drives only one drawing
            // action at a time.
            this.Display.UnbindMouse(this.Drawing, (int)this.tool);
            this.Display.BindMouse(this.Drawing, (int)action, Buttons.Left);
            this.tool = action;
        }

        /// <summary>
        /// Starts as MoveResize to match the constructor's binding; otherwise the first UseTool
        /// would unbind the wrong action.
        /// </summary>
        private DrawingLayerMouseAction tool = DrawingLayerMouseAction.MoveResize;

        /// <summary>
        /// A single move between press and release, so a drag reports only its two end points.
        /// </summary>
        public void Drag(Point from, Point to)
        {
            this.Display.Press(from);
            this.Display.MoveTo(to);
            this.Display.Release(to);
        }

        /// <summary>
        /// The view pixel of a stage point given in micrometres.
        /// </summary>
        public Point ViewOf(double xMicrometers, double yMicrometers)
        {
            // ViewOf takes micrometres, and the transform takes metres.
            return this.Transform.StageToView(xMicrometers * 1e-6, yMicrometers * 1e-6);
        }

        public Bitmap Paint()
        {
            // Matches the control's size; the caller owns the bitmap and disposes it.
            var bitmap = new Bitmap(400, 300);
            using (Graphics gfx = Graphics.FromImage(bitmap))
            {
                // Only the drawing layer paints, over black, so any non-black pixel is its output.
                gfx.Clear(Color.Black);
                this.Drawing.Draw(this.Display, gfx, this.Display.ClientRectangle, this.Display.ClientRectangle);
            }
            return bitmap;
        }
    }
}
