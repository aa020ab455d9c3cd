/*
 * Converts a UI element to its current Visibility, so one element's visibility can follow
 * another's through a binding. Conversion back is rejected.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Rendario.Applications.Perseus.Views.Converters
{
    public class ControlToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a non-null UIElement. Any other type fails the cast, and a null
            // makes the Visibility read throw.
            System.Windows.UIElement control = (System.Windows.UIElement)value;
            return control.Visibility;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert visibility to control!");
        }

        #endregion
    }
}
