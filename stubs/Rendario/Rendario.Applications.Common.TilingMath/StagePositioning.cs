// Stand-in for the outside tiling library's stage positioning (Rendario.Applications.Common.
// TilingMath): the tile rectangles and top-left positions of a grid of tiles from the grid's
// top-left origin on the stage, the tile size and the overlap between neighbours. Stage y grows
// upward, so rows go down from the origin.
using Rendario.Types;

namespace Rendario.Applications.Common.TilingMath
{
    public class StagePositioning
    {
        private readonly PointLength origin;
        private readonly Length tileHfw;
        private readonly Length tileVfw;
        private readonly double overlapHorizontal;
        private readonly double overlapVertical;

        /// <summary>
        /// The overlaps are fractions of the tile size shared by neighbouring tiles. Positions
        /// are computed for any column and row, so the grid's size, the flag and the two points
        /// (a stage correction) are not applied by this stand-in.
        /// </summary>
        public StagePositioning(PointLength origin, int columns, int rows, Length tileHfw, Length tileVfw,
            double overlapHorizontal, double overlapVertical, bool flag, PointD pointA, PointD pointB)
        {
            this.origin = origin;
            this.tileHfw = tileHfw;
            this.tileVfw = tileVfw;
            this.overlapHorizontal = overlapHorizontal;
            this.overlapVertical = overlapVertical;
        }

        public PointLength GetTLPosition(uint column, uint row)
        {
            return new PointLength(
                this.origin.X + this.tileHfw * ((1 - this.overlapHorizontal) * column),
                this.origin.Y - this.tileVfw * ((1 - this.overlapVertical) * row));
        }

        public RectangleLength GetRect(uint column, uint row)
        {
            return new RectangleLength(this.GetTLPosition(column, row), new SizeLength(this.tileHfw, this.tileVfw));
        }
    }
}
