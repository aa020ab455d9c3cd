/*
 * Runs the assembled ViewerStack end to end. Synthetic clicks and drags select tiles, draw tile
 * sets, annotations and rulers, and move annotations, while Paint's bitmap is probed at ViewOf
 * points to check what the drawing layer draws. It also enumerates an area tile by tile into
 * images and checks that a cancelled pyramid save removes only what it wrote. Area and Tiles build
 * fixed layers, and the probe coordinates are worked out from their geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Threading;

using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views.Utilities;
using Rendario.Applications.Perseus.Views.ViewerControlComponents;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.SAL;
using Rendario.Types;
using Xunit;
using QLength = Rendario.Common.Quantities.Length;

namespace Rendario.Applications.Perseus.Views.Tests.ViewerControlComponents
{
    public class ViewerStackTests
    {
        // A red area of 200 x 100 µm centred on the stage origin.
        private static AnnotationLayer Area(double xMicrometers = 0)
        {
            // The x offset moves the centre; areas 600 µm or more apart never overlap, since each
            // is 200 µm wide.
            return new AnnotationLayer("area", new Position(new QLength(xMicrometers * 1e-6), new QLength(0), null),
                new SizeLength(200, 100, LinearUnit.Micrometers), Color.Red, true);
        }

        // 3 rows and 4 columns of 100 µm square tiles whose top-left corner is at (-200, 150) µm.
        internal static TileLayer Tiles()
        {
            // Rows run down from y 150, so row r spans 150-100r to 50-100r µm and column c spans
            // -200+100c to -100+100c µm.
            return new TileLayer("tiles", new Position(new QLength(-200e-6), new QLength(150e-6), new Rendario.Common.Quantities.Angle(0, Rendario.Common.Quantities.AngleUnit.Degrees)),
                3, 4, new Length(100, LinearUnit.Micrometers), new Size(1000, 1000), 0, 0);
        }

        [Fact]
        public void AClickOnATileSelectsThatTileAlone()
        {
            var stack = new ViewerStack();
            TileLayer tiles = Tiles();
            stack.Project.Layers.Add(tiles);
            stack.TileSelector.ActiveTileLayer = tiles;
            // A tile is selected beforehand so the test can show that a plain click replaces the
            // selection.
            tiles.SelectTile(tiles.Tiles[0, 0]);

            // (50, 0) µm falls in row 1, column 2.
            Point tile = stack.ViewOf(50, 0);
            stack.Display.Press(tile);
            stack.Display.Release(tile);

            Assert.Equal(new[] { tiles.Tiles[1, 2] }, tiles.AllTiles().Where(t => t.IsSelected));
        }

        [Fact]
        public void TheMultiSelectFunctionTogglesTheTilesThePointerPaintsOver()
        {
            var stack = new ViewerStack();
            TileLayer tiles = Tiles();
            stack.Project.Layers.Add(tiles);
            stack.TileSelector.ActiveTileLayer = tiles;
            Rectangle client = stack.Display.ClientRectangle;

            // Calls go straight to the TileSelector with the NudgeLeft action id, the one bound
            // with Alt, moving from row 1 column 1 into column 2.
            stack.TileSelector.MouseDown(stack.Display, client, stack.ViewOf(-50, 0), (int)TileSelectorMouseAction.NudgeLeft);
            stack.TileSelector.MouseMoved(stack.Display, client, stack.ViewOf(50, 0), (int)TileSelectorMouseAction.NudgeLeft);
            stack.TileSelector.MouseUp(stack.Display, client, stack.ViewOf(50, 0));
            Assert.Equal(new[] { tiles.Tiles[1, 1], tiles.Tiles[1, 2] }, tiles.AllTiles().Where(t => t.IsSelected));

            // Pressing on the selected tile at row 1 column 2 deselects it and leaves the other
            // tile selected.
            stack.TileSelector.MouseDown(stack.Display, client, stack.ViewOf(50, 0), (int)TileSelectorMouseAction.NudgeLeft);
            Assert.Equal(new[] { tiles.Tiles[1, 1] }, tiles.AllTiles().Where(t => t.IsSelected));
        }

        [Fact]
        public void TheDrawingToolsDrawTileSetsAndAnnotationsOnTheStage()
        {
            var stack = new ViewerStack();
            var tileSets = new List<DrawingLayer.TileSetDrawnEventArgs>();
            var annotations = new List<DrawingLayer.AnnotationDrawnEventArgs>();
            stack.Drawing.TileSetDrawn += (s, e) => tileSets.Add(e);
            stack.Drawing.AnnotationDrawn += (s, e) => annotations.Add(e);

            stack.UseTool(DrawingLayerMouseAction.CreateTileOval);
            // The oval drag from (-100, 50) to (100, -50) gives origin (0, 0) and size 200 x 100
            // µm, so Origin is the centre of the dragged box.
            stack.Drag(stack.ViewOf(-100, 50), stack.ViewOf(100, -50));
            stack.UseTool(DrawingLayerMouseAction.CreateAnnotation);
            // By the same rule, the annotation dragged from (0, 0) to (300, -300) has its origin
            // at the midpoint, (150, -150) µm.
            stack.Drag(stack.ViewOf(0, 0), stack.ViewOf(300, -300));

            Assert.True(tileSets.Single().Oval);
            Assert.Equal(0, tileSets[0].Origin.X, 9);
            Assert.Equal(0, tileSets[0].Origin.Y, 9);
            Assert.Equal(200e-6, tileSets[0].Size.Width.RawValue, 9);
            Assert.Equal(100e-6, tileSets[0].Size.Height.RawValue, 9);
            Assert.Equal(150e-6, annotations.Single().Origin.X, 9);
            Assert.Equal(-150e-6, annotations[0].Origin.Y, 9);
        }

        [Fact]
        public void TheRulerToolDrawsALineBetweenTheDraggedPoints()
        {
            var stack = new ViewerStack();
            stack.UseTool(DrawingLayerMouseAction.DrawRuler);

            // A horizontal ruler at y -500 µm; the probe at x -600 lies on it, and the one 500 µm
            // away in y does not.
            stack.Drag(stack.ViewOf(-1000, -500), stack.ViewOf(1000, -500));

            using (Bitmap bitmap = stack.Paint())
            {
                Point onLine = stack.ViewOf(-600, -500), offLine = stack.ViewOf(-600, -1000);
                Assert.Equal(Color.Lime.ToArgb(), bitmap.GetPixel(onLine.X, onLine.Y).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(offLine.X, offLine.Y).ToArgb());
            }
        }

        [Fact]
        public void HoveringReportsTheLayersUnderThePointer()
        {
            var stack = new ViewerStack();
            AnnotationLayer area = Area();
            stack.Project.Layers.Add(area);
            int changes = 0;
            // Hovering over the area, off it, over it again and then leaving the control fire four
            // changes, two of them by the second check.
            stack.HitTest.HitsChangedEvent += () => changes++;
            Assert.Null(stack.HitTest.HitTopLayer);

            // The 200 x 100 µm area is centred on the origin, so (50, 20) is inside it and (500,
            // 20) is not.
            stack.Display.Hover(stack.ViewOf(50, 20));
            Assert.Equal(new IVisibleLayer[] { area }, stack.HitTest.HitLayers);

            stack.Display.Hover(stack.ViewOf(500, 20));
            Assert.Empty(stack.HitTest.HitLayers);
            Assert.Equal(2, changes);

            stack.Display.Hover(stack.ViewOf(50, 20));
            stack.Display.LeaveControl();
            Assert.Empty(stack.HitTest.HitLayers);
            Assert.Equal(4, changes);
        }

        [Fact]
        public void DraggingTheActiveAnnotationMovesItOnTheStage()
        {
            var stack = new ViewerStack();
            AnnotationLayer area = Area();
            stack.Project.Layers.Add(area);
            stack.Drawing.ActiveLayer = area;

            // The stage position moves by the full drag, 300 µm, given in metres.
            stack.Drag(stack.ViewOf(0, 0), stack.ViewOf(300, 0));

            Assert.Equal(300e-6, area.StagePosition.X.Value, 9);
            Assert.Equal(0, area.StagePosition.Y.Value, 9);
        }

        [Fact]
        public void ALockedAnnotationIsNotMoved()
        {
            var stack = new ViewerStack();
            AnnotationLayer area = Area();
            stack.Project.Layers.Add(area);
            stack.Drawing.ActiveLayer = area;

            // The drag happens while the lock is held; disposing the lock after it leaves the area
            // where it started.
            using (stack.Locks[area.Guid].Take())
            {
                stack.Drag(stack.ViewOf(0, 0), stack.ViewOf(300, 0));
            }

            Assert.Equal(0, area.StagePosition.X.Value, 9);
        }

        [Fact]
        public void LayersAreDrawnWithTheirGroupsOpacityUnlessHiddenOrIgnored()
        {
            var stack = new ViewerStack();
            // Areas at -800, 0, 800 and 1400 µm each get their own probe point.
            AnnotationLayer plain = Area(-800), inGroup = Area(0), hidden = Area(800), ignored = Area(1400);
            var group = new LayerGroup("group") { Opacity = 0.5 };
            group.Layers.Add(inGroup);
            hidden.Visible = false;
            stack.Project.Layers.Add(plain);
            stack.Project.Layers.Add(group);
            stack.Project.Layers.Add(hidden);
            stack.Project.Layers.Add(ignored);
            stack.Drawing.LayerIgnoreList = new List<ILayer> { ignored };

            using (Bitmap bitmap = stack.Paint())
            {
                int full = bitmap.GetPixel(stack.ViewOf(-800, 0).X, stack.ViewOf(-800, 0).Y).R;
                int half = bitmap.GetPixel(stack.ViewOf(0, 0).X, stack.ViewOf(0, 0).Y).R;

                // A plain area's fill gives red near 75 over black; the group's 0.5 opacity
                // roughly halves it.
                Assert.InRange(full, 70, 80);
                Assert.InRange(half, 30, 45);
                // The hidden and the ignored areas leave no red at all.
                Assert.Equal(0, bitmap.GetPixel(stack.ViewOf(800, 0).X, stack.ViewOf(800, 0).Y).R);
                Assert.Equal(0, bitmap.GetPixel(stack.ViewOf(1400, 0).X, stack.ViewOf(1400, 0).Y).R);
            }
        }

        [Fact]
        public void ATileSetIsDrawnOnlyWithinItsGrid()
        {
            var stack = new ViewerStack();
            stack.Project.Layers.Add(Tiles());

            using (Bitmap bitmap = stack.Paint())
            {
                // (-150, 100) lies in the grid's first tile, while x -600 is left of the grid's
                // edge at -200.
                Point inside = stack.ViewOf(-150, 100), outside = stack.ViewOf(-600, 100);
                Assert.NotEqual(Color.Black.ToArgb(), bitmap.GetPixel(inside.X, inside.Y).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(outside.X, outside.Y).ToArgb());
            }
        }

        [Fact]
        public void TheScaleBarIsDrawnInTheBottomRightCorner()
        {
            var stack = new ViewerStack();

            using (Bitmap bitmap = stack.Paint())
            {
                // Checks a 100 x 40 pixel block for any non-black pixel; (300, 260) covers the
                // bottom-right corner of the 400 x 300 view.
                bool Drawn(int x0, int y0) => Enumerable.Range(x0, 100).Any(x => Enumerable.Range(y0, 40).Any(y => bitmap.GetPixel(x, y).ToArgb() != Color.Black.ToArgb()));
                Assert.True(Drawn(300, 260));
                Assert.False(Drawn(20, 20));
            }
        }

        [Fact]
        public void TheStageLimitsAndAFieldOfViewWithoutAnAngleAreDrawnWhereTheStageIs()
        {
            var stack = new ViewerStack();
            stack.Drawing.CursorColor = Color.Yellow;
            stack.Drawing.StageLimits = new Limits<Position>(new Position(new QLength(-1e-3), new QLength(-0.5e-3), null),
                new Position(new QLength(1e-3), new QLength(1.2e-3), null));
            stack.Drawing.CurrentFieldOfView = new Rendario.Applications.Perseus.Base.Types.FovRectangle(
                new PointLength(500, -300, LinearUnit.Micrometers), new SizeLength(500, 300, LinearUnit.Micrometers));

            using (Bitmap bitmap = stack.Paint())
            {
                // Looks 2 pixels either way along both axes, so a thin line near the probe still
                // counts.
                bool Drawn(Point p) => Enumerable.Range(-2, 5).Any(d => bitmap.GetPixel(p.X, p.Y + d).ToArgb() != Color.Black.ToArgb()
                    || bitmap.GetPixel(p.X + d, p.Y).ToArgb() != Color.Black.ToArgb());
                // The stage limits' top edge runs at y 1.2 mm, whereas y -1.2 mm lies outside the
                // limits, below -0.5 mm.
                Assert.True(Drawn(stack.ViewOf(-800, 1200)));
                Assert.False(Drawn(stack.ViewOf(-800, -1200)));
                Assert.True(Drawn(stack.ViewOf(250, -300)));
            }
        }

        [Fact]
        public void AnAreaIsEnumeratedTileByTileIntoTheTargetImage()
        {
            var stack = new ViewerStack();
            var red = new Bitmap(20, 10);
            using (Graphics gfx = Graphics.FromImage(red))
                gfx.Clear(Color.Red);
            stack.Project.Layers.Add(new ImageLayer("image", new Position(new QLength(0), new QLength(0), null),
                new SizeLength(200, 100, LinearUnit.Micrometers), red) { IsAligned = true });
            AreaSelectionEnumerator enumerator = Enumerator(stack);
            var tiles = new List<Point>();
            var progress = new List<float>();
            Color centre = Color.Empty;
            enumerator.TileEnumerated += (s, e) =>
            {
                tiles.Add(new Point(e.Tile.PixelX, e.Tile.PixelY));
                // Tile (100, 0) at pixel (10, 75) is output pixel (110, 75), which the assert
                // shows lies inside the red image.
                if (e.Tile.PixelX == 100 && e.Tile.PixelY == 0)
                    centre = e.Tile.Bitmap.GetPixel(10, 75);
            };
            enumerator.ProgressChanged += (s, e) => progress.Add(e.ProgressPercentage);

            // Errors are kept in Exception instead of being thrown, so the assert prints the
            // exception text on failure.
            enumerator.RunOnCurrentThread();

            Assert.True(enumerator.Exception == null, enumerator.Exception?.ToString());
            // A 200 x 150 image in 100 x 100 tiles takes two columns and two rows, enumerated row
            // by row.
            Assert.Equal(new[] { new Point(0, 0), new Point(100, 0), new Point(0, 100), new Point(100, 100) }, tiles);
            Assert.Equal(100, progress.Last());
            Assert.Equal(Color.Red.ToArgb(), centre.ToArgb());
        }

        // The 400 x 300 µm area about the stage origin as a 200 x 150 image in 100 x 100 tiles.
        private static AreaSelectionEnumerator Enumerator(ViewerStack stack)
        {
            // A zero angle and empty rectangles, points and nulls for everything but the 400 x 300
            // µm size.
            var area = new AreaSelectionEventArgs(null, new PointD(0, 0), new PointD(0, 0),
                new SizeLength(400, 300, LinearUnit.Micrometers), null, Rectangle.Empty, null, Rectangle.Empty, Point.Empty,
                new Angle(0, AngleUnit.Degrees));
            return new AreaSelectionEnumerator(Dispatcher.CurrentDispatcher, stack.Services, new Rendario.Applications.Perseus.Services.PluginContainer(),
                stack.Project.Layers, stack.Project, stack.Drawing.ImagePyramidProvider, area, Angle.Empty, new Size(200, 150), new Size(100, 100));
        }

        [Fact]
        public void ACancelledPyramidSaveRemovesWhatItWroteAndNothingElse()
        {
            // A unique temporary folder holding one file of its own, to show that cleanup removes
            // only what the save wrote.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "kept");
            var saver = new AreaSelectionHDViewSaver(Enumerator(new ViewerStack()), new Size(100, 100), new Size(200, 150), folder);
            var finished = new System.Threading.ManualResetEvent(false);
            saver.Finished += (s, e) => finished.Set();

            // Under Mono the job fails before the cancel is seen, since its Dispatcher cannot post
            // the layer's invalidation from the job's thread; either way the save ends failed.
            saver.Cancel();
            // Cancel comes before Run, so the job is cancelled from the start.
            saver.Run();

            try
            {
                // Finished must come within 20 seconds, the save must end with an exception, and
                // only notes.txt may remain.
                Assert.True(finished.WaitOne(TimeSpan.FromSeconds(20)));
                Assert.NotNull(saver.Exception);
                Assert.Equal(new[] { Path.Combine(folder, "notes.txt") }, Directory.GetFileSystemEntries(folder));
            }
            finally
            {
                // Removes the folder and its contents even if an assert fails.
                Directory.Delete(folder, true);
            }
        }
    }
}
