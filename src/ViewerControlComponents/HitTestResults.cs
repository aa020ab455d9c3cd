using System.Drawing;

namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
    /// <summary>
    /// The edges of a layer under the pointer; corners combine two edges. Outside marks a point
    /// beside the layer.
    /// </summary>
    [System.Flags]
    public enum EdgeMode
    {
        None = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8,
        Outside = 16
    }

    /// <summary>
    /// What a point hits on a layer: the tile (row and column, -1 for none), the edge, whether it
    /// is inside the layer or on its rotation handle, and the point rotated into the layer.
    /// </summary>
    public struct HitTestResults
    {
        public static readonly HitTestResults Empty = new HitTestResults { Column = -1, Row = -1, Edge = EdgeMode.None };

        public int Column { get; set; }

        public int Row { get; set; }

        public EdgeMode Edge { get; set; }

        public bool InsideLayer { get; set; }

        public bool HitedLollipop { get; set; }

        public Point RotatedPoint { get; set; }
    }
}
