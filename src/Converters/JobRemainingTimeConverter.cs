/*
 * Turns a remaining-time TimeSpan into display text, with special cases for still estimating,
 * finished, and multi-day waits. A binding parameter may replace the default format string.
 * ConvertBack parses text back into a TimeSpan and returns null on bad input.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Rendario.Applications.Perseus.Views.Converters
{
    [ValueConversion(typeof(TimeSpan), typeof(String))]
    public class JobRemainingTimeConverter : IValueConverter
    {
        /// <summary>
        /// Any format used must hold a {0} placeholder for the time text.
        /// </summary>
        const string RemainingTimeFormat = "Remaining time:  {0}";

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            TimeSpan remainingTime = (TimeSpan)value;

            // A non-null parameter must be a string, or the cast throws.
            string format = parameter != null ? (string)parameter : RemainingTimeFormat;


            // TimeSpan.MaxValue marks an estimate that is not ready yet.
            if (remainingTime == TimeSpan.MaxValue)
            {
                return String.Format(format, "Estimating...");
            }
            else if (remainingTime == TimeSpan.Zero)
            {
                // Zero gives fixed text and ignores the format entirely.
                return "Job done.";
            }
            else
            {
                if (remainingTime.Days > 0)
                {
                    // Waits of a day or more show fractional days, so 1 day 12 hours gives "1.5
                    // days".
                    return String.Format(format, remainingTime.TotalDays.ToString("0.0") + " days");
                }
                else
                {
                    // Rebuilding the span from hours, minutes and seconds drops the milliseconds.
                    // For example, 2:05:30.7 is shown as "2:05:30" with the "g" format.
                    TimeSpan timeToString = new TimeSpan(remainingTime.Hours, remainingTime.Minutes, remainingTime.Seconds);
                    return String.Format(format, timeToString.ToString("g"));
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                try
                {
                    return TimeSpan.Parse(value.ToString());
                }
                catch (FormatException) // Format exception on parse, not important
                {
                    // Unparsable text gives null instead of throwing into the binding.
                    return null;
                }
            }
            else
            {
                return null;
            }

        }

        #endregion
    }
}
