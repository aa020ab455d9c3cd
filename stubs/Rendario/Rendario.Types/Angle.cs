// Stand-in for the outside unit library's angles (Rendario.Types): an angle keeps its value in
// degrees, its raw and default unit, and converts to radians.
using System;

namespace Rendario.Types
{
    public enum AngleUnit
    {
        Degrees,
        Radians
    }

    public class Angle
    {
        public static readonly Angle Empty = new Angle(0, AngleUnit.Degrees);

        public Angle(double value, AngleUnit unit)
        {
            this.RawValue = unit == AngleUnit.Radians ? value * 180 / Math.PI : value;
        }

        /// <summary>
        /// The value in the default unit, degrees.
        /// </summary>
        public double RawValue { get; private set; }

        public AngleUnit DefaultUnit
        {
            get { return AngleUnit.Degrees; }
        }

        public double GetValue(AngleUnit unit)
        {
            return unit == AngleUnit.Radians ? this.RawValue * Math.PI / 180 : this.RawValue;
        }

        public static Angle operator +(Angle a, Angle b)
        {
            return new Angle(a.RawValue + b.RawValue, AngleUnit.Degrees);
        }

        public static Angle operator -(Angle a, Angle b)
        {
            return new Angle(a.RawValue - b.RawValue, AngleUnit.Degrees);
        }

        public static explicit operator Angle(Rendario.Common.Quantities.Angle a)
        {
            return a == null ? null : new Angle((double)a, AngleUnit.Radians);
        }
    }
}
