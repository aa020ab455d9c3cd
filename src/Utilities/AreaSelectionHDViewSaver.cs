/*
 * Saves the tiles produced by an AreaSelectionEnumerator as an image pyramid in a folder, made of
 * a parameters file plus tile data under a "data" subfolder. RunInternal builds a pyramid of
 * targetImageSize with 1024×1024 data tiles and writes its parameters. It then hooks the
 * enumerator's events: each enumerated tile is drawn into the pyramid by CopyTile, progress is
 * forwarded, and Finished signals a wait handle that RunInternal blocks on after starting the
 * enumerator. An enumerator exception is rethrown, and any failure is logged, stored in Exception
 * and removes the written output.
 */
using System;
using System.Drawing;
using System.Threading;
using System.IO;

using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common;
using Rendario.Applications.Common.Utils;
using Rendario.Applications.Perseus.ImagePyramidManager;

namespace Rendario.Applications.Perseus.Views.Utilities
{
    public class AreaSelectionHDViewSaver : BackgroundProcess
    {
        private AreaSelectionEnumerator areaEnumerator;
        private string targetLocation;
        private Size tileImageSize;
        /// <summary>
        /// The pixel size of the saved image; tiles that reach past it are cropped in CopyTile.
        /// </summary>
        private Size targetImageSize;

        public AreaSelectionHDViewSaver(AreaSelectionEnumerator areaEnumerator, Size tileImageSize, Size targetImageSize, string targetLocation)
            : base(true)
        {
            this.areaEnumerator = areaEnumerator;
            this.tileImageSize = tileImageSize;
            this.targetImageSize = targetImageSize;
            this.targetLocation = targetLocation;
        }

        protected override void RunInternal()
        {
            ImagePyramid pyramid = null;

            try
            {
                // A blank or whitespace-only location trims to empty, and then nothing is written
                // and no exception is recorded.
                this.targetLocation = this.targetLocation.Trim();

                if (this.targetLocation.Length > 0)
                {
                    // This data tile size does not depend on the enumerator's tile size, because
                    // tiles are drawn into the pyramid by pixel position.
                    Size dataTileSize = new Size(1024, 1024);

                    // The provider is disposed at the end of this block, after the parameters have
                    // been written the second time.
                    using (PerseusTileImageProvider provider = new PerseusTileImageProvider(Path.Combine(this.targetLocation, "data"), dataTileSize, ImagePyramid.DefaultTilePathTemplate, 0x2000000, false))
                    {
                        pyramid = new ImagePyramid(dataTileSize, Point.Empty, targetImageSize, provider);

                        // This puts the parameters file in place before any tile data is written;
                        // it is written again once every tile has been drawn.
                        PerseusImagePyramidManager.WritePyramidParameters(targetLocation, pyramid);

                        ManualResetEvent finished = new ManualResetEvent(false);

                        areaEnumerator.TileEnumerated += delegate(object s, AreaSelectionTileEventArgs e)
                        {
                            CopyTile(pyramid, e.Tile);
                        };

                        areaEnumerator.ProgressChanged += delegate(object s, BackgroundProcessProgressChangedEventArgs e)
                        {
                            // Cancellation is checked only when the enumerator reports progress,
                            // so a cancel request takes effect at the next progress report.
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

                        // This blocks until the enumerator raises Finished, so every tile is drawn
                        // before the parameters are rewritten and the provider is disposed.
                        finished.WaitOne();
                        finished.Dispose();

                        // Enumerator failures are wrapped and rethrown so that the catch block
                        // below records them and removes the partial output.
                        if (areaEnumerator.Exception != null)
                        {
                            throw new Exception("Exception thrown from AreaSelectionEnumerator", areaEnumerator.Exception);
                        }

                        PerseusImagePyramidManager.WritePyramidParameters(targetLocation, pyramid);
                    }
                }
            }
            catch (Exception exception)
            {
                Logging.Log.WriteException("Exception thrown during imagePyramid selection save to HDView", "InternalError", "AreaSelectionHDViewSaver", exception);

                // The exception is stored for the caller rather than rethrown, so RunInternal
                // itself ends normally.
                this.Exception = exception;

                // What the save wrote (the parameters file and the "data" folder) is deleted only
                // once the pyramid exists, so a failure before that leaves the target location
                // untouched; other files in the folder are kept.
                if (pyramid != null)
                {
                    // A failed deletion is only logged, so the save failure stays the recorded
                    // Exception.
                    try
                    {
                        File.Delete(Path.Combine(this.targetLocation, PerseusImagePyramidManager.ParametersFileName));
                        Directory.Delete(Path.Combine(this.targetLocation, "data"), true);
                    }
                    catch (Exception exc)
                    {
                        Logging.Log.WriteException("Exception thrown during deleting imagePyramid selection from disc", "InternalError", "AreaSelectionHDViewSaver", exc);
                    }
                }
            }
        }

        private void CopyTile(ImagePyramid pyramid, AreaSelectionTile tile)
        {
            // Tiles on the right or bottom edge may reach past the image. For example, with an
            // image width of 5000 and a 1024-wide tile at PixelX 4096, 4096 + 1024 = 5120 > 5000,
            // so cropWidth is 904 while the height stays whole.
            if (tile.PixelX + tile.Bitmap.Width > pyramid.ImageSize.Width || tile.PixelY + tile.Bitmap.Height > pyramid.ImageSize.Height)
            {
                int cropWidth;
                int cropHeight;

                if (tile.PixelX + tile.Bitmap.Width > pyramid.ImageSize.Width)
                {
                    cropWidth = pyramid.ImageSize.Width - tile.PixelX;
                }
                else
                {
                    cropWidth = tile.Bitmap.Width;
                }

                if (tile.PixelY + tile.Bitmap.Height > pyramid.ImageSize.Height)
                {
                    cropHeight = pyramid.ImageSize.Height - tile.PixelY;
                }
                else
                {
                    cropHeight = tile.Bitmap.Height;
                }

                // The crop is done with WPF's CroppedBitmap, so the tile bitmap is converted to a
                // BitmapSource first; the crop keeps the tile's top-left part starting at (0, 0).
                System.Windows.Media.Imaging.BitmapSource bitmapSource = ImageUtilities.GetBitmapSource(tile.Bitmap);

                System.Windows.Media.Imaging.CroppedBitmap croppedBitmap =
                    new System.Windows.Media.Imaging.CroppedBitmap(bitmapSource, new System.Windows.Int32Rect(0, 0, cropWidth, cropHeight));

                pyramid.DrawImage(croppedBitmap, new Rectangle(tile.PixelX, tile.PixelY, cropWidth, cropHeight));
            }
            else
            {
                pyramid.DrawImage(tile.Bitmap, new Rectangle(tile.PixelX, tile.PixelY, tile.Bitmap.Width, tile.Bitmap.Height));
            }
        }
    }
}
