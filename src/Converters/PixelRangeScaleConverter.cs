using System;
using System.Windows;
using System.Windows.Data;

namespace Rendario.Applications.Perseus.Views.Converters
{
    /// <summary>
    /// Turns a normalised value (0..1, the first binding) into a pixel value by scaling it against
    /// the pixel range maximum (the second binding), as BrightContrastEffect's Min and Max expect.
    /// </summary>
    public class PixelRangeScaleConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        /// <summary>
        /// Gives UnsetValue, and so the target's default, while either value is not yet a double.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values[0] is double && values[1] is double)
            {
                return (double)values[0] * (double)values[1];
            }
            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// The conversion only works one way, so bindings that use it must stay OneWay.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert a pixel value back to its normalised range!");
        }

        #endregion
    }
}
