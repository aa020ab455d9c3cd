using System;
using System.Drawing;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// An area the user dragged out in the viewer: its centre on the stage, the centre with the
    /// viewer's rotation taken out, its size and the viewer's rotation.
    /// </summary>
    public class AreaSelectionEventArgs : EventArgs
    {
        public AreaSelectionEventArgs(ILayer activeLayer, PointD location, PointD derotatedLocation, SizeLength size,
            SizeLength circumscribedSize, Rectangle viewRectangle, ILayerMgrInternal mgr, Rectangle client, Point point,
            Angle viewerRotation)
        {
            this.ActiveLayer = activeLayer;
            this.Location = location;
            this.DerotatedLocation = derotatedLocation;
            this.Size = size;
            this.ViewerRotation = viewerRotation;
        }

        public ILayer ActiveLayer { get; private set; }

        public PointD Location { get; private set; }

        public PointD DerotatedLocation { get; private set; }

        public SizeLength Size { get; private set; }

        public Angle ViewerRotation { get; private set; }
    }

    /// <summary>
    /// A tile set the user drew: its centre and size on the stage, and whether it is an oval.
    /// </summary>
    public class TileSetDrawnEventArgs : EventArgs
    {
        public TileSetDrawnEventArgs(PointD origin, SizeLength size, bool oval)
        {
            this.Origin = origin;
            this.Size = size;
            this.Oval = oval;
        }

        public PointD Origin { get; private set; }

        public SizeLength Size { get; private set; }

        public bool Oval { get; private set; }
    }

    /// <summary>
    /// An annotation the user drew: its centre and size on the stage.
    /// </summary>
    public class AnnotationDrawnEventArgs : EventArgs
    {
        public AnnotationDrawnEventArgs(PointD origin, SizeLength size)
        {
            this.Origin = origin;
            this.Size = size;
        }

        public PointD Origin { get; private set; }

        public SizeLength Size { get; private set; }
    }

    /// <summary>
    /// A request to give a tile set the field size the user dragged its edge to; Success tells
    /// the viewer whether it was done.
    /// </summary>
    public class ResizeTileLayerEventArgs : EventArgs
    {
        public ResizeTileLayerEventArgs(TileLayer tileLayer, SizeLength totalFieldSize, bool left, bool up)
        {
            this.TileLayer = tileLayer;
            this.TotalFieldSize = totalFieldSize;
            this.Left = left;
            this.Up = up;
        }

        public TileLayer TileLayer { get; private set; }

        public SizeLength TotalFieldSize { get; private set; }

        public bool Left { get; private set; }

        public bool Up { get; private set; }

        public bool Success { get; set; }
    }

    /// <summary>
    /// A selection in a layer list: the item (or items), and how it joins the selection.
    /// </summary>
    public class ItemSelectArgs : EventArgs
    {
        public ItemSelectArgs(object selectedItem, bool select, bool addToSelection, bool toggle, bool ifNeeded)
        {
            this.SelectedItem = selectedItem;
            this.Select = select;
            this.AddToSelection = addToSelection;
            this.Toggle = toggle;
            this.IfNeeded = ifNeeded;
        }

        public object SelectedItem { get; private set; }

        public bool Select { get; private set; }

        public bool AddToSelection { get; private set; }

        public bool Toggle { get; private set; }

        /// <summary>
        /// Only select when the item is not selected already.
        /// </summary>
        public bool IfNeeded { get; private set; }
    }

    /// <summary>
    /// The area dragged out in the viewer, in stage metres and the program's types.
    /// </summary>
    public class ViewerDragData
    {
        public ViewerDragData(double x, double y, BaseTypes.Length width, BaseTypes.Length height, BaseTypes.Angle rotation)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
            this.Rotation = rotation;
        }

        public double X { get; private set; }

        public double Y { get; private set; }

        public BaseTypes.Length Width { get; private set; }

        public BaseTypes.Length Height { get; private set; }

        public BaseTypes.Angle Rotation { get; private set; }
    }
}
