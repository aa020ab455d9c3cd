/*
 * The program's own quantities: Length holds a metre count, Angle holds a degree count, and
 * BasePosition holds a pair of optional lengths. Implicit operators pass lengths and angles over
 * to the library types, and bring library angles back.
 */
using System;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// A length kept in metres, as the program's own value type.
    /// </summary>
    public struct Length
    {
        private readonly double meters;

        public Length(double value, LinearUnit unit)
        {
            // The value is scaled by the library's metres-per-unit factor, so only metres are
            // stored; a default Length is 0 m.
            this.meters = value * Rendario.Types.Length.MetersPer(unit);
        }

        public double Meters
        {
            get { return this.meters; }
        }

        public double Micrometers
        {
            // For example, 1.5e-3 m gives 1500 micrometres.
            get { return this.meters * 1e6; }
        }

        public static Length operator +(Length a, Length b)
        {
            return new Length(a.meters + b.meters, LinearUnit.Meters);
        }

        public static Length operator -(Length a)
        {
            return new Length(-a.meters, LinearUnit.Meters);
        }

        /// <summary>
        /// This is plain double division, so dividing by zero gives infinity or NaN rather than
        /// throwing.
        /// </summary>
        public static Length operator /(Length a, double b)
        {
            return new Length(a.meters / b, LinearUnit.Meters);
        }

        public static bool operator <(Length a, Length b)
        {
            return a.meters < b.meters;
        }

        public static bool operator >(Length a, Length b)
        {
            return a.meters > b.meters;
        }

        public static implicit operator Rendario.Types.Length(Length l)
        {
            return new Rendario.Types.Length(l.meters);
        }

        public static implicit operator Rendario.Common.Quantities.Length(Length l)
        {
            return new Rendario.Common.Quantities.Length(l.meters);
        }
    }

    /// <summary>
    /// An angle kept in degrees.
    /// </summary>
    public class Angle
    {
        /// <summary>
        /// A single shared 0-degree instance; Degrees has a private setter, so it cannot be changed
        /// through this reference.
        /// </summary>
        public static readonly Angle Empty = new Angle(0, AngleUnit.Degrees);

        public Angle(double value, AngleUnit unit)
        {
            // Only Radians is converted, and any other unit is taken as degrees. For example, π
            // radians gives 180.
            this.Degrees = unit == AngleUnit.Radians ? value * 180 / Math.PI : value;
        }

        public double Degrees { get; private set; }

        public double GetValue(AngleUnit unit)
        {
            return unit == AngleUnit.Radians ? this.Degrees * Math.PI / 180 : this.Degrees;
        }

        /// <summary>
        /// Sums and differences are not wrapped, so 350 + 20 gives 370 degrees; a null operand
        /// throws NullReferenceException.
        /// </summary>
        public static Angle operator +(Angle a, Angle b)
        {
            return new Angle(a.Degrees + b.Degrees, AngleUnit.Degrees);
        }

        public static Angle operator -(Angle a, Angle b)
        {
            return new Angle(a.Degrees - b.Degrees, AngleUnit.Degrees);
        }

        public static implicit operator Rendario.Types.Angle(Angle a)
        {
            // A null angle maps to null in both directions.
            return a == null ? null : new Rendario.Types.Angle(a.Degrees, AngleUnit.Degrees);
        }

        public static implicit operator Angle(Rendario.Types.Angle a)
        {
            return a == null ? null : new Angle(a.GetValue(AngleUnit.Degrees), AngleUnit.Degrees);
        }
    }

    /// <summary>
    /// A stage position in the program's lengths; a coordinate the stage did not give is null.
    /// </summary>
    public struct BasePosition
    {
        /// <summary>
        /// The call to this() clears the backing fields before the auto-property setters run, as a
        /// struct constructor requires.
        /// </summary>
        public BasePosition(Length? x, Length? y)
            : this()
        {
            this.X = x;
            this.Y = y;
        }

        public Length? X { get; private set; }

        public Length? Y { get; private set; }
    }
}
