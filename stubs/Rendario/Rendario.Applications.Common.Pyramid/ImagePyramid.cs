// Stand-in for the outside application library's image pyramid (Rendario.Applications.Common.
// Pyramid): an image kept as tiles at full size (level 0) and at each half size down to one tile.
// Drawing an image writes it into the tiles of every level through the tile provider; painting a
// region draws the tiles of the level that best fits the destination scale.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;

namespace Rendario.Applications.Common.Pyramid
{
    /// <summary>
    /// Reads and stores the tiles of a pyramid; GetTile gives null for a tile not yet written.
    /// </summary>
    public interface ITileImageProvider
    {
        Bitmap GetTile(int level, int column, int row);

        void SetTile(int level, int column, int row, Bitmap tile);
    }

    public class ImagePyramid
    {
        /// <summary>
        /// The tile path below the pyramid's folder: {0} level, {1} column, {2} row.
        /// </summary>
        public static readonly string DefaultTilePathTemplate = "{0}/{1}_{2}.png";

        private readonly Point origin;
        private readonly ITileImageProvider provider;

        /// <summary>
        /// The image's top-left lies at origin in the tile grid of level 0.
        /// </summary>
        public ImagePyramid(Size tileSize, Point origin, Size imageSize, ITileImageProvider provider)
        {
            this.TileSize = tileSize;
            this.origin = origin;
            this.ImageSize = imageSize;
            this.provider = provider;
            this.Levels = 1;
            while (((origin.X + imageSize.Width) >> (this.Levels - 1)) > tileSize.Width ||
                ((origin.Y + imageSize.Height) >> (this.Levels - 1)) > tileSize.Height)
                this.Levels++;
        }

        public Size ImageSize { get; private set; }

        public Size TileSize { get; private set; }

        public int Levels { get; private set; }

        public void DrawImage(BitmapSource image, Rectangle destination)
        {
            FormatConvertedBitmap bgra = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            using (Bitmap bitmap = new Bitmap(bgra.PixelWidth, bgra.PixelHeight, PixelFormat.Format32bppArgb))
            {
                BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                bgra.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0, data.Stride * data.Height, data.Stride);
                bitmap.UnlockBits(data);
                this.DrawImage(bitmap, destination);
            }
        }

        /// <summary>
        /// Draws the image into the destination rectangle (image pixels) on every level.
        /// </summary>
        public void DrawImage(Bitmap image, Rectangle destination)
        {
            destination.Offset(this.origin);
            for (int level = 0; level < this.Levels; level++)
            {
                float f = 1f / (1 << level);
                RectangleF target = new RectangleF(destination.X * f, destination.Y * f, destination.Width * f, destination.Height * f);
                for (int row = (int)(target.Top / this.TileSize.Height); row * this.TileSize.Height < target.Bottom; row++)
                {
                    for (int column = (int)(target.Left / this.TileSize.Width); column * this.TileSize.Width < target.Right; column++)
                    {
                        Bitmap tile = this.provider.GetTile(level, column, row) ?? new Bitmap(this.TileSize.Width, this.TileSize.Height, PixelFormat.Format32bppArgb);
                        using (Graphics gfx = Graphics.FromImage(tile))
                        {
                            gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            gfx.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            gfx.DrawImage(image, new RectangleF(target.X - column * this.TileSize.Width,
                                target.Y - row * this.TileSize.Height, target.Width, target.Height));
                        }
                        this.provider.SetTile(level, column, row, tile);
                    }
                }
            }
        }

        /// <summary>
        /// Paints the source rectangle (image pixels) onto the parallelogram given by the
        /// destination's top-left, top-right and bottom-left points. With cropWhiteSpace the
        /// tiles are cut at the image's edge, so the tile area beyond it is not painted.
        /// </summary>
        public void Paint(Rectangle sourceRect, PointF[] destPoints, Graphics gfx, ImageAttributes attributes, bool cropWhiteSpace)
        {
            if (sourceRect.Width <= 0 || sourceRect.Height <= 0)
            {
                return;
            }
            double destWidth = Math.Sqrt(Math.Pow(destPoints[1].X - destPoints[0].X, 2) + Math.Pow(destPoints[1].Y - destPoints[0].Y, 2));
            double pixelsPerDestPixel = sourceRect.Width / Math.Max(destWidth, 1e-9);
            int level = Math.Max(0, Math.Min(this.Levels - 1, (int)Math.Floor(Math.Log(pixelsPerDestPixel, 2))));
            int scale = 1 << level;
            Rectangle source = sourceRect;
            source.Offset(this.origin);
            Rectangle image = new Rectangle(this.origin, this.ImageSize);
            Func<float, float, PointF> toDest = (x, y) => new PointF(
                destPoints[0].X + (x - source.X) / sourceRect.Width * (destPoints[1].X - destPoints[0].X) + (y - source.Y) / sourceRect.Height * (destPoints[2].X - destPoints[0].X),
                destPoints[0].Y + (x - source.X) / sourceRect.Width * (destPoints[1].Y - destPoints[0].Y) + (y - source.Y) / sourceRect.Height * (destPoints[2].Y - destPoints[0].Y));
            int tileWidth = this.TileSize.Width * scale;
            int tileHeight = this.TileSize.Height * scale;
            for (int row = source.Top / tileHeight; row * tileHeight < source.Bottom; row++)
            {
                for (int column = source.Left / tileWidth; column * tileWidth < source.Right; column++)
                {
                    Bitmap tile = this.provider.GetTile(level, column, row);
                    if (tile == null)
                    {
                        continue;
                    }
                    Rectangle part = new Rectangle(column * tileWidth, row * tileHeight, tileWidth, tileHeight);
                    part.Intersect(source);
                    if (cropWhiteSpace)
                    {
                        part.Intersect(image);
                    }
                    if (part.Width <= 0 || part.Height <= 0)
                    {
                        continue;
                    }
                    PointF[] dest = { toDest(part.Left, part.Top), toDest(part.Right, part.Top), toDest(part.Left, part.Bottom) };
                    RectangleF tilePart = new RectangleF((part.X - column * tileWidth) / (float)scale, (part.Y - row * tileHeight) / (float)scale,
                        part.Width / (float)scale, part.Height / (float)scale);
                    gfx.DrawImage(tile, dest, tilePart, GraphicsUnit.Pixel, attributes);
                }
            }
        }
    }
}
