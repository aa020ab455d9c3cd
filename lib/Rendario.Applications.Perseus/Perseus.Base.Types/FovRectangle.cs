/*
 * A rectangular stage area in metres, kept as a centre plus width and height, from which the edges
 * are derived; it can also carry the stage angle it was seen at and its own rotation.
 * FromPointMeters builds the axis-aligned rectangle around a set of points, and Contains tests a
 * point against the derived edges.
 */
using System.Linq;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// A field of view on the stage: X and Y are its centre, and stage y grows upward, so Top is
    /// above Bottom. The default value is the empty field.
    /// </summary>
    public struct FovRectangle
    {
        /// <summary>
        /// The default leaves Width and Height at 0 m, so IsEmpty is true, and leaves Angle and
        /// RotationAngle null, whereas the constructors taking lengths or points set them to
        /// Angle.Empty or a given value.
        /// </summary>
        public static readonly FovRectangle Empty = default(FovRectangle);

        /// <summary>
        /// The call to this() clears every backing field first, which a struct needs before its
        /// auto-property setters may be called.
        /// </summary>
        public FovRectangle(Length x, Length y, Length width, Length height)
            : this()
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
            this.Angle = Angle.Empty;
            this.RotationAngle = Angle.Empty;
        }

        public FovRectangle(PointLength center, SizeLength size)
            : this(new Length(center.X.RawValue, LinearUnit.Meters), new Length(center.Y.RawValue, LinearUnit.Meters),
                new Length(size.Width.RawValue, LinearUnit.Meters), new Length(size.Height.RawValue, LinearUnit.Meters))
        {
        }

        /// <summary>
        /// The stage angle the field was seen at, and the field's own rotation.
        /// </summary>
        public FovRectangle(PointLength center, SizeLength size, Rendario.Common.Quantities.Angle angle, Angle rotationAngle)
            : this(center, size)
        {
            if (angle != null)
            {
                this.Angle = new Angle(angle.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees), AngleUnit.Degrees);
            }
            this.RotationAngle = rotationAngle ?? Angle.Empty;
        }

        public FovRectangle(FovRectangle other)
            : this(other.X, other.Y, other.Width, other.Height)
        {
            this.Angle = other.Angle;
            this.RotationAngle = other.RotationAngle;
        }

        /// <summary>
        /// The axis-aligned field that holds the corner points, given in metres.
        /// </summary>
        public static FovRectangle FromPointMeters(System.Windows.Point[] corners)
        {
            // Enumerable.Min and Max throw on an empty array. For corners (0,0) and (2,1) this
            // gives left 0, right 2, bottom 0 and top 1, so the centre is (1, 0.5) and the size is
            // 2 x 1.
            double left = corners.Min(p => p.X), right = corners.Max(p => p.X);
            double bottom = corners.Min(p => p.Y), top = corners.Max(p => p.Y);
            return new FovRectangle(new Length((left + right) / 2, LinearUnit.Meters), new Length((top + bottom) / 2, LinearUnit.Meters),
                new Length(right - left, LinearUnit.Meters), new Length(top - bottom, LinearUnit.Meters));
        }

        public bool IsEmpty
        {
            get { return this.Width.Meters == 0 || this.Height.Meters == 0; }
        }

        public Length X { get; set; }

        public Length Y { get; set; }

        public Length Width { get; set; }

        public Length Height { get; set; }

        public Length Left
        {
            // Length has no binary minus, so the subtraction is written as adding the negated
            // half. X = 1 m with Width = 2 m gives Left 0 m and Right 2 m.
            get { return this.X + -(this.Width / 2); }
        }

        public Length Right
        {
            get { return this.X + this.Width / 2; }
        }

        public Length Top
        {
            get { return this.Y + this.Height / 2; }
        }

        public Length Bottom
        {
            get { return this.Y + -(this.Height / 2); }
        }

        public Angle Angle { get; private set; }

        public Angle RotationAngle { get; private set; }

        public bool Contains(Length x, Length y)
        {
            // Points on the edges count as inside; the negated comparisons stand in for the <= and
            // >= operators that Length does not define.
            return !(x < this.Left) && !(x > this.Right) && !(y < this.Bottom) && !(y > this.Top);
        }

        public PointLength GetTopLeftAsPointLength()
        {
            return new PointLength(this.Left.Meters, this.Top.Meters, LinearUnit.Meters);
        }

        public PointLength GetCenterAsPointLength()
        {
            return new PointLength(this.X.Meters, this.Y.Meters, LinearUnit.Meters);
        }

        public SizeLength GetAsSizeLength()
        {
            return new SizeLength(this.Width.Meters, this.Height.Meters, LinearUnit.Meters);
        }
    }
}
