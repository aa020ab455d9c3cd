// Stand-in for the outside quantities library (Rendario.Common.Quantities) that the microscope's
// stage positions are given in: lengths in metres and angles in radians.
using System;

namespace Rendario.Common.Quantities
{
    public enum AngleUnit
    {
        Degrees,
        Radians
    }

    public class Length
    {
        public Length(double value)
        {
            this.Value = value;
        }

        /// <summary>
        /// The value in metres.
        /// </summary>
        public double Value { get; private set; }

        public static explicit operator double(Length l)
        {
            return l.Value;
        }

        public static Length operator +(Length a, Length b)
        {
            return new Length(a.Value + b.Value);
        }

        public static Length operator -(Length a, Length b)
        {
            return new Length(a.Value - b.Value);
        }
    }

    public class Angle
    {
        public Angle(double value, AngleUnit unit)
        {
            this.Value = unit == AngleUnit.Degrees ? value * Math.PI / 180 : value;
        }

        /// <summary>
        /// The value in radians.
        /// </summary>
        public double Value { get; private set; }

        public double GetValue(AngleUnit unit)
        {
            return unit == AngleUnit.Degrees ? this.Value * 180 / Math.PI : this.Value;
        }

        public static explicit operator double(Angle a)
        {
            return a.Value;
        }
    }
}
