/*
 * Renders a selected area into a target-sized image one fixed-size tile at a time, so the whole
 * image is never held in memory at once. The constructor derives the tile grid from the target and
 * tile sizes. RunInternal runs either in the background or through RunOnCurrentThread, and walks
 * the grid row by row. For each tile it builds transforms that shift the area so the current tile
 * lands at the bitmap origin, draws the layers through a DrawingLayer into one shared bitmap, and
 * raises TileEnumerated with the tile's pixel offset. Progress is reported after each tile, and a
 * failure or cancellation is logged and stored in Exception rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Threading;

using Rendario.Applications.Common;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Views.ViewerControlComponents;
using Rendario.Logging;
using Rendario.Types;
using Matrix = System.Windows.Media.Matrix;

namespace Rendario.Applications.Perseus.Views
{
    public class AreaSelectionEnumerator : BackgroundProcess
    {
        private Dispatcher uiDispatcher;
        private IServiceContainer serviceContainer;
        private IPluginContainer pluginContainer;
        private IList<ILayer> data;
        private PerseusProject projectData;
        private IImagePyramidProvider pyramidProvider;
        private AreaSelectionEventArgs area;
        private Angle stageR;
        private Size targetImageSize;
        private Size tileImageSize;
        private int numRows;
        private int numCols;
        private double preciseNumRows;
        private double preciseNumCols;
        private int numAllTiles;
        private bool hideScaleBar;
        public bool HideScaleBar
        {
            get { return hideScaleBar; }
            set
            {
                if (hideScaleBar != value)
                {
                    hideScaleBar = value;
                }
            }
        }

        public AreaSelectionEnumerator(Dispatcher uiDispatcher,
            IServiceContainer serviceContainer,
            IPluginContainer pluginContainer,
            IList<ILayer> data,
            PerseusProject projectData,
            IImagePyramidProvider pyramidProvider,
            AreaSelectionEventArgs area,
            Angle stageR,
            Size targetImageSize,
            Size tileImageSize) : base(true)
        {
            this.uiDispatcher = uiDispatcher;
            this.serviceContainer = serviceContainer;
            this.pluginContainer = pluginContainer;
            this.data = data;
            this.projectData = projectData;
            this.pyramidProvider = pyramidProvider;
            this.area = area;
            this.stageR = stageR;
            this.targetImageSize = targetImageSize;
            this.tileImageSize = tileImageSize;

            // Ceiling rounds a partial tile up: a 1000x800 target with 256x256 tiles gives 3.906
            // columns and 3.125 rows, so a 4x4 grid of 16 tiles whose last row and column reach
            // past the target. The unrounded values are kept because RunInternal divides the area
            // size by them.
            preciseNumRows = (double)targetImageSize.Height / tileImageSize.Height;
            numRows = (int)Math.Ceiling(preciseNumRows);
            preciseNumCols = (double)targetImageSize.Width / tileImageSize.Width;
            numCols = (int)Math.Ceiling(preciseNumCols);
            numAllTiles = numRows * numCols;
        }

        private void UpdateProgress(int tileNumber)
        {
            // Integer division truncates: tile 5 of 12 reports 41, not 41.67. The guard avoids
            // dividing by zero when there are no tiles.
            if (numAllTiles > 0)
                OnProgressChanged(100 * tileNumber / numAllTiles);
        }

        /// <summary>
        /// Handlers receive the same Bitmap instance for every tile. It is cleared for the next
        /// tile and disposed when the run ends, so a handler must copy or consume the pixels before
        /// returning.
        /// </summary>
        public event EventHandler<AreaSelectionTileEventArgs> TileEnumerated;
        private void OnTileEnumerated(AreaSelectionTile tile)
        {
            if (TileEnumerated != null)
                TileEnumerated(this, new AreaSelectionTileEventArgs(tile));
        }

        /// <summary>
        /// Calls RunInternal synchronously on the caller's thread, so tiles and progress are raised
        /// on that thread, and errors still end up in Exception instead of propagating.
        /// </summary>
        public void RunOnCurrentThread()
        {
            RunInternal();
        }

        protected override void RunInternal()
        {
            numAllTiles = numRows * numCols;
            int tilesDone = 0;
            // One tile-sized bitmap serves every tile and lives for the whole run.
            using (Bitmap bitmap = new Bitmap(tileImageSize.Width, tileImageSize.Height, PixelFormat.Format32bppArgb))
            {
                Graphics g = null;
                try
                {
                    // Set bitmap resolution to 96 dpi x 96 dpi
                    bitmap.SetResolution(96f, 96f);

                    g = Graphics.FromImage(bitmap);

                    // Gives the area extent per tile, in area units. Multiplied by umToPixelsX it
                    // gives back the tile width in pixels: with area width A, a target width of
                    // 1000 and a tile width of 256, A/3.906 times 1000/A is 256.
                    double tileImageWidth = (double)area.Size.Width.RawValue / preciseNumCols;
                    double tileImageHeight = (double)area.Size.Height.RawValue / preciseNumRows;

                    double umToPixelsX = targetImageSize.Width / area.Size.Width.RawValue; //horizontal pixels per um
                    double umToPixelsY = targetImageSize.Height / area.Size.Height.RawValue; // vertical pixels per um

                    // Note: derotatedLocation is in the virtual minispec coordinate system (i.e. Y-axis increases upward).
                    // Therefore it is translated to 'C' coordinate system used by bitmap as follows:
                    double xTranslation = -(area.DerotatedLocation.X - (double)area.Size.Width.RawValue / 2) * umToPixelsX;
                    double yTranslation = (area.DerotatedLocation.Y + (double)area.Size.Height.RawValue / 2) * umToPixelsY;

                    for (int rows = 0; rows < numRows; rows++)
                    {
                        for (int cols = 0; cols < numCols; cols++)
                        {
                            // Each step one column to the right shifts the area left by exactly
                            // one tile width in pixels, so that column's part of the target image
                            // lands at the bitmap origin.
                            double left = xTranslation - cols * tileImageWidth * umToPixelsX;
                            double top = yTranslation - rows * tileImageHeight * umToPixelsY;
                            // This transform is for the composite image, which is to be rotated by the ViewerRotation value:
                            var transform = new Matrix(umToPixelsX, 0, 0, umToPixelsY, left, top);
                            transform.RotatePrepend(area.ViewerRotation.GetValue(AngleUnit.Degrees));

                            ViewportTransform viewportTransform = new ViewportTransform(transform);
                            viewportTransform.StageR = this.stageR;

                            // Here we use the derotated XY values to create the virtual layout coordinate system for all the overlays:
                            transform = new Matrix(umToPixelsX, 0, 0, umToPixelsY, xTranslation, yTranslation);
                            transform.RotatePrepend(area.ViewerRotation.GetValue(AngleUnit.Degrees));

                            ViewportTransform overlayViewportTransform = new ViewportTransform(transform);
                            overlayViewportTransform.StageR = this.stageR;

                            // The shared bitmap still holds the previous tile, so it is cleared
                            // before drawing.
                            g.Clear(System.Drawing.Color.Black);

                            using (DrawingLayer drawingLayer = new DrawingLayer(uiDispatcher, serviceContainer, pluginContainer, viewportTransform, overlayViewportTransform))
                            {
                                drawingLayer.HideScaleBar = HideScaleBar;
                                // Places the full target rectangle relative to this tile; column
                                // 2, row 1 with 256x256 tiles starts at (-512, -256).
                                drawingLayer.WholeClientRect = new System.Drawing.Rectangle(new System.Drawing.Point(-cols * tileImageSize.Width, -rows * tileImageSize.Height), targetImageSize);
                                drawingLayer.HideAllAnnotations = true;
                                drawingLayer.OfflineDrawing = true;
                                drawingLayer.Data = data;
                                drawingLayer.ProjectData = projectData;
                                drawingLayer.ImagePyramidProvider = pyramidProvider;

                                Rectangle drawingRect = new Rectangle(0, 0, tileImageSize.Width, tileImageSize.Height);
                                drawingLayer.Draw(null, g, drawingRect, drawingRect);
                            }

                            // The offsets are the tile's top-left pixel in the target image; for
                            // edge tiles the bitmap can extend beyond the target.
                            OnTileEnumerated(new AreaSelectionTile(cols * tileImageSize.Width, rows * tileImageSize.Height, bitmap));

                            // The pre-increment makes the final tile report 100.
                            UpdateProgress(++tilesDone);

                            // Cancellation is checked only after a tile has been delivered. It is
                            // raised as an exception so that the catch below records it in
                            // Exception like any other failure.
                            if (Cancelled)
                                throw new Exception("Cancelled by user.");
                        }
                    }
                }
                catch (Exception x)
                {
                    Log.WriteException("Exception thrown during AreaSelection enumeration", "InternalError", "AreaSelectionEnumerator", x);
                    Exception = x;
                }
                finally
                {
                    // g stays null if bitmap setup fails before Graphics.FromImage runs.
                    if (g != null)
                        g.Dispose();
                }
            }
        }
    }

    public class AreaSelectionTile
    {
        public AreaSelectionTile(int pixelX, int pixelY, Bitmap bitmap)
        {
            PixelX = pixelX;
            PixelY = pixelY;
            Bitmap = bitmap;
        }
        public int PixelX { get; private set; }
        public int PixelY { get; private set; }
        public System.Drawing.Bitmap Bitmap { get; private set; }
    }

    public class AreaSelectionTileEventArgs : EventArgs
    {
        public AreaSelectionTileEventArgs(AreaSelectionTile tile)
        {
            Tile = tile;
        }

        public AreaSelectionTile Tile { get; private set; }
    }
}
