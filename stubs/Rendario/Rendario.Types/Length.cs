// Stand-in for the outside unit library's lengths (Rendario.Types): a length keeps its value in
// metres, its raw unit, and converts to and from the other linear units.
using System;
using System.Globalization;

namespace Rendario.Types
{
    /// <summary>
    /// A Length stores metres in RawValue: the unit constructor multiplies by MetersPer and
    /// GetValue divides by it. ToString picks the first of m, mm and µm whose absolute value is at
    /// least 1, else nm, so 250 µm gives 0.00025 m, then 0.25 mm, then "250 µm". Arithmetic and
    /// comparisons with a double all work in metres, and the conversions to and from the quantity
    /// Length pass the metre value, with null giving null.
    /// </summary>
    public enum LinearUnit
    {
        Meters,
        Millimeters,
        Micrometers,
        Nanometers
    }

    public class Length
    {
        public Length(double meters)
        {
            this.RawValue = meters;
        }

        public Length(double value, LinearUnit unit)
        {
            this.RawValue = value * MetersPer(unit);
        }

        /// <summary>
        /// The value in metres.
        /// </summary>
        public double RawValue { get; set; }

        public static double MetersPer(LinearUnit unit)
        {
            switch (unit)
            {
                case LinearUnit.Meters:
                    return 1;
                case LinearUnit.Millimeters:
                    return 1e-3;
                case LinearUnit.Micrometers:
                    return 1e-6;
                case LinearUnit.Nanometers:
                    return 1e-9;
                default:
                    throw new ArgumentOutOfRangeException("unit");
            }
        }

        public double GetValue(LinearUnit unit)
        {
            return this.RawValue / MetersPer(unit);
        }

        /// <summary>
        /// Formats the value in the largest unit in which it is at least 1, with that unit's
        /// symbol, e.g. "250 µm".
        /// </summary>
        public string ToString(string format)
        {
            LinearUnit unit = LinearUnit.Nanometers;
            foreach (LinearUnit candidate in new[] { LinearUnit.Meters, LinearUnit.Millimeters, LinearUnit.Micrometers })
            {
                if (Math.Abs(this.GetValue(candidate)) >= 1)
                {
                    unit = candidate;
                    break;
                }
            }
            string[] symbols = { "m", "mm", "µm", "nm" };
            return this.GetValue(unit).ToString(format, CultureInfo.CurrentCulture) + " " + symbols[(int)unit];
        }

        public override string ToString()
        {
            return this.ToString("0.###");
        }

        public static Length operator +(Length a, Length b)
        {
            return new Length(a.RawValue + b.RawValue);
        }

        public static Length operator -(Length a, Length b)
        {
            return new Length(a.RawValue - b.RawValue);
        }

        public static Length operator -(Length a)
        {
            return new Length(-a.RawValue);
        }

        public static Length operator *(Length a, double b)
        {
            return new Length(a.RawValue * b);
        }

        public static Length operator /(Length a, double b)
        {
            return new Length(a.RawValue / b);
        }

        public static double operator /(Length a, Length b)
        {
            return a.RawValue / b.RawValue;
        }

        public static bool operator <(Length a, Length b)
        {
            return a.RawValue < b.RawValue;
        }

        public static bool operator >(Length a, Length b)
        {
            return a.RawValue > b.RawValue;
        }

        /// <summary>
        /// Compares the value in metres with a number.
        /// </summary>
        public static bool operator <(Length a, double b)
        {
            return a.RawValue < b;
        }

        public static bool operator >(Length a, double b)
        {
            return a.RawValue > b;
        }

        public static implicit operator Rendario.Common.Quantities.Length(Length l)
        {
            return l == null ? null : new Rendario.Common.Quantities.Length(l.RawValue);
        }

        public static explicit operator Length(Rendario.Common.Quantities.Length l)
        {
            return l == null ? null : new Length(l.Value);
        }
    }
}
