/*
 * Extension methods that move lengths, angles and stage positions between the Rendario.Types
 * values and the program's Base.Types ones. Lengths go through a metre count, and angles go
 * through the implicit operators of the program's Angle class.
 */
using Rendario.Applications.SAL;
using Rendario.Types;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Base.Types.Conversions
{
    /// <summary>
    /// Conversions between the unit library's types and the program's own.
    /// </summary>
    public static class Conversions
    {
        public static BaseTypes.Length ToBase(this Rendario.Types.Length length)
        {
            // RawValue is read as a metre count.
            return new BaseTypes.Length(length.RawValue, LinearUnit.Meters);
        }

        public static Rendario.Types.Length ToRendarioType(this BaseTypes.Length length)
        {
            return new Rendario.Types.Length(length.Meters);
        }

        public static BaseTypes.Angle ToBase(this Rendario.Types.Angle angle)
        {
            // Works through Angle's implicit operator, which passes null on as null.
            return angle;
        }

        public static Rendario.Types.Angle ToRendarioType(this BaseTypes.Angle angle)
        {
            return angle;
        }

        public static BaseTypes.BasePosition ToBase(this Position position)
        {
            // A coordinate the position leaves null stays null instead of becoming zero; a
            // coordinate it gives is read as metres.
            return new BaseTypes.BasePosition(
                position.X == null ? (BaseTypes.Length?)null : new BaseTypes.Length(position.X.Value, LinearUnit.Meters),
                position.Y == null ? (BaseTypes.Length?)null : new BaseTypes.Length(position.Y.Value, LinearUnit.Meters));
        }
    }
}
