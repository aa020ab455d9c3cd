// Stand-in for the outside unit library's points, sizes and rectangles in lengths
// (Rendario.Types). Stage y grows upward: a rectangle's Y is its top edge and it reaches down by
// its Height.
namespace Rendario.Types
{
    /// <summary>
    /// A PointD is a value type whose NULL is NaN in both coordinates. The other types hold Length
    /// objects, and RectangleLength derives Right as X plus Width.
    /// </summary>
    public struct PointD
    {
        /// <summary>
        /// No point.
        /// </summary>
        public static readonly PointD NULL = new PointD(double.NaN, double.NaN);

        public PointD(double x, double y)
            : this()
        {
            this.X = x;
            this.Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public static PointD operator +(PointD a, PointD b)
        {
            return new PointD(a.X + b.X, a.Y + b.Y);
        }

        public static PointD operator -(PointD a, PointD b)
        {
            return new PointD(a.X - b.X, a.Y - b.Y);
        }
    }

    public class PointLength
    {
        public PointLength(double x, double y, LinearUnit unit)
            : this(new Length(x, unit), new Length(y, unit))
        {
        }

        public PointLength(Length x, Length y)
        {
            this.X = x;
            this.Y = y;
        }

        public Length X { get; set; }

        public Length Y { get; set; }
    }

    public class SizeLength
    {
        public SizeLength()
            : this(new Length(0), new Length(0))
        {
        }

        public SizeLength(double width, double height, LinearUnit unit)
            : this(new Length(width, unit), new Length(height, unit))
        {
        }

        public SizeLength(Length width, Length height)
        {
            this.Width = width;
            this.Height = height;
        }

        public Length Width { get; set; }

        public Length Height { get; set; }
    }

    public class RectangleLength
    {
        public RectangleLength(PointLength location, SizeLength size)
        {
            this.Location = location;
            this.Size = size;
        }

        public PointLength Location { get; private set; }

        private SizeLength Size { get; set; }

        public Length X
        {
            get { return this.Location.X; }
        }

        public Length Y
        {
            get { return this.Location.Y; }
        }

        public Length Left
        {
            get { return this.Location.X; }
        }

        public Length Top
        {
            get { return this.Location.Y; }
        }

        public Length Right
        {
            get { return this.Location.X + this.Size.Width; }
        }

        public Length Width
        {
            get { return this.Size.Width; }
        }

        public Length Height
        {
            get { return this.Size.Height; }
        }
    }
}
