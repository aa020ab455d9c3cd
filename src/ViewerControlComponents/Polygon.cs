/*
 * Wraps a PointF array as a value type with implicit conversions both ways, indexing, enumeration
 * and a factory that builds a rectangle. Copying a Polygon copies only the array reference, so
 * copies share points and writes through the indexer show in all of them. A default Polygon has a
 * null array, so Length, the indexer and enumeration fail on it.
 */
using System.Drawing;
using System.Collections;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
    // Represents a polygon
    // Esentially, this is a wrapper
    // around PointF[]
    public struct Polygon : IEnumerable<PointF>
    {
        private PointF[] points;

        public Polygon(PointF[] points)
        {
            this.points = points;
        }

        public PointF[] Points
        {
            get { return points; }
            set { points = value; }
        }

        public int Length
        {
            get { return points.Length; }
        }

        public PointF this[int index]
        {
            get { return points[index]; }
            set { points[index] = value; }
        }

        // Make implicit conversions between Polygon
        // and PointF[] possible

        public static implicit operator PointF[](Polygon polygon)
        {
            // This returns the wrapped array itself, not a copy.
            return polygon.points;
        }

        public static implicit operator Polygon(PointF[] points)
        {
            return new Polygon(points);
        }

        IEnumerator<PointF> IEnumerable<PointF>.GetEnumerator()
        {
            return ((IEnumerable<PointF>)points).GetEnumerator();
        }

        /// <summary>
        /// foreach over a Polygon picks this public non-generic enumerator, so an implicitly typed
        /// loop variable is object and each PointF is boxed.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return points.GetEnumerator();
        }

        public static Polygon FromRectangle(Rectangle rect)
        {
            // The corners run clockwise on screen from the top-left. For example, Rectangle(10,
            // 20, 30, 40) gives (10,20), (40,20), (40,60) and (10,60).
            PointF[] points = new PointF[] 
            {
                new PointF(rect.Left, rect.Top),
                new PointF(rect.Right, rect.Top),
                new PointF(rect.Right, rect.Bottom),
                new PointF(rect.Left, rect.Bottom)
            };

            return new Polygon(points);
        }
    }
}
