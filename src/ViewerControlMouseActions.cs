using Rendario.Applications.Perseus.Views.ViewerControlComponents;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// The functions ViewerControl binds to the drawing layer; each is the DrawingLayer.Functions
    /// value the layer reads. Draw is the selection tool's drawing of a new tile set.
    /// </summary>
    public enum DrawingLayerMouseAction
    {
        MoveResize = DrawingLayer.Functions.MoveResize,
        CreateTiles = DrawingLayer.Functions.CreateTiles,
        CreateTileOval = DrawingLayer.Functions.CreateTileOval,
        DrawRuler = DrawingLayer.Functions.DrawRuler,
        CreateAnnotation = DrawingLayer.Functions.CreateAnnotation,
        Draw = CreateTiles
    }

    /// <summary>
    /// The functions ViewerControl binds to the tile selector; each is the
    /// TileSelector.SelectionFunction value the selector reads. The left button selects on the
    /// primary functions, the right button on the secondary ones.
    /// </summary>
    public enum TileSelectorMouseAction
    {
        Select = TileSelector.SelectionFunction.Single,
        NudgeLeft = TileSelector.SelectionFunction.Multi,
        NudgeUp = TileSelector.SelectionFunction.Range,
        SelectHitCross = TileSelector.SelectionFunction.SingleSecondary,
        NudgeHitCrossLeft = TileSelector.SelectionFunction.MultiSecondary,
        NudgeHitCrossUp = TileSelector.SelectionFunction.RangeSecondary
    }
}
