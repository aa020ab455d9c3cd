/*
 * Exercises TileLayer through its tile-selection calls and through moving and resizing its grid.
 * CreateTileLayer builds the fixed layer that the model rule tests also use for their project
 * search.
 */
using System.Drawing;
using System.Linq;

using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Types;
using Xunit;
using QLength = Rendario.Common.Quantities.Length;

namespace Rendario.Applications.Perseus.Views.Tests.Model
{
    public class TileLayerTests
    {
        // 3 rows, 4 columns of 100 x 50 µm tiles with 10 % overlap, top-left at (1 mm, 2 mm).
        internal static TileLayer CreateTileLayer()
        {
            return new TileLayer("tiles", new Position(new QLength(1e-3), new QLength(2e-3), new Rendario.Common.Quantities.Angle(0, Rendario.Common.Quantities.AngleUnit.Degrees)),
                3, 4, new Length(100, LinearUnit.Micrometers), new Size(1000, 500), 0.1, 0.1);
        }

        [Fact]
        public void SelectionModesSetTheSelectedTiles()
        {
            TileLayer layer = CreateTileLayer();

            // SelectTile and SelectTiles add to the selection rather than replace it, so one tile
            // plus two gives the three selected tiles counted below.
            layer.SelectTile(layer.Tiles[0, 0]);
            layer.SelectTiles(new[] { layer.Tiles[1, 2], layer.Tiles[2, 3] });
            Assert.Equal(3, layer.AllTiles().Count(t => t.IsSelected));

            layer.UnselectTile(layer.Tiles[0, 0]);
            Assert.False(layer.Tiles[0, 0].IsSelected);

            // Only the given tile stays selected. The Row and Column asserts show that Tiles is
            // indexed as [row, column].
            layer.SetSingleSelectedTile(layer.Tiles[2, 1]);
            Assert.Equal(new[] { layer.Tiles[2, 1] }, layer.AllTiles().Where(t => t.IsSelected));
            Assert.Equal(2, layer.Tiles[2, 1].Row);
            Assert.Equal(1, layer.Tiles[2, 1].Column);
        }

        [Fact]
        public void MovingTheCentreMovesTheOriginAndAResizeTakesTheResizedGridAndCentre()
        {
            TileLayer layer = CreateTileLayer();
            // StagePosition is read as the centre; moving it 1 mm in X is expected to move Origin
            // X from the constructed 1 mm to 2 mm.
            Position centre = layer.StagePosition;
            centre.X = new QLength(centre.X.Value + 1e-3);
            layer.StagePosition = centre;

            Assert.Equal(2e-3, layer.Origin.X.Value, 12);

            // The new layer is built at the moved centre with 1 row and 3 columns, so after Resize
            // the test expects those counts and that X position.
            var resized = new TileLayer("tiles", centre, 1, 3, new Length(100, LinearUnit.Micrometers), new Size(1000, 500), 0.1, 0.1);
            layer.Resize(resized, false, false, false, null);

            Assert.Equal(1, layer.Rows);
            Assert.Equal(3, layer.Columns);
            Assert.Equal(resized.StagePosition.X.Value, layer.StagePosition.X.Value, 12);
        }
    }
}
