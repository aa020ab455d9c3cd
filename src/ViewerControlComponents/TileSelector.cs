/*
 * Turns mouse input on a viewer into tile selections on the active tile layer, and into layer
 * selections raised through the LayerSelected event. MouseDown records the click point and time,
 * then either selects a tile at once (single and multi modes) or arms a range selection.
 * MouseMoved extends multi selections while the pointer drags. For clicks shorter than half a
 * second, MouseUp queues a delayed range select and a layer hit test on background tasks.
 * DoubleClicked can cancel those through a shared volatile flag, and actions that are not
 * cancelled run back on the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Imaging.DisplayClient;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
public class TileSelector : InputLayer
{
    #region Enums & Constants

    /// <summary>
    /// Mouse handlers cast their int index to this enum, so an index outside 0 to 5 falls to the
    /// default branches, which select nothing and disarm any range click.
    /// </summary>
    public enum SelectionFunction
    {
        Single = 0,
        Multi = 1,
        Range = 2,
        SingleSecondary = 3,
        MultiSecondary = 4,
        RangeSecondary = 5
    }

    #endregion

    #region Constructor

    public TileSelector(ViewportTransform viewportTransform)
    {
        this.viewportTransform = viewportTransform;

        rangeSelectClickSet = false;
        layerSelectionEnabled = true;
    }

    #endregion

    #region Events

    /// <summary>
    /// Backing delegate for LayerSelected. The custom add and remove use a compare-exchange loop so
    /// that concurrent subscriptions or removals do not overwrite each other's changes.
    /// </summary>
    private EventHandler<ItemSelectArgs> layerSelected;

    /// <summary>
    /// Fires when a layer is selected
    /// </summary>
    public event EventHandler<ItemSelectArgs> LayerSelected
    {
        add
        {
            var current = layerSelected;
            EventHandler<ItemSelectArgs> original;
            do
            {
                original = current;
                EventHandler<ItemSelectArgs> desired = original;
                desired += value;
                // The field is replaced only if it still holds original. Otherwise the call
                // returns the newer value, and the loop retries with that value as its base.
                current = Interlocked.CompareExchange<EventHandler<ItemSelectArgs>>(ref layerSelected, desired, original);
            } while ((object)current != (object)original);
        }
        remove
        {
            var current = layerSelected;
            EventHandler<ItemSelectArgs> original;
            do
            {
                original = current;
                EventHandler<ItemSelectArgs> desired = original;
                desired -= value;
                current = Interlocked.CompareExchange<EventHandler<ItemSelectArgs>>(ref layerSelected, desired, original);
            } while ((object)current != (object)original);
        }
    }

    #endregion

    #region Fields & Properties

    private readonly ViewportTransform viewportTransform;
    /// <summary>
    /// Null until a Multi or MultiSecondary press toggles a tile. It then holds whether that tile
    /// became selected, so every later tile in the same drag gets the same state (select or
    /// unselect) instead of toggling. MouseUp resets it to null.
    /// </summary>
    private bool? enabling;

    private TileData lastSelectedTile;
    private Point lastSelectClickPoint;
    private System.DateTime lastSelectClickTime;
    /// <summary>
    /// True only between a Range or RangeSecondary MouseDown and the next MouseMoved or MouseUp.
    /// </summary>
    private bool rangeSelectClickSet;

    private bool layerSelectionEnabled;
    /// <summary>
    /// True if layers can be selected by clicking in their area on the viewer
    /// </summary>
    public bool LayerSelectionEnabled
    {
        get { return layerSelectionEnabled; }
        set
        {
            if (layerSelectionEnabled != value)
            {
                layerSelectionEnabled = value;
            }
        }
    }

    private TileLayer activeTileLayer;
    /// <summary>
    /// Active tile layer
    /// </summary>
    public TileLayer ActiveTileLayer
    {
        get { return activeTileLayer; }
        set
        {
            if (activeTileLayer != value)
            {
                // The anchor tile belongs to the old layer's grid, so switching layers drops it
                // along with any armed range click.
                lastSelectedTile = null;
                rangeSelectClickSet = false;
                activeTileLayer = value;
            }
        }
    }

    public IList<ILayer> AllLayers { get; set; }
    public IList<ILayer> IgnoredLayers { get; set; }

    #endregion

    /// <summary>
    /// Returns whether the press was handled. Range modes return true without selecting and leave
    /// the work to MouseUp, which fires only if no movement cleared the armed flag.
    /// </summary>
    public override bool MouseDown(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
    {
        lastSelectClickPoint = point;
        lastSelectClickTime = System.DateTime.Now;

        switch ((SelectionFunction)index)
        {
            case SelectionFunction.Single:
            case SelectionFunction.Multi:
            case SelectionFunction.SingleSecondary:
            case SelectionFunction.MultiSecondary:
                rangeSelectClickSet = false;
                return Select(point, (SelectionFunction)index);
            case SelectionFunction.Range:
            case SelectionFunction.RangeSecondary:
                rangeSelectClickSet = true;
                return true;
            default:
                rangeSelectClickSet = false;
                return false;
        }
    }

    /// <summary>
    /// Written on the UI thread by DoubleClicked and read and cleared on thread-pool tasks, hence
    /// volatile.
    /// </summary>
    volatile bool doubleClicked = false;

    /// <summary>
    /// Runs on a background task. The 200 ms sleep gives a following double click time to set the
    /// flag before the action is sent synchronously to the dispatcher. The flag is reset after
    /// every check, whether or not the action ran.
    /// </summary>
    private void DelaySelect(Action selectionAction)
    {
        try
        {
            Thread.Sleep(200);
            if (!doubleClicked)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(selectionAction);
            }

            doubleClicked = false;
        }
        catch (Exception ex)
        {
            Rendario.Logging.Log.WriteException("Error occurred when checking double click event. Message: " + ex.Message,
                                           "InternalError", "TileSelector", ex);
        }
    }

    /// <summary>
    /// Any movement disarms a pending range click, so dragging with the Range tool selects no range
    /// on release. Multi modes select the tile under the pointer, using the enabling state fixed by
    /// the press.
    /// </summary>
    public override void MouseMoved(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
    {
        switch ((SelectionFunction)index)
        {
            case SelectionFunction.Single:
            case SelectionFunction.SingleSecondary:
                rangeSelectClickSet = false;
                break;
            case SelectionFunction.Multi:
            case SelectionFunction.MultiSecondary:
                rangeSelectClickSet = false;
                Select(point, (SelectionFunction)index);
                break;
            case SelectionFunction.Range:
            case SelectionFunction.RangeSecondary:
                rangeSelectClickSet = false;
                break;
            default:
                rangeSelectClickSet = false;
                break;
        }
    }

    public override void MouseUp(ILayerMgrInternal mgr, Rectangle client, Point point)
    {
        System.DateTime mouseReleaseTime = System.DateTime.Now;
        // The click duration is measured from the last MouseDown. Because lastSelectClickTime is
        // set to MinValue below, a MouseUp without a fresh press gives a huge duration and queues
        // nothing.
        var clickTime = mouseReleaseTime.Subtract(lastSelectClickTime);

        if (rangeSelectClickSet)
        {
            // Do the range select in the MouseUp instead of the MouseMove so the single click with the range tool selects layers correctly
            if (clickTime.TotalSeconds < 0.5)
            {
                Task.Factory.StartNew(() =>
                                          {
                                              // Uses the press point, not the release point, and
                                              // always passes Range, even when the tool was
                                              // RangeSecondary.
                                              DelaySelect(() => Select(lastSelectClickPoint, SelectionFunction.Range));
                                          });
            }

            rangeSelectClickSet = false;
        }

        // Ends the drag-painting state that multi selection set.
        enabling = null;

        if (clickTime.TotalSeconds < .5)
        {
            // The layer hit test runs for any short click, whatever the selection function, after
            // the same double-click delay.
            Task.Factory.StartNew(() =>
            {
                DelaySelect(() => TrySelectLayer(point));
            });
        }

        lastSelectClickTime = System.DateTime.MinValue;
    }

    public void DoubleClicked()
    {
        doubleClicked = true;
    }

    /// <summary>
    /// Hits only count inside the active tile layer and not on its edge. Returns false only when a
    /// secondary function misses, or when SingleSecondary lands on an already selected tile.
    /// Primary functions report true even when nothing is hit.
    /// </summary>
    private bool Select(Point point, SelectionFunction function)
    {
        var wasHit = true;
        var results = HitTestResults.Empty;
        if (ActiveTileLayer != null && ActiveTileLayer.Visible)
        {
            if (IgnoredLayers == null || !IgnoredLayers.Contains(ActiveTileLayer))
            {
                results = DragHandler.HitTestLayer(ActiveTileLayer, point, viewportTransform);
            }
        }

        if (results.InsideLayer
            && results.Edge == EdgeMode.None)
        {
            // Tiles is indexed [row, column].
            TileData tile = ActiveTileLayer.Tiles[results.Row, results.Column];

            // A drag is in progress, so the tile is forced to the state chosen on the press
            // instead of following the selection function.
            if (enabling.HasValue)
            {
                if (enabling.Value)
                    ActiveTileLayer.SelectTile(tile);
                else
                    ActiveTileLayer.UnselectTile(tile);

                if (tile.IsSelected)
                    lastSelectedTile = tile;
                else
                    lastSelectedTile = null;
            }
            else if (function == SelectionFunction.SingleSecondary)
            {
                // Clicking an already selected tile with SingleSecondary leaves the existing
                // selection untouched and reports the click as unhandled.
                if (!tile.IsSelected)
                {
                    ActiveTileLayer.SetSingleSelectedTile(tile);
                    lastSelectedTile = tile;
                }
                else
                {
                    wasHit = false;
                }
            }
            else if (function == SelectionFunction.Single)
            {
                ActiveTileLayer.SetSingleSelectedTile(tile);
                lastSelectedTile = tile;
            }
            else if (function == SelectionFunction.Range || function == SelectionFunction.RangeSecondary)
            {
                // Without an anchor, the range click does nothing. Range selection never moves the
                // anchor, so repeated range clicks all extend from the same tile.
                if (lastSelectedTile == null)
                    return true;

                int startX, endX, startY, endY;
                // Orders the two tiles by row, then by column, so start comes before end in
                // reading order. For example, an anchor at row 2 column 4 and a click at row 2
                // column 1 give a start at column 1 and an end at column 4.
                if (lastSelectedTile.Row < tile.Row || (lastSelectedTile.Row == tile.Row 
                    && lastSelectedTile.Column < tile.Column))
                {
                    startX = lastSelectedTile.Column;
                    startY = lastSelectedTile.Row;

                    endX = tile.Column;
                    endY = tile.Row;
                }
                else
                {
                    startX = tile.Column;
                    startY = tile.Row;

                    endX = lastSelectedTile.Column;
                    endY = lastSelectedTile.Row;
                }

                // Select range in selection order
                var selectionList = new List<TileData>();
                // Tiles is indexed [row, column], so GetLength(1) is the column count. Inner rows
                // take full width; only the first and last rows are clipped. For example, with 5
                // columns, an anchor at column 3 row 1 and a click at column 1 row 2 select (3,1),
                // (4,1), (0,2) and (1,2).
                for (int i = startY; i <= endY; ++i)
                {
                    int currentStartX = 0;
                    if (i == startY)
                        currentStartX = startX;

                    int currentEndX = ActiveTileLayer.Tiles.GetLength(1) - 1;
                    if (i == endY)
                        currentEndX = endX;

                    for (int j = currentStartX; j <= currentEndX; ++j)
                    {
                        selectionList.Add(ActiveTileLayer.Tiles[i, j]);
                    }
                }


                ActiveTileLayer.SelectTiles(selectionList);
            }
            else
            {
                // Default selection type is multi-select
                enabling = !tile.IsSelected;

                if (enabling.Value)
                    ActiveTileLayer.SelectTile(tile);
                else
                    ActiveTileLayer.UnselectTile(tile);

                if (tile.IsSelected)
                    lastSelectedTile = tile;
                else
                    lastSelectedTile = null;
            }

        }
        else if (function == SelectionFunction.SingleSecondary)
        {
            // A secondary function that misses the tile grid reports the click as unhandled.
            wasHit = false;
        }
        else if (function == SelectionFunction.MultiSecondary || function == SelectionFunction.RangeSecondary)
        {
            wasHit = false;
        }

		return wasHit;
	}

	/// <summary>
	/// True when the point is inside or on the edge of the active tile layer. When layer selection
	/// is enabled, it is also true when the point falls inside any visible layer in AllLayers, with
	/// groups searched recursively.
	/// </summary>
	private bool TestHitAnyLayer(System.Drawing.Point point)
	{
	    HitTestResults activeLayerResults = HitTestResults.Empty;
		if (ActiveTileLayer != null && ActiveTileLayer.Visible)
		{
			if (IgnoredLayers == null || !IgnoredLayers.Contains(ActiveTileLayer))
			{
				activeLayerResults = DragHandler.HitTestLayer(ActiveTileLayer, point, viewportTransform);
			}
		}

	    if (activeLayerResults.Edge != EdgeMode.None || activeLayerResults.InsideLayer)
		{
			return true;
		}

	    if (LayerSelectionEnabled && AllLayers != null)
	    {
	        if (activeLayerResults.Edge == EdgeMode.None && !activeLayerResults.InsideLayer)
	        {
	            foreach(ILayer layer in AllLayers)
	            {
	                if (TestHit(point, layer))
	                {
	                    return true;
	                }
	            }
	        }
	    }

	    return false;
	}

	/// <summary>
	/// A group is never hit-tested itself. Its children are searched only when the group is visible
	/// with opacity above zero. Leaf layers go through HitTestILayer.
	/// </summary>
	private bool TestHit(System.Drawing.Point point, ILayer layer)
	{
		if (layer is LayerGroup)
		{
			if (layer.Visible && layer.Opacity > 0.0)
			{
				foreach(ILayer l in ((LayerGroup)layer).Layers)
				{
					if (TestHit(point, l))
					{
						return true;
					}
				}
			}
		}
		else
		{
			if (HitTestILayer(point, layer))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Runs on the dispatcher after the double-click delay. A hit on the active tile layer,
	/// including its edge, keeps the current selection and raises nothing. Otherwise AllLayers is
	/// scanned from last to first, and the first hit raises LayerSelected. If nothing is hit,
	/// LayerSelected is raised with null, even when layer selection is disabled. The method always
	/// returns true.
	/// </summary>
	private bool TrySelectLayer(System.Drawing.Point point)
	{
		// If an active tile layer is defined and the user clicks in its area, keeps it selected.
        HitTestResults results = HitTestResults.Empty;
        bool hitResult = false;
        if (ActiveTileLayer != null && ActiveTileLayer.Visible)
        {
            if (IgnoredLayers == null || !IgnoredLayers.Contains(ActiveTileLayer))
            {
                results = DragHandler.HitTestLayer(ActiveTileLayer, point, viewportTransform);
            }
        }

        if (results.Edge != EdgeMode.None || results.InsideLayer)
		{
			hitResult = true;
		}

        if (LayerSelectionEnabled && AllLayers != null)
        {
            if (results.Edge == EdgeMode.None && !results.InsideLayer)
            {
                for(int i = AllLayers.Count - 1;i > -1; --i)
                {
                    ILayer l = AllLayers[i];
                    if(SelectIfHit(point, l))
                    {
                        hitResult = true;
                        break;
                    }
                }
            }
        }

        if(!hitResult)
        {
            SelectLayer(null);
            hitResult = true;
        }

		return hitResult;
	}
	
	/// <summary>
	/// Searches depth-first, from the last child to the first, inside visible groups with nonzero
	/// opacity. It stops at the first leaf hit and raises LayerSelected for that leaf.
	/// </summary>
	private bool SelectIfHit(System.Drawing.Point point, ILayer layer)
	{
        bool hitResult = false;

	    if (layer is LayerGroup)
		{
			if (layer.Visible && layer.Opacity > 0.0)
			{
				LayerGroup group = (LayerGroup)layer;
				for(int i = group.Layers.Count - 1;i > -1 ; --i)
				{
					ILayer l = group.Layers[i];
					if(SelectIfHit(point, l))
					{
						hitResult = true;
						break;
					}
				}
			}
		}
		else
		{

		    if (HitTestILayer(point, layer))
		    {
		        SelectLayer(layer);
		        hitResult = true;
		    }
		}

	    return hitResult;
	}

    /// <summary>
    /// Only visible layers that implement IVisibleLayer and are not ignored can match, and only
    /// hits inside the layer count; edge hits do not.
    /// </summary>
    private bool HitTestILayer(System.Drawing.Point point, ILayer layer)
    {
        if (layer.Visible && layer is IVisibleLayer)
        {
            if (IgnoredLayers == null || !IgnoredLayers.Contains(layer))
            {
                var results = DragHandler.HitTestLayer(layer as IVisibleLayer, point, viewportTransform);

                if (results.InsideLayer)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The layer may be null, which the listeners receive as the cleared-selection case from
    /// TrySelectLayer.
    /// </summary>
    private void SelectLayer(ILayer layer)
    {
        if (layerSelected != null)
            layerSelected(this, new ItemSelectArgs(layer, true, false, true, false));
    }

    /// <summary>
    /// Pre-order depth-first search. A selected group is returned before any of its children, and
    /// the result is null when nothing is selected.
    /// </summary>
    private ILayer FindSelectedLayer(IList<ILayer> layers)
    {
        foreach (ILayer layer in layers)
        {
            if(layer.IsSelected)
            {
                return layer;
            }

            if (layer is LayerGroup)
            {
                ILayer selectedLayer = FindSelectedLayer(((LayerGroup)layer).Layers);
                if (selectedLayer != null)
                {
                    return selectedLayer;
                }
            }
        }

        return null;
    }
    /// <summary>
    /// Uses the same pre-order traversal as FindSelectedLayer but matches on Guid, returning the
    /// first match or null.
    /// </summary>
    private ILayer FindLayer(Guid layerGuid, IList<ILayer> layers)
    {
        foreach (ILayer layer in layers)
        {
            if(layer.Guid == layerGuid)
            {
                return layer;
            }

            if (layer is LayerGroup)
            {
                ILayer selectedLayer = FindLayer(layerGuid, ((LayerGroup)layer).Layers);
                if (selectedLayer != null)
                {
                    return selectedLayer;
                }
            }
        }

        return null;
    }
}
}
