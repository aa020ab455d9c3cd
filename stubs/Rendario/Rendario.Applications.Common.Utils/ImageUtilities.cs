// Stand-in for the outside application library's image helpers (Rendario.Applications.Common.
// Utils): pixel format conversion of GDI+ bitmaps and their WPF form.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace Rendario.Applications.Common.Utils
{
    public static class ImageUtilities
    {
        /// <summary>
        /// The bitmap's pixels as packed RGB, 3 bytes a pixel, rows without padding.
        /// </summary>
        public static byte[] Convert32BGRATo24RGBRaster(Bitmap bitmap)
        {
            byte[] raster = new byte[bitmap.Width * bitmap.Height * 3];
            Convert32BGRATo24RGBRaster(bitmap, raster);
            return raster;
        }

        public static void Convert32BGRATo24RGBRaster(Bitmap bitmap, byte[] raster)
        {
            byte[] row = new byte[bitmap.Width * 4];
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0, i = y * bitmap.Width * 3; x < bitmap.Width; x++, i += 3)
                    {
                        raster[i] = row[x * 4 + 2];
                        raster[i + 1] = row[x * 4 + 1];
                        raster[i + 2] = row[x * 4];
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        public static BitmapSource GetBitmapSource(Bitmap bitmap)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                BitmapSource source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                    null, data.Scan0, data.Stride * data.Height, data.Stride);
                source.Freeze();
                return source;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
