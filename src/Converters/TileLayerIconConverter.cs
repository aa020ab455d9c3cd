/*
 * Picks a tile-layer icon from two bound counts: z-slices first, then channels. Each count is
 * tested for being above one, which gives four icon images. Every call loads a new BitmapImage
 * from a resource URI in the views assembly. Conversion back is not supported and returns null.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Rendario.Applications.Perseus.Views.Converters
{
    internal class TileLayerIconConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The values must arrive in this order as boxed ints, or the unboxing casts throw.
            int numZSlices = (int)values[0];
            int numChannels = (int)values[1];

            Uri uri;
            // For example, 5 slices with 1 channel selects the stack icon, and 1 slice with 3
            // channels selects the multi icon.
            if (numZSlices > 1)
            {
                if (numChannels > 1)
                {
                    uri = new Uri("/Rendario.Applications.Perseus.Views;component/Images/TileLayerMultiStackIcon.png", UriKind.RelativeOrAbsolute);
                }
                else
                {
                    uri = new Uri("/Rendario.Applications.Perseus.Views;component/Images/TileLayerStackIcon.png", UriKind.RelativeOrAbsolute);
                }
            }
            else
            {
                if (numChannels > 1)
                {
                    uri = new Uri("/Rendario.Applications.Perseus.Views;component/Images/TileLayerMultiIcon.png", UriKind.RelativeOrAbsolute);
                }
                else
                {
                    uri = new Uri("/Rendario.Applications.Perseus.Views;component/Images/TileLayerIcon.png", UriKind.RelativeOrAbsolute);
                }
            }

            return new System.Windows.Media.Imaging.BitmapImage(uri);
        }

        /// <summary>
        /// Returning null tells the binding that this multi-binding does not write back.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
