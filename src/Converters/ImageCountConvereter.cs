/*
 * Formats an ImageCountContainer as a one-line summary of tiles and imported images for display.
 * Any other value, null included, gives an empty string. Conversion back always throws.
 */
using System;
using System.Windows.Data;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views.Converters
{
    [ValueConversion(typeof(ImageCountContainer), typeof(string))]
    public class ImageCountConvereter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ImageCountContainer)
            {
                // For example, a TileCount of 12 and an ImageCount of 3 give "12 tiles, 3 imported
                // images".
                return String.Format("{0} tiles, {1} imported images", ((ImageCountContainer)value).TileCount,
                                           ((ImageCountContainer)value).ImageCount);
            }
            else
            {
                return String.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("Convert back in ImageCountConverter not supported.");
        }

        #endregion
    }
}
