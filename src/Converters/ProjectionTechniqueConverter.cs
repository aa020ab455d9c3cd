/*
 * Maps ProjectionTechnique values to display labels and back, so a single value or a list of
 * values can be bound to text controls. Format and Parse are inverses for the two known
 * techniques. For example, Aip becomes "Average (AIP)", which parses back to Aip. Unknown strings,
 * null, and unexpected input fall back to Mip.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Rendario.Applications.Perseus.Project;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Views.Converters
{
    [ValueConversion(typeof(ProjectionTechnique), typeof(String))]
    internal class ProjectionTechniqueConverter : IValueConverter
    {
        /// <summary>
        /// These must stay const, because ParseProjectionTechnique uses them as switch case labels.
        /// </summary>
        public const string AipString = "Average (AIP)";
        public const string MipString = "Maximum (MIP)";

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ProjectionTechnique)
            {
                return FormatProjectionTechnique((ProjectionTechnique)value);
            }
            else if (value is IEnumerable<ProjectionTechnique>)
            {
                // A sequence of techniques becomes a list of labels in the same order, for use as
                // a list source.
                List<string> result = new List<string>();

                IEnumerable<ProjectionTechnique> beams = value as IEnumerable<ProjectionTechnique>;
                foreach (ProjectionTechnique beam in beams)
                {
                    result.Add(FormatProjectionTechnique(beam));
                }

                return result;
            }

            // Anything else returns the enum value Mip itself, not a label string.
            return ProjectionTechnique.Mip;
        }

        public static string FormatProjectionTechnique(ProjectionTechnique beam)
        {
            switch (beam)
            {
                case ProjectionTechnique.Mip:
                    return MipString;
                
                case ProjectionTechnique.Aip:
                    return AipString;

                default:
                    // Any value other than Mip or Aip gets this fixed text, which Parse does not
                    // map back.
                    return "Uknown";
            }
        }

        public static ProjectionTechnique ParseProjectionTechnique(string beam)
        {
            // A null string matches no case and falls through to Mip without throwing.
            switch (beam)
            {
                case MipString:
                    return ProjectionTechnique.Mip;
                case AipString:
                    return ProjectionTechnique.Aip;
            }

            return ProjectionTechnique.Mip;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                // A non-null value must be a string, or the cast throws.
                string valueToParse = (string)value;
                return ParseProjectionTechnique(valueToParse);
            }

            return ProjectionTechnique.Mip;
        }

        #endregion
    }
}
