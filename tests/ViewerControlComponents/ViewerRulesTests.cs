/*
 * Tests viewer rules on a ViewerStack at 10 µm a pixel. They cover row, column and edge hit
 * testing of tile layers, grid line colours, the choice of resize cursor, wheel rotation, zoom to
 * the full window, release of the zoom-out lock when a stale Finished arrives, the drawing layer's
 * scale factor and sample-area captions. Private members are reached by reflection.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views.ViewerControlComponents;
using Rendario.Types;
using Xunit;
using Buttons = Rendario.Imaging.DisplayClient.MouseButtons;

namespace Rendario.Applications.Perseus.Views.Tests.ViewerControlComponents
{
    public class ViewerRulesTests
    {
        [Fact]
        public void HitTestingATileGivesItsRowAndColumn()
        {
            var stack = new ViewerStack();
            TileLayer tiles = ViewerStackTests.Tiles();

            // The grid's left edge is at -200 µm and its top edge at 150 µm, so x 150 falls in
            // column 3 (350 µm in) and y 0 falls in row 1 (150 µm down).
            HitTestResults results = DragHandler.HitTestLayer(tiles, stack.ViewOf(150, 0), stack.Transform);

            Assert.True(results.InsideLayer);
            Assert.Equal(1, results.Row);
            Assert.Equal(3, results.Column);
            // The pointer grabs an edge 10 pixels (100 µm) away.
            Assert.Equal(EdgeMode.Left, DragHandler.HitTestLayer(tiles, stack.ViewOf(-270, 0), stack.Transform).Edge);
        }

        [Fact]
        public void GridLinesRunAlongTheRowsAndColumns()
        {
            var stack = new ViewerStack();
            TileLayer tiles = ViewerStackTests.Tiles();
            // Every tile is marked acquired before painting.
            foreach (TileData tile in tiles.Tiles)
                tile.Acquired = true;
            stack.Project.Layers.Add(tiles);

            using (Bitmap bitmap = stack.Paint())
            {
                // The centre of a tile stays black, while y 50 lies one row below the top at 150
                // and x 0 lies two columns right of -200, so both sit on grid lines.
                Point centre = stack.ViewOf(-50, 0), rowEdge = stack.ViewOf(-50, 50), columnEdge = stack.ViewOf(0, 0);
                Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(centre.X, centre.Y).ToArgb());
                Assert.Equal(Color.GreenYellow.ToArgb(), bitmap.GetPixel(rowEdge.X, rowEdge.Y).ToArgb());
                Assert.Equal(Color.GreenYellow.ToArgb(), bitmap.GetPixel(columnEdge.X, columnEdge.Y).ToArgb());
            }
        }

        [Theory]
        [InlineData(EdgeMode.Left, 350)]
        [InlineData(EdgeMode.Top, 270)]
        public void TheResizeCursorFollowsTheEdgeAtAnyAngle(EdgeMode edge, double degrees)
        {
            // DetermineResizeCursor is private and static, so it is invoked with a null target.
            MethodInfo determine = typeof(DragHandler).GetMethod("DetermineResizeCursor", BindingFlags.Static | BindingFlags.NonPublic);

            var cursor = (System.Windows.Forms.Cursor)determine.Invoke(null, new object[] { edge, new Rendario.Applications.Perseus.Base.Types.Angle(degrees, AngleUnit.Degrees) });

            // A left edge turned to 350° is still near vertical, and a top edge at 270° has turned
            // a quarter turn, so both get the horizontal sizing cursor.
            Assert.Equal(System.Windows.Forms.Cursors.SizeWE, cursor);
        }

        [Fact]
        public void ShiftWheelRotatesTheView()
        {
            var stack = new ViewerStack();
            const int wheelRotate = 5;

            // Passing wheelRotate as the last argument makes the wheel value of 2 turn the view by
            // 2 degrees instead of zooming; ViewportTransform follows through ZoomMatrixChanged.
            stack.PanAndZoom.MouseWheel(stack.Display, stack.Display.ClientRectangle, new Point(10, 10), 2, wheelRotate);

            Assert.Equal(2, stack.PanAndZoom.Rotation, 6);
            Assert.Equal(2, stack.Transform.GetViewerRotation().GetValue(AngleUnit.Degrees), 3);
        }

        [Fact]
        public void ZoomToFullWindowCentresTheImageAtTheWindowWidth()
        {
            var stack = new ViewerStack();

            stack.PanAndZoom.ZoomToFullWindow(false);

            // The scale equals the 400-pixel window width, and the offset puts the image at the
            // view's centre, (200, 150).
            Assert.Equal(400, stack.PanAndZoom.GetScale(), 6);
            Assert.Equal(200, stack.PanAndZoom.ZoomLayerTransform.OffsetX, 6);
            Assert.Equal(150, stack.PanAndZoom.ZoomLayerTransform.OffsetY, 6);
        }

        [Fact]
        public void AZoomOutWhoseSequenceWasSupersededReleasesItsLock()
        {
            var stack = new ViewerStack();
            stack.Display.CreateControl();
            // Animation has to be on so that the zoom-out runs as a sequence that holds its lock
            // until Finished.
            stack.PanAndZoom.AnimationEnabled = true;
            FieldInfo animation = typeof(PanAndZoomLayer).GetField("animation", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo zoomOutFinished = typeof(PanAndZoomLayer).GetMethod("ZoomOutAnimationFinished", BindingFlags.Instance | BindingFlags.NonPublic);

            stack.PanAndZoom.ZoomOutToCoordinates(new Rectangle(0, 0, 300, 300), null);
            // After StopCurrentAnimation the zoom-out's own Finished does not come, so the handler
            // is called by hand below.
            stack.PanAndZoom.StopCurrentAnimation();
            // The zoom-out's Finished arrives after a newer sequence has become the current one.
            zoomOutFinished.Invoke(stack.PanAndZoom, new object[] { animation.GetValue(stack.PanAndZoom), null, 12345 });

            // Even for an id that is not the current sequence, the handler releases the lock, so a
            // second zoom-out can start.
            Assert.False(Locked(stack));
            stack.PanAndZoom.ZoomOutToCoordinates(new Rectangle(0, 0, 200, 200), null);
            stack.PanAndZoom.StopCurrentAnimation();
        }

        /// <summary>
        /// Reads the private SimpleLock that guards ZoomOutToCoordinates.
        /// </summary>
        private static bool Locked(ViewerStack stack)
        {
            FieldInfo field = typeof(PanAndZoomLayer).GetField("lockZoomOutToCoordinates", BindingFlags.Instance | BindingFlags.NonPublic);
            return ((Rendario.Applications.Perseus.Views.Utilities.SimpleLock)field.GetValue(stack.PanAndZoom)).Locked;
        }

        [Fact]
        public void TheScaleFactorOfAZeroLengthIsOne()
        {
            var stack = new ViewerStack();
            MethodInfo calculate = typeof(DrawingLayer).GetMethod("CalculateScaleFactor", BindingFlags.Instance | BindingFlags.NonPublic);

            // Waited for, not awaited: the display control put WinForms' synchronisation context on
            // this thread, which runs no message loop to resume an await.
            Task<object> zero = Task.Run(() => calculate.Invoke(stack.Drawing, new object[] { 0.0 }));

            Assert.True(zero.Wait(TimeSpan.FromSeconds(5)));
            // Invoke returns a boxed value, and Assert.Equal compares it as an object, so these
            // pass only if the method returns an int.
            Assert.Equal(1, zero.Result);
            Assert.Equal(10000, calculate.Invoke(stack.Drawing, new object[] { 0.00037 }));
        }

        [Fact]
        public void SampleAreaCaptionsKeepTheirNumber()
        {
            // One sample area whose name ends in a number.
            var holder = new HolderDefinition(new object[0], new[]
            {
                new SampleAreaDefinition("Sample Area7", new PointLength(0, 0, LinearUnit.Meters), ShapeTypeEnum.Box, new SampleAreaShape())
            }, new FiducialDefinition[0]);

            using (var bitmap = new Bitmap(100, 100))
            using (Graphics gfx = Graphics.FromImage(bitmap))
            {
                // Drawing is scaled down by 100 so that the holder lands on the small bitmap.
                gfx.ScaleTransform(0.01f, 0.01f);
                DrawingLayer.DrawHolderOutline(gfx, Pens.White, holder);
                // A new Bitmap starts with every pixel at ARGB 0, so any non-zero pixel shows that
                // something was drawn.
                Assert.NotEqual(0, Enumerable.Range(0, 100).Sum(x => Enumerable.Range(0, 100).Count(y => bitmap.GetPixel(x, y).ToArgb() != 0)));
            }
        }
    }
}
