// Stand-in for the outside application library's TIFF helpers (Rendario.Applications.Common.
// Utils): the tag settings of LibTiff.Net's Tiff under the names the savers use.
using BitMiracle.LibTiff.Classic;
using Media = System.Windows.Media;

namespace Rendario.Applications.Common.Utils
{
    public static class TiffExtensions
    {
        public static void SetWidth(this Tiff tif, int width)
        {
            tif.SetField(TiffTag.IMAGEWIDTH, width);
        }

        public static void SetHeight(this Tiff tif, int height)
        {
            tif.SetField(TiffTag.IMAGELENGTH, height);
        }

        public static void SetHorizontalResolution(this Tiff tif, double dpi)
        {
            tif.SetField(TiffTag.XRESOLUTION, dpi);
            tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
        }

        public static void SetVerticalResolution(this Tiff tif, double dpi)
        {
            tif.SetField(TiffTag.YRESOLUTION, dpi);
            tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
        }

        public static void SetTileWidth(this Tiff tif, int width)
        {
            tif.SetField(TiffTag.TILEWIDTH, width);
        }

        public static void SetTileHeight(this Tiff tif, int height)
        {
            tif.SetField(TiffTag.TILELENGTH, height);
        }

        public static void SetCompression(this Tiff tif, Compression compression)
        {
            tif.SetField(TiffTag.COMPRESSION, compression);
        }

        /// <summary>
        /// Sets the samples, bits and photometric tags of an 8-bit grey, 24-bit RGB or 32-bit
        /// RGBA raster.
        /// </summary>
        public static void SetPixelFormat(this Tiff tif, Media.PixelFormat pixelFormat)
        {
            int samples = pixelFormat.BitsPerPixel / 8;
            tif.SetField(TiffTag.BITSPERSAMPLE, 8);
            tif.SetField(TiffTag.SAMPLESPERPIXEL, samples);
            tif.SetField(TiffTag.PHOTOMETRIC, samples == 1 ? Photometric.MINISBLACK : Photometric.RGB);
            if (samples == 4)
            {
                tif.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
            }
        }
    }
}
