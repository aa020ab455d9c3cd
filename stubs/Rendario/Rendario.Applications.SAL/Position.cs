// Stand-in for the microscope's stage abstraction layer (Rendario.Applications.SAL), a plain
// stand-in: the stage position and its limits as data.
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL
{
    public struct Position
    {
        public Position(Length x, Length y, Angle r)
            : this()
        {
            this.X = x;
            this.Y = y;
            this.R = r;
        }

        public Length X { get; set; }

        public Length Y { get; set; }

        /// <summary>
        /// The stage rotation, when the stage has one.
        /// </summary>
        public Angle R { get; private set; }

        public bool HasR
        {
            get { return this.R != null; }
        }

        public Position Copy()
        {
            return new Position(this.X, this.Y, this.R);
        }

        public static bool operator ==(Position a, Position b)
        {
            return Same(a.X, b.X) && Same(a.Y, b.Y) && (a.R == null ? b.R == null : b.R != null && a.R.Value == b.R.Value);
        }

        public static bool operator !=(Position a, Position b)
        {
            return !(a == b);
        }

        private static bool Same(Length a, Length b)
        {
            return a == null ? b == null : b != null && a.Value == b.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is Position && this == (Position)obj;
        }

        public override int GetHashCode()
        {
            return (this.X == null ? 0 : this.X.Value.GetHashCode()) ^ (this.Y == null ? 0 : this.Y.Value.GetHashCode() * 31);
        }
    }

    public struct Limits<T>
    {
        public Limits(T min, T max)
            : this()
        {
            this.Min = min;
            this.Max = max;
        }

        public T Min { get; private set; }

        public T Max { get; private set; }
    }
}
