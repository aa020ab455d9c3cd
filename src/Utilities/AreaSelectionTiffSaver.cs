/*
 * Writes the area selection into a single tiled, LZW-compressed, 24-bit RGB TIFF using
 * LibTiff.NET. RunInternal opens the file and sets every tag before any tile is written. It then
 * hooks the enumerator's events: each tile is converted from 32-bit BGRA into a reusable raster
 * and written at its pixel position, progress is forwarded and used to cancel the enumerator, and
 * Finished releases the wait after Run. An enumerator exception is rethrown, and any failure is
 * logged, stored in Exception and deletes the file.
 */
using System;
using System.Drawing;
using System.Threading;
using System.IO;
using System.Windows.Media;

using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common;
using Rendario.Applications.Common.Utils;

using BitMiracle.LibTiff.Classic;

namespace Rendario.Applications.Perseus.Views.Utilities
{
    public class AreaSelectionTiffSaver : BackgroundProcess
    {
        private AreaSelectionEnumerator areaEnumerator;
        private string filename;
        private Size tileImageSize;
        private Size targetImageSize;

        public AreaSelectionTiffSaver(AreaSelectionEnumerator areaEnumerator, Size tileImageSize, Size targetImageSize, string filename)
            : base(true)
        {
            this.areaEnumerator = areaEnumerator;
            this.tileImageSize = tileImageSize;
            this.targetImageSize = targetImageSize;
            this.filename = filename;
        }

        protected override void RunInternal()
        {
            try
            {
                this.filename = this.filename.Trim();

                if (this.filename.Length > 0)
                {
                    using (Tiff tif = Tiff.Open(this.filename, "w"))
                    {
                        // Rgb24 uses three bytes per pixel, matching the raster produced by
                        // Convert32BGRATo24RGBRaster.
                        PixelFormat outputPixelFormat = PixelFormats.Rgb24;

                        tif.SetWidth(targetImageSize.Width);
                        tif.SetHeight(targetImageSize.Height);
                        tif.SetHorizontalResolution(96);
                        tif.SetVerticalResolution(96);
                        // TIFF tiles take the enumerator's tile size, so each enumerated tile
                        // fills one TIFF tile; the TIFF standard requires tile width and height to
                        // be multiples of 16.
                        tif.SetTileWidth(tileImageSize.Width);
                        tif.SetTileHeight(tileImageSize.Height);
                        tif.SetCompression(Compression.LZW);
                        tif.SetPixelFormat(outputPixelFormat);
                        tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);

                        // The raster is allocated from the first tile and then refilled in place
                        // for each later tile, so one buffer serves the whole save.
                        byte[] dataTileRaster = null;

                        ManualResetEvent finished = new ManualResetEvent(false);

                        areaEnumerator.TileEnumerated += delegate(object s, AreaSelectionTileEventArgs e)
                        {
                            CopyTileToRaster(e.Tile, ref dataTileRaster);

                            // In LibTiff.NET, WriteTile takes pixel x and y inside the image plus
                            // depth and sample plane; with contiguous planar configuration both of
                            // the last two are 0.
                            tif.WriteTile(dataTileRaster, e.Tile.PixelX, e.Tile.PixelY, 0, 0);
                        };

                        areaEnumerator.ProgressChanged += delegate(object s, BackgroundProcessProgressChangedEventArgs e)
                        {
                            if (base.Cancelled)
                            {
                                areaEnumerator.Cancel();
                            }

                            OnProgressChanged(e.ProgressPercentage);
                        };

                        areaEnumerator.Finished += delegate(object s, BackgroundProcessFinishedEventArgs e)
                        {
                            finished.Set();
                        };

                        areaEnumerator.Run();

                        // The TIFF is closed by the using block only after this wait, so every
                        // tile has been written before the file is finished.
                        finished.WaitOne();
                        finished.Dispose();

                        if (areaEnumerator.Exception != null)
                        {
                            throw new Exception("Exception thrown from AreaSelectionEnumerator", areaEnumerator.Exception);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logging.Log.WriteException("Exception thrown during imagePyramid selection save to Tiff", "InternalError", "AreaSelectionTiffSaver", exception);

                this.Exception = exception;

                // This check runs after the using block has closed the file, so the partial TIFF
                // can be deleted; File.Delete does not throw when the file was never created.
                if (!string.IsNullOrEmpty(filename))
                {
                    try
                    {
                        File.Delete(this.filename);
                    }
                    catch (Exception exc)
                    {
                        Logging.Log.WriteException("Exception thrown during deleting imagePyramid selection from disc", "InternalError", "AreaSelectionTiffSaver", exc);
                    }
                }
            }
        }

        private void CopyTileToRaster(AreaSelectionTile tile, ref byte[] dataTileRaster)
        {
            // The first call allocates the buffer through the ref parameter, and later calls reuse
            // it.
            if (dataTileRaster == null)
            {
                dataTileRaster = ImageUtilities.Convert32BGRATo24RGBRaster(tile.Bitmap);
            }
            else
            {
                ImageUtilities.Convert32BGRATo24RGBRaster(tile.Bitmap, dataTileRaster);
            }
        }
    }
}
