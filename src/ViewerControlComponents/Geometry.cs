using System;
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
    /// <summary>
    /// Intersection tests of points, segments and polygons in view coordinates.
    /// </summary>
    public static class Geometry
    {
        /// <summary>
        /// Containment when the point is inside the polygon, Tangent when it is on its outline.
        /// </summary>
        public static Intersection IntersectionOf(PointF point, Polygon polygon)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                PointF a = polygon[j], b = polygon[i];
                if (Cross(a, b, point) == 0 && Between(a, b, point))
                    return Intersection.Tangent;
                if ((b.Y > point.Y) != (a.Y > point.Y) &&
                    point.X < (a.X - b.X) * (point.Y - b.Y) / (a.Y - b.Y) + b.X)
                    inside = !inside;
            }
            return inside ? Intersection.Containment : Intersection.None;
        }

        /// <summary>
        /// Containment when polygon a lies wholly inside b (its outline included), Intersection
        /// when they overlap, Tangent when they only touch.
        /// </summary>
        public static Intersection IntersectionOf(Polygon a, Polygon b)
        {
            Intersection[] corners = a.Select(p => IntersectionOf(p, b)).ToArray();
            if (corners.All(c => c != Intersection.None))
                return Intersection.Containment;
            if (corners.Contains(Intersection.Containment) || b.Any(p => IntersectionOf(p, a) == Intersection.Containment))
                return Intersection.Intersection;
            bool touch = corners.Contains(Intersection.Tangent);
            for (int i = 0; i < a.Length; i++)
            {
                for (int j = 0; j < b.Length; j++)
                {
                    PointF p1 = a[i], p2 = a[(i + 1) % a.Length], q1 = b[j], q2 = b[(j + 1) % b.Length];
                    double d1 = Cross(q1, q2, p1), d2 = Cross(q1, q2, p2), d3 = Cross(p1, p2, q1), d4 = Cross(p1, p2, q2);
                    if (d1 * d2 < 0 && d3 * d4 < 0)
                        return Intersection.Intersection;
                    touch |= (d3 == 0 && Between(p1, p2, q1)) || (d4 == 0 && Between(p1, p2, q2));
                }
            }
            return touch ? Intersection.Tangent : Intersection.None;
        }

        /// <summary>
        /// The end points of the part of segment ab that lies in the rectangle; none when the
        /// segment misses it.
        /// </summary>
        public static System.Windows.Point[] IntersectionPointsOf(System.Windows.Point a, System.Windows.Point b, Rectangle rectangle)
        {
            double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { a.X - rectangle.Left, rectangle.Right - a.X, a.Y - rectangle.Top, rectangle.Bottom - a.Y };
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0)
                {
                    if (q[i] < 0)
                        return new System.Windows.Point[0];
                    continue;
                }
                double t = q[i] / p[i];
                if (p[i] < 0)
                    t0 = Math.Max(t0, t);
                else
                    t1 = Math.Min(t1, t);
            }
            if (t0 > t1)
                return new System.Windows.Point[0];
            return new[]
            {
                new System.Windows.Point(a.X + t0 * dx, a.Y + t0 * dy),
                new System.Windows.Point(a.X + t1 * dx, a.Y + t1 * dy)
            };
        }

        private static double Cross(PointF o, PointF a, PointF b)
        {
            return (double)(a.X - o.X) * (b.Y - o.Y) - (double)(a.Y - o.Y) * (b.X - o.X);
        }

        private static bool Between(PointF a, PointF b, PointF p)
        {
            return Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X) && Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y);
        }
    }
}
