/*
 * Models a grid of overlapping scan tiles on the stage, with state kept per tile. TileLayer stores
 * the grid's top-left corner and works out the grid's full size from the tile width, the scan's
 * aspect ratio, the row and column counts and the overlaps. Its centre, StagePosition, is derived
 * from that corner and size. Each TileData points back to its layer and holds its own selection,
 * queue, acquisition and registration flags. SetGrid rebuilds every tile, so the constructor, Copy
 * and Resize all start with fresh tile state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Common.TilingMath;
using Rendario.Applications.SAL;
using Rendario.Types;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Types.Length;
using QLength = Rendario.Common.Quantities.Length;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// How a tile's image was registered against its neighbours, edge by edge.
    /// </summary>
    public class RegistrationDetails
    {
        public bool IsRegistered { get; set; }

        public bool IsValid { get; set; }

        public bool TopRegistrationIsValid { get; set; }

        public bool RightRegistrationIsValid { get; set; }

        public bool BottomRegistrationIsValid { get; set; }

        public bool LeftRegistrationIsValid { get; set; }
    }

    public class TileData
    {
        /// <summary>
        /// Row and column match the tile's index in its layer's Tiles array, since SetGrid passes
        /// its loop indices.
        /// </summary>
        public TileData(TileLayer tileLayer, int row, int column)
        {
            this.TileLayer = tileLayer;
            this.Row = row;
            this.Column = column;
            this.RegistrationDetails = new RegistrationDetails();
        }

        public TileLayer TileLayer { get; private set; }

        public int Row { get; private set; }

        public int Column { get; private set; }

        /// <summary>
        /// The setter is internal, so code outside this assembly selects tiles through TileLayer's
        /// selection methods.
        /// </summary>
        public bool IsSelected { get; internal set; }

        public bool Queued { get; set; }

        public bool Acquired { get; set; }

        public RegistrationDetails RegistrationDetails { get; private set; }
    }

    /// <summary>
    /// A grid of tiles on the stage. Tiles is indexed [row, column]; Origin is the stage position
    /// of the grid's top-left corner, and neighbouring tiles share the overlap fraction of a tile.
    /// </summary>
    public class TileLayer : VisibleLayerBase, IDragLayer
    {
        private Position origin;

        public TileLayer(string name, Position origin, int rows, int columns, Length tileHfw, Size scanResolution,
            double overlapHorizontal, double overlapVertical)
            : base(name, origin)
        {
            this.origin = origin;
            this.TileHfw = tileHfw;
            this.ScanResolution = scanResolution;
            this.OverlapHorizontal = overlapHorizontal;
            this.OverlapVertical = overlapVertical;
            this.ShowGridLines = true;
            this.CanMove = true;
            this.CanResize = true;
            // SetGrid runs last, after the overlaps and tile size are set; until then Tiles is
            // null.
            this.SetGrid(rows, columns);
        }

        public TileData[,] Tiles { get; private set; }

        public int Rows
        {
            get { return this.Tiles.GetLength(0); }
        }

        public int Columns
        {
            get { return this.Tiles.GetLength(1); }
        }

        public Length TileHfw { get; private set; }

        /// <summary>
        /// The tile height: the width in the scan's aspect ratio.
        /// </summary>
        public Length TileVfw
        {
            // The cast stops integer division. A 1024x768 scan with a 100 µm tile width gives 100
            // * 0.75 = 75 µm; without the cast 768 / 1024 would be 0.
            get { return this.TileHfw * ((double)this.ScanResolution.Height / this.ScanResolution.Width); }
        }

        public Size ScanResolution { get; private set; }

        public double OverlapHorizontal { get; private set; }

        public double OverlapVertical { get; private set; }

        public Length TotalHfw
        {
            // Each column after the first adds only its part not shared with the previous one. For
            // 3 columns, a 0.1 overlap and a 100 µm tile: 100 * (1 + 2 * 0.9) = 280 µm. A single
            // column gives just the tile width.
            get { return this.TileHfw * (1 + (this.Columns - 1) * (1 - this.OverlapHorizontal)); }
        }

        public Length TotalVfw
        {
            get { return this.TileVfw * (1 + (this.Rows - 1) * (1 - this.OverlapVertical)); }
        }

        public Guid PluginGuid { get; set; }

        public bool ShowGridLines { get; set; }

        public bool CanMove { get; set; }

        public bool CanResize { get; set; }

        public Position Origin
        {
            get { return this.origin; }
            // Setting the origin moves the grid without touching its tiles.
            set { this.origin = value; }
        }

        /// <summary>
        /// The centre of the grid; setting it moves the origin along.
        /// </summary>
        public override Position StagePosition
        {
            get
            {
                // Y goes down from the top-left corner, so the centre's Y is smaller. For an
                // origin of (0, 0) and a 280 x 210 grid, the centre is (140, -105).
                Position centre = this.origin;
                centre.X = this.origin.X + (QLength)(this.TotalHfw / 2);
                centre.Y = this.origin.Y - (QLength)(this.TotalVfw / 2);
                return centre;
            }
            set
            {
                // TotalHfw and TotalVfw read the grid's size from Tiles, so a set made before
                // SetGrid has run is ignored and does not fail.
                if (this.Tiles == null)
                {
                    return;
                }
                Position topLeft = this.origin;
                topLeft.X = value.X - (QLength)(this.TotalHfw / 2);
                topLeft.Y = value.Y + (QLength)(this.TotalVfw / 2);
                this.origin = topLeft;
            }
        }

        public bool HasAcquiredTiles
        {
            // With no tiles this is false, while AllTilesAreAcquired is true.
            get { return this.AllTiles().Exists(t => t.Acquired); }
        }

        public bool AllTilesAreAcquired
        {
            get { return this.AllTiles().TrueForAll(t => t.Acquired); }
        }

        protected override SizeLength Extent
        {
            get { return new SizeLength(this.TotalHfw, this.TotalVfw); }
        }

        /// <summary>
        /// A new list on each call, in row-major order: all of row 0, then row 1, and so on.
        /// </summary>
        public List<TileData> AllTiles()
        {
            List<TileData> tiles = new List<TileData>();
            foreach (TileData tile in this.Tiles)
            {
                tiles.Add(tile);
            }
            return tiles;
        }

        public StagePositioning CreateStagePositioning()
        {
            return new StagePositioning(new PointLength(new Length((double)this.origin.X), new Length((double)this.origin.Y)),
                this.Columns, this.Rows, this.TileHfw, this.TileVfw, this.OverlapHorizontal, this.OverlapVertical,
                false, PointD.NULL, PointD.NULL);
        }

        public void SelectTile(TileData tile)
        {
            tile.IsSelected = true;
        }

        public void UnselectTile(TileData tile)
        {
            tile.IsSelected = false;
        }

        public void SetSingleSelectedTile(TileData tile)
        {
            foreach (TileData other in this.Tiles)
            {
                // Passing null, or a tile from another layer, clears every selection.
                other.IsSelected = other == tile;
            }
        }

        /// <summary>
        /// Adds the tiles to the selection.
        /// </summary>
        public void SelectTiles(IEnumerable<TileData> tiles)
        {
            foreach (TileData tile in tiles)
            {
                tile.IsSelected = true;
            }
        }

        public object Copy()
        {
            TileLayer copy = (TileLayer)this.MemberwiseClone();
            // MemberwiseClone leaves the copy sharing this layer's Tiles array. SetGrid gives the
            // copy its own tiles that point back to the copy, with no selection or acquisition
            // state.
            copy.SetGrid(this.Rows, this.Columns);
            return copy;
        }

        /// <summary>
        /// Takes the resized copy's grid and centre; the tiles are made anew.
        /// </summary>
        public void Resize(IDragLayer resizedCopy, bool left, bool top, bool keepTiles, PerseusProject project)
        {
            TileLayer resized = (TileLayer)resizedCopy;
            // The centre is read before SetGrid, and the position is set after it. That way the
            // new origin is worked out from the new grid size, and the grid stays centred where
            // the resized copy was. Tile width and overlaps stay this layer's own.
            Position centre = resized.StagePosition;
            this.SetGrid(resized.Rows, resized.Columns);
            this.StagePosition = centre;
        }

        private void SetGrid(int rows, int columns)
        {
            this.Tiles = new TileData[rows, columns];
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    this.Tiles[row, column] = new TileData(this, row, column);
                }
            }
        }
    }
}
