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

            layer.SelectTile(layer.Tiles[0, 0]);
            layer.SelectTiles(new[] { layer.Tiles[1, 2], layer.Tiles[2, 3] });
            Assert.Equal(3, layer.AllTiles().Count(t => t.IsSelected));

            layer.UnselectTile(layer.Tiles[0, 0]);
            Assert.False(layer.Tiles[0, 0].IsSelected);

            layer.SetSingleSelectedTile(layer.Tiles[2, 1]);
            Assert.Equal(new[] { layer.Tiles[2, 1] }, layer.AllTiles().Where(t => t.IsSelected));
            Assert.Equal(2, layer.Tiles[2, 1].Row);
            Assert.Equal(1, layer.Tiles[2, 1].Column);
        }

        [Fact]
        public void TheGridIsLaidOutFromTheOriginWithOverlap()
        {
            TileLayer layer = CreateTileLayer();

            Assert.Equal(50e-6, layer.TileVfw.RawValue, 12);
            Assert.Equal(100e-6 * (1 + 3 * 0.9), layer.TotalHfw.RawValue, 12);
            Assert.Equal(50e-6 * (1 + 2 * 0.9), layer.TotalVfw.RawValue, 12);

            RectangleLength rect = layer.CreateStagePositioning().GetRect(2, 1);
            Assert.Equal(1e-3 + 2 * 90e-6, rect.Left.RawValue, 12);
            Assert.Equal(2e-3 - 45e-6, rect.Top.RawValue, 12);
            Assert.Equal(100e-6, rect.Width.RawValue, 12);

            Position centre = layer.StagePosition;
            Assert.Equal(1e-3 + layer.TotalHfw.RawValue / 2, centre.X.Value, 12);
            Assert.Equal(2e-3 - layer.TotalVfw.RawValue / 2, centre.Y.Value, 12);
        }

        [Fact]
        public void MovingTheCentreMovesTheOriginAndResizeKeepsTheCentre()
        {
            TileLayer layer = CreateTileLayer();
            Position centre = layer.StagePosition;
            centre.X = new QLength(centre.X.Value + 1e-3);
            layer.StagePosition = centre;

            Assert.Equal(2e-3, layer.Origin.X.Value, 12);

            var copy = (TileLayer)layer.Copy();
            copy.ResizeToField(new SizeLength(new Length(280, LinearUnit.Micrometers), new Length(50, LinearUnit.Micrometers)));
            layer.Resize(copy, false, false, false, null);

            Assert.Equal(1, layer.Rows);
            Assert.Equal(3, layer.Columns);
            Assert.Equal(centre.X.Value, layer.StagePosition.X.Value, 12);
        }
    }
}
