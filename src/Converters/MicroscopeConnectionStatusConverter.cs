/*
 * Maps a MicroscopeConnectionState to either a status brush or a status message for WPF bindings.
 * Convert first checks whether the binding wants a Brush: if so it returns green, yellow or red,
 * and for any other target type it returns one of three fixed strings. Converting back is not
 * supported.
 */
namespace Rendario.Applications.Perseus.Views.Converters {
 using System.Windows.Data;
 using Rendario.Applications.Perseus.Plugin.Interfaces;
 using System.Windows.Media;

/// <summary>
 /// This is the converter class between a <see cref="MicroscopeConnectionState"/> and a string for a tooltip
 /// </summary>
 public class MicroscopeConnectionStatusConverter : IValueConverter {
  #region IValueConverter Members
  public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
   // A null value stays Disconnected, which gives red or "No Microscope Connection". A non-null
   // value must unbox to the enum.
   MicroscopeConnectionState connectionState = MicroscopeConnectionState.Disconnected;
   if (value != null) {
    connectionState = (MicroscopeConnectionState)value;
   }
   // This is an exact type match. A target of Brush gets a colour, but a SolidColorBrush or string
   // target falls through to the message switch.
   if (targetType.Equals(typeof(Brush))) {
    switch (connectionState) {
     case MicroscopeConnectionState.Connected:
      return Brushes.Green;
     case MicroscopeConnectionState.ConnectingGood:
     case MicroscopeConnectionState.ConnectingMessage:
      return Brushes.Yellow;
     default:
      return Brushes.Red;
    }
   }
   // Every state not named here, including Disconnected, gets the default message.
   switch (connectionState) {
    case MicroscopeConnectionState.Connected:
     return "Connected to Microscope";
    case MicroscopeConnectionState.ConnectingGood:
    case MicroscopeConnectionState.ConnectingMessage:
     return "Connecting to Microscope";
    default:
     return "No Microscope Connection";
   }
  }

  /// <summary>
  /// Throws NotImplementedException, so bindings that use this converter can only flow from source
  /// to target.
  /// </summary>
  public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
   throw new System.NotImplementedException();
  }

  #endregion
 }
}
