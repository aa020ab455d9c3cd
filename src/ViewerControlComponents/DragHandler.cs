/*
 * Turns a mouse press on a viewer layer into a move, resize or rotate gesture and applies later
 * pointer positions to that layer. HitTestLayer sorts a click against a layer's unrotated bounds.
 * GetDragHandlerAtPoint adds lock and license checks, picks a mode and builds a handler, or
 * returns null. Callers then run DragStart once, Drag for each pointer move, and DragFinish at
 * release. Move and rotate change the dragged layer directly, while resize edits a copy made in
 * DragStart and applies it to the real layer only in DragFinish; tile layers rely on a
 * ResizeTileLayer subscriber to do the actual resizing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Project.Extensions;
using Rendario.Applications.Perseus.Views.Extensions;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.SAL;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
    using System.Configuration;
    using Base.Types;
    using Rendario.Applications.Common.Utils;

    internal class DragHandler
    {
        /// <summary>
        /// Half the 45-degree spacing between the four resize arrow directions, so each direction
        /// owns a 45-degree band; it is also the lower edge of the folded angle range in
        /// DetermineResizeCursor.
        /// </summary>
        private const double Tolerance = 22.5;

        /// <summary>
        /// View point from DragStart or the previous Rotate step; it stays null until DragStart
        /// runs, which keeps Rotate from acting before then.
        /// </summary>
        private System.Windows.Point? _lastDraggedPoint;
        /// <summary>
        /// Rotation built up by Rotate steps before snapping, seeded in DragStart from the raw
        /// rotation value of the layer, or of the resize copy.
        /// </summary>
        private double _lastDraggedAngle;
        /// <summary>
        /// Layer centre in view coordinates, fixed at DragStart; Rotate measures its angles around
        /// this point.
        /// </summary>
        private System.Windows.Point _layerCenter;

        private DragHandler(
            IDragLayer dragLayer,
            DrawingLayer drawingLayer,
            DragMode mode,
            EdgeMode edge,
            PointD initialDragPoint,
			PerseusProject perseusProject,
			IServiceContainer serviceContainer)
        {
            Edge = edge;
            DragLayer = dragLayer;
            DrawingLayer = drawingLayer;
            Mode = mode;
            InitialDragPoint = initialDragPoint;
            // Offset from the grab point to the layer's stage position. Move adds it to each new
            // stage point, so the layer keeps its place relative to the pointer. Example: position
            // (5, 5) and grab (6, 7) give an offset of (-1, -2).
            DragPointOffset = new PointD((double)dragLayer.StagePosition.X, (double)dragLayer.StagePosition.Y) - initialDragPoint;
            // Default cursor; the factory's object initializers replace it for resize and rotate,
            // since they run after this constructor.
            Cursor = System.Windows.Forms.Cursors.SizeAll;
            PerseusProject = perseusProject;
            LayerLockService = serviceContainer.GetService<ILayerLockService>();

        }

        /// <summary>
        /// Sorts a view point against a layer: which edges it is near, whether it lies inside,
        /// which tile it hits and whether it hits the rotation handle. Column and Row stay -1 and
        /// Edge stays None when nothing matches.
        /// </summary>
        public static HitTestResults HitTestLayer(IVisibleLayer visibleLayer, Point clickPoint,  ViewportTransform viewportTransform)
        {
            var ht = new HitTestResults
            {
                Column = -1,
                Row = -1,
                Edge = EdgeMode.None
            };
       
            // The click is rotated into the layer frame and then mapped to layer units with no
            // rotation, so the bound comparisons below work on an axis-aligned rectangle.
            Point rotatedPoint = viewportTransform.RotatePointToLayer(visibleLayer, clickPoint);
            ht.RotatedPoint = rotatedPoint;
            PointF layerPoint = new PointF(rotatedPoint.X, rotatedPoint.Y);
            PointLength pointLayerNoRotation = viewportTransform.ViewToLayerNoRotation(visibleLayer, layerPoint);

            // A zero-size rectangle inflated by 10 on each side becomes a 20-by-20 box centred on
            // the point; an edge within that margin counts as hit.
            RectangleF layerRect = new RectangleF(new PointF(layerPoint.X, layerPoint.Y), new SizeF(0, 0));
            layerRect.Inflate(10, 10);

            FovRectangle overallBounds = visibleLayer.GetVisibleBounds();
            FovRectangle rectLayerNoRotation = viewportTransform.ViewToLayerNoRotation(visibleLayer, layerRect);


            var rotatableLayer = visibleLayer as IRotatableLayer;
            if (rotatableLayer != null)
            {
                // A squared-distance test against the handle circle avoids a square root; a point
                // exactly on the rim is not a hit.
                ht.HitedLollipop = Math.Pow((clickPoint.X - rotatableLayer.LollipopCenter.X), 2) +
                                   Math.Pow((clickPoint.Y - rotatableLayer.LollipopCenter.Y), 2) <
                                   Math.Pow(rotatableLayer.LollipopRadius, 2);
            }


            // Only a box that overlaps the bounds is considered. Bottom is compared with Top the
            // other way round because layer Y grows upward, so Top is the larger value.
            if (rectLayerNoRotation.Left < overallBounds.Right && rectLayerNoRotation.Right > overallBounds.Left &&
                rectLayerNoRotation.Bottom < overallBounds.Top && rectLayerNoRotation.Top > overallBounds.Bottom)
            {
                // The box straddles the left edge when it starts left of the bounds but ends
                // before their right side; a box that sticks out on both sides sets neither Left
                // nor Right.
                if (rectLayerNoRotation.Left < overallBounds.Left && rectLayerNoRotation.Right < overallBounds.Right)
                {
                    ht.Edge = EdgeMode.Left;

                }
                else if (rectLayerNoRotation.Right > overallBounds.Right && rectLayerNoRotation.Left > overallBounds.Left)
                {
                    ht.Edge = EdgeMode.Right;
                }

                // Top and Bottom are OR-ed onto the horizontal result, giving corner values such
                // as Top|Left that the resize code and DetermineResizeCursor read bit by bit.
                if (rectLayerNoRotation.Bottom < overallBounds.Bottom && rectLayerNoRotation.Top < overallBounds.Top)
                {
                    ht.Edge |= EdgeMode.Bottom;

                }
                else if (rectLayerNoRotation.Top > overallBounds.Top && (rectLayerNoRotation.Bottom > overallBounds.Bottom))
                {
                    ht.Edge |= EdgeMode.Top;
                }


                // InsideLayer tests the click point itself, not the box, so a point just outside
                // an edge gets an edge but not InsideLayer.
                if (overallBounds.Contains(pointLayerNoRotation.X.ToBase(), pointLayerNoRotation.Y.ToBase()))
                {
                    ht.InsideLayer = true;
                    if (visibleLayer is TileLayer)
                    {
                        var tl = (TileLayer)visibleLayer;
                        // Tile height follows from tile width and the scan aspect ratio. Example:
                        // a TileHfw of 100 µm over a 1000-by-500 scan gives 0.1 µm per pixel and a
                        // vfw of 50 µm.
                        var dStageHorScanToPixel = tl.TileHfw / tl.ScanResolution.Width;
                        var scanPixels = tl.ScanResolution;
                        var vfw = dStageHorScanToPixel * scanPixels.Height;

                        // Rebuilds the tile grid geometry from the layer origin, counts, sizes and
                        // overlaps, so each tile's stage rectangle can be tested.
                        var stagePositioning = new Rendario.Applications.Common.TilingMath.StagePositioning(
                            new PointLength((double)tl.Origin.X, (double)tl.Origin.Y, LinearUnit.Meters),
                            tl.Columns, 
                            tl.Rows, 
                            tl.TileHfw, 
                            vfw,
                            tl.OverlapHorizontal,
                            tl.OverlapVertical,
                            false,
                            PointD.NULL,
                            PointD.NULL);

                        bool found = false;
                        // The found flag stops the outer loop once a tile is found. The break only
                        // leaves the inner loop.
                        for (int idxRow = 0; idxRow < tl.Tiles.GetLength(0) && found == false; idxRow++)
                        {
                            for (int idxCol =0; idxCol < tl.Tiles.GetLength(1); idxCol++)
                            {
                                var rect = stagePositioning.GetRect((uint)idxCol, (uint)idxRow);

                                // Each rect's Location is its top-left corner with Y falling
                                // downward, hence the Y range from Location.Y - Height to
                                // Location.Y. The strict comparisons mean a point exactly on a
                                // tile border matches no tile there, and where tiles overlap the
                                // first one in row order wins.
                                if (pointLayerNoRotation.X > rect.Location.X && pointLayerNoRotation.X < rect.Location.X + rect.Width &&
                                    pointLayerNoRotation.Y > rect.Location.Y - rect.Height && pointLayerNoRotation.Y < rect.Location.Y)
                                {
                                    found = true;
                                    ht.Column = idxCol;
                                    ht.Row = idxRow;
                                    break;
                                }
                            }
                        }
                        
                    }
                }
            }

            return ht;
        }

        /// <summary>
        /// Returns a handler for the gesture a press starts, or null when the layer is locked,
        /// unlicensed or not hit. Edges take precedence over the interior, and the interior over
        /// the rotation handle; an edge hit on a layer that can neither resize nor move returns
        /// null without trying the other cases.
        /// </summary>
        public static DragHandler GetDragHandlerAtPoint(
			IServiceContainer serviceContainer,
            IDragLayer dragLayer, 
            DrawingLayer drawingLayer,
			Point point,
            ViewportTransform viewportTransform,
			PerseusProject perseusProject)
        {
            // The lock is read through the drawing layer's container, while the license manager
            // comes from the container passed in.
            ILayerLockService layerLockService = drawingLayer.ServiceContainer.GetService<ILayerLockService>();
            if (layerLockService[dragLayer.Guid].IsLocked)
            {
                return null;
            }


			ILicenseManager licenseManager = serviceContainer.GetService<ILicenseManager>();

			// Annotation layers stay editable without the image processing license; every other
			// layer needs it.
			if ((dragLayer as AnnotationLayer == null) && !licenseManager.IsLicensed(LicensingOption.EnableImageProcessing))
			{
				return null;
			}



            var hitTestResults = HitTestLayer(dragLayer, point, viewportTransform);


            if (hitTestResults.Edge != EdgeMode.None)
            {
                if (dragLayer.CanResize)
                {
                    // Resize works in unrotated layer units in meters, the same space Drag
                    // measures the pointer in, so their difference is the size change.
                    var layerPoint = viewportTransform.ViewToLayerNoRotation(dragLayer, hitTestResults.RotatedPoint);
                    var initialDragPoint = new PointD(layerPoint.X.GetValue(LinearUnit.Meters), layerPoint.Y.GetValue(LinearUnit.Meters));
                    return new DragHandler(dragLayer, drawingLayer, DragMode.Resize, hitTestResults.Edge, initialDragPoint, perseusProject, drawingLayer.ServiceContainer)
                           {
                               Cursor = DetermineResizeCursor(hitTestResults.Edge,
                                   viewportTransform.StageR + viewportTransform.GetViewerRotation() - dragLayer.Angle - dragLayer.Rotation)
                           };
                }
                else if (dragLayer.CanMove)
                {
                    // Move and rotate record the grab point in stage coordinates, the space in
                    // which Drag's Move case writes StagePosition.
                    var rotatedPointNoViewerRotation = viewportTransform.RotatePointToLayerNoViewerRotation(dragLayer, point);
                    var initialDragPoint = viewportTransform.ViewToStage(rotatedPointNoViewerRotation);
                    return new DragHandler(dragLayer, drawingLayer, DragMode.Move, EdgeMode.None, initialDragPoint, perseusProject, drawingLayer.ServiceContainer);
                }
            }
            else if (hitTestResults.InsideLayer && dragLayer.CanMove)
            {
                var rotatedPointNoViewerRotation = viewportTransform.RotatePointToLayerNoViewerRotation(dragLayer, point);
                var initialDragPoint = viewportTransform.ViewToStage(rotatedPointNoViewerRotation);
                return new DragHandler(dragLayer, drawingLayer, DragMode.Move, EdgeMode.None, initialDragPoint, perseusProject, drawingLayer.ServiceContainer);
            }
            else if (hitTestResults.HitedLollipop && dragLayer.CanMove)
            {
                var rotatedPointNoViewerRotation = viewportTransform.RotatePointToLayerNoViewerRotation(dragLayer, point);
                var initialDragPoint = viewportTransform.ViewToStage(rotatedPointNoViewerRotation);
                return new DragHandler(dragLayer, drawingLayer, DragMode.Rotate, EdgeMode.None, initialDragPoint, perseusProject, drawingLayer.ServiceContainer)
                {
                    Cursor = drawingLayer.GetRotateCursor() 
                };
            }
            return null;
        }

        public ILayerLockService LayerLockService { get; private set; }
        public IDragLayer DragLayer { get; private set; }
        
        public DrawingLayer DrawingLayer { get; private set; }
        public EdgeMode Edge { get; private set; }
        public DragMode Mode { get; private set; }
        public PointD DragPointOffset { get; private set; }
        public PointD InitialDragPoint { get; private set; }
        public PerseusProject PerseusProject { get; private set; }

        /// <summary>
        /// Must run before Drag and DragFinish. It fixes the rotation centre, seeds the last point
        /// and angle, and for resize creates ResizeLayer; without that copy Drag's resize case
        /// throws, because a null ResizeLayer is neither a TileLayer nor an AnnotationLayer. It
        /// ends with a first Drag at the press point.
        /// </summary>
        public void DragStart(Point targetPosition, ViewportTransform viewportTransform)
        {
            var layerBounds = DragLayer.GetVisibleBounds();
            var points = viewportTransform.LayerToView(DragLayer, layerBounds);
            // The centre is the midpoint of the x span between the first two transformed corners
            // and of the y span between the second and third.
            this._layerCenter = new System.Windows.Point((points[1].X - points[0].X) / 2 + points[0].X,
                (points[2].Y - points[1].Y) / 2 + points[1].Y);

            this._lastDraggedPoint = new System.Windows.Point(targetPosition.X, targetPosition.Y);
            this._lastDraggedAngle = DragLayer.Rotation.RawValue;
            if (Mode == DragMode.Resize)
            {
                // Resize edits this copy, so the real layer keeps the original size and position
                // that every Drag step measures from.
                ResizeLayer = DragLayer.Copy() as IDragLayer;
            }
            if (ResizeLayer != null && ResizeLayer.Rotation != null)
            {
                this._lastDraggedAngle = ResizeLayer.Rotation.RawValue;
            }
            Drag(targetPosition, viewportTransform);
        }


        /// <summary>
        /// Applies the last pointer position, then for resize commits the copy to the real layer.
        /// </summary>
        public void DragFinish(Point targetPosition, ViewportTransform viewportTransform)
        {
            Drag(targetPosition, viewportTransform);
            if (Mode == DragMode.Resize)
            {
                // The copy's position shift is taken in the unrotated frame and turned by the
                // layer's rotation to get the stage shift. Example: a shift of (1, 0) with a
                // rotation of 90 degrees becomes (0, 1).
                var resizeDelta = new PointF((float)(ResizeLayer.StagePosition.X.Value - DragLayer.StagePosition.X.Value),
                    (float)(ResizeLayer.StagePosition.Y.Value - DragLayer.StagePosition.Y.Value));
                var matrix = new Matrix();
                matrix.Rotate((float)DragLayer.Rotation.GetValue(AngleUnit.Degrees));
                var points = new[] { resizeDelta };
                matrix.TransformVectors(points);
                matrix.Dispose();

                Position position = ResizeLayer.StagePosition.Copy();
                position.X = new Length((double)DragLayer.StagePosition.X, LinearUnit.Meters) + new Length(points[0].X, LinearUnit.Meters);
                position.Y = new Length((double)DragLayer.StagePosition.Y, LinearUnit.Meters) + new Length(points[0].Y, LinearUnit.Meters);
                ResizeLayer.StagePosition = position;
                // Left and Top tell Resize which sides moved; the remaining flag is passed as
                // false.
                DragLayer.Resize(ResizeLayer, (Edge & EdgeMode.Left) == EdgeMode.Left, (Edge & EdgeMode.Top) == EdgeMode.Top, false, PerseusProject);
            }
        }

        /// <summary>
        /// Maps the pointer two ways: to stage coordinates for Move and to unrotated layer meters
        /// for Resize; Rotate uses raw view coordinates.
        /// </summary>
        public void Drag(Point targetPosition, ViewportTransform viewportTransform)
        {
            var rotatedPoint = viewportTransform.RotatePointToLayer(DragLayer, targetPosition);
            var rotatedPointNoViewerRotation = viewportTransform.RotatePointToLayerNoViewerRotation(DragLayer, targetPosition);
            var stagePoint = viewportTransform.ViewToStage(rotatedPointNoViewerRotation);
            var rPointNoRotation = viewportTransform.ViewToLayerNoRotation(DragLayer, rotatedPoint);
            var point = new PointD(rPointNoRotation.X.GetValue(LinearUnit.Meters), rPointNoRotation.Y.GetValue(LinearUnit.Meters));

            switch (Mode)
            {
                case DragMode.None:
                    return;

                case DragMode.Move:
                    {
                        // Adding the stored grab offset keeps the grabbed spot of the layer under
                        // the cursor.
                        var stagePosition = stagePoint + DragPointOffset;
                        var position = DragLayer.StagePosition;
                        position.X = new Length(stagePosition.X, LinearUnit.Meters);
                        position.Y = new Length(stagePosition.Y, LinearUnit.Meters);

                        DragLayer.StagePosition = position;
                       
                    }
                    break;
                case DragMode.Rotate:
                    {
                        var rotatableLayer = DragLayer as IRotatableLayer;
                        if (rotatableLayer != null && _lastDraggedPoint.HasValue)
                        {
                            System.Windows.Point newDraggedPoint = new System.Windows.Point(targetPosition.X, targetPosition.Y);
                            // Both angles are measured around the centre fixed in DragStart,
                            // converted from atan2 radians to degrees in the range -180 to 180.
                            var dy2 = newDraggedPoint.Y - _layerCenter.Y;
                            var dx2 = newDraggedPoint.X - _layerCenter.X;
                            var a2 = 180.0 * Math.Atan2(dy2, dx2) / Math.PI;

                            var dy = _lastDraggedPoint.Value.Y - _layerCenter.Y;
                            var dx = _lastDraggedPoint.Value.X - _layerCenter.X;
                            var a = 180.0 * Math.Atan2(dy, dx) / Math.PI;

                            // The step is rounded to 0.1 degrees and subtracted, so the rotation
                            // value moves opposite to the screen angle. Example: a pointer moving
                            // from (10, 0) to (0, 10) relative to the centre gives a da of 90, and
                            // a last angle of 30 becomes -60. C# % keeps the dividend's sign, so
                            // -370 becomes -10.
                            double da = Math.Round(a2 - a, 1);                           
                            double resultAngle = (this._lastDraggedAngle - da) % 360;

                            // A missing DraggedRotateSnapAngle setting converts to 0, so the snap
                            // test below is never true; a non-numeric setting throws.
                            int angle = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["DraggedRotateSnapAngle"]);
                            // The new angle decides, so turning away from zero leaves the snap.
                            if (Math.Abs(resultAngle) < angle)
                            {
                                DragLayer.Rotation = new Angle(0, DragLayer.Rotation.DefaultUnit);
                            }
                            else
                            {

                                DragLayer.Rotation = new Angle(resultAngle, DragLayer.Rotation.DefaultUnit);
                            }
                            // Storing resultAngle rather than the snapped 0 lets the next step
                            // continue from the true built-up angle.
                            this._lastDraggedAngle = resultAngle;
                            this._lastDraggedPoint = newDraggedPoint;
                        }
                    }
                    break;
                case DragMode.Resize:
                    // diff is measured from the press point in unrotated layer meters, and the new
                    // size starts from the original layer's size rather than the copy's, so each
                    // step is worked out afresh instead of adding onto the last.
                    var diff = point - InitialDragPoint;
                    var fovSize = new SizeLength(DragLayer.TotalHfw, DragLayer.TotalVfw);
                    var newFovSize = new SizeLength(DragLayer.TotalHfw, DragLayer.TotalVfw);

                    

                    if ((Edge & EdgeMode.Right) == EdgeMode.Right)
                    {

                        // Right and Top grow with a positive diff, Left and Bottom with a negative
                        // one. Example: a right-edge drag of 2 µm on a layer 10 µm wide gives 12
                        // µm.
                        newFovSize.Width = DragLayer.TotalHfw + new Length(diff.X, LinearUnit.Meters);
                    }
                    else if ((Edge & EdgeMode.Left) == EdgeMode.Left)
                    {
                        newFovSize.Width = DragLayer.TotalHfw - new Length(diff.X, LinearUnit.Meters);
                    }

                    if ((Edge & EdgeMode.Top) == EdgeMode.Top)
                    {
                        newFovSize.Height = DragLayer.TotalVfw + new Length(diff.Y, LinearUnit.Meters);
                    }
                    else if ((Edge & EdgeMode.Bottom) == EdgeMode.Bottom)
                    {
                        newFovSize.Height = DragLayer.TotalVfw - new Length(diff.Y, LinearUnit.Meters);
                    }
                    // Dragging an edge past the opposite one would give a negative size; taking
                    // the absolute value keeps it positive.
                    if (newFovSize.Height < 0)
                    {
                        newFovSize.Height = -newFovSize.Height;

                    }
                    if (newFovSize.Width < 0)
                    {
                        newFovSize.Width = -newFovSize.Width;
                    }
                    bool result;
                    if (ResizeLayer is TileLayer)
                    {
                        // Tile layers are resized by the ResizeTileLayer subscriber, which reports
                        // whether it succeeded.
                        result = OnResizeTileLayer((TileLayer)ResizeLayer, newFovSize, (Edge & EdgeMode.Left) == EdgeMode.Left, (Edge & EdgeMode.Top) == EdgeMode.Top);
                    }
                    else if (ResizeLayer is AnnotationLayer)
                    {
                        ((AnnotationLayer)ResizeLayer).Size = newFovSize;
                        result = true;
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }

                    //update position (offset) here
                    if (result)
                    {
                        // The centre moves by half the size change toward the dragged edge, so the
                        // opposite edge stays put. It reads the copy's new size, which a tile
                        // handler may set differently from newFovSize. Example: a right-edge width
                        // change from 10 to 12 µm shifts X by +1 µm.
                        Position pos = ResizeLayer.StagePosition;
                        if ((Edge & EdgeMode.Right) == EdgeMode.Right)
                        {
                            pos.X = new Length((double)DragLayer.StagePosition.X, LinearUnit.Meters) + (ResizeLayer.TotalHfw - fovSize.Width) / 2;

                        }
                        else if ((Edge & EdgeMode.Left) == EdgeMode.Left)
                        {
                            pos.X = new Length((double)DragLayer.StagePosition.X, LinearUnit.Meters) - (ResizeLayer.TotalHfw - fovSize.Width) / 2;
                        }

                        if ((Edge & EdgeMode.Top) == EdgeMode.Top)
                        {
                            pos.Y = new Length((double)DragLayer.StagePosition.Y, LinearUnit.Meters) + (ResizeLayer.TotalVfw - fovSize.Height) / 2;
                        }
                        else if ((Edge & EdgeMode.Bottom) == EdgeMode.Bottom)
                        {
                            pos.Y = new Length((double)DragLayer.StagePosition.Y, LinearUnit.Meters) - (ResizeLayer.TotalVfw - fovSize.Height) / 2;
                        }
                        ResizeLayer.StagePosition = pos;
                        // Copying the event to a local before the null check means a handler that
                        // unsubscribes between the check and the call cannot cause a null
                        // invocation.
                        EventHandler repaintNeeded = this.RepaintNeeded;
                        if (repaintNeeded != null)
                        {
                            //repaint rectangle
                            repaintNeeded(this, EventArgs.Empty);
                        }

                    }
                    break;

                default:
                    return;

            }

        }

        /// <summary>
        /// Set in DragStart only for resize; it stays null for move and rotate.
        /// </summary>
        public IDragLayer ResizeLayer { get; private set; }

       
        /// <summary>
        /// Raised after each successful resize step, so the outline of the edited copy can be
        /// redrawn.
        /// </summary>
        public event EventHandler RepaintNeeded;

        #region Resize Tile

        /// <summary>
        /// Carries a tile resize request to the ResizeTileLayer handler; Left and Up say which
        /// edges move, and the handler sets Success.
        /// </summary>
        public class ResizeTileLayerEventArgs : EventArgs
        {
            public ResizeTileLayerEventArgs(TileLayer tileLayer, SizeLength totalFieldSize, bool left, bool up)
            {
                this.TileLayer = tileLayer;
                this.TotalFieldSize = totalFieldSize;
                this.Left = left;
                this.Up = up;
                this.Success = false;
            }

            public TileLayer TileLayer { get; private set; }
            public SizeLength TotalFieldSize { get; private set; }
            public bool Left { get; private set; }
            public bool Up { get; private set; }
            public bool Success { get; set; }
        }

        /// <summary>
        /// With no subscriber the resize counts as failed, so Drag leaves the copy's position
        /// unchanged and raises no repaint.
        /// </summary>
        private bool OnResizeTileLayer(TileLayer tileLayer, SizeLength totalFieldSize, bool left, bool up)
        {
            var resizeTileLayer = ResizeTileLayer;
            if (resizeTileLayer != null)
            {
                var args = new ResizeTileLayerEventArgs(tileLayer, totalFieldSize, left, up);
                resizeTileLayer(this, args);
                return args.Success;
            }
            return false;
        }

        public event EventHandler<ResizeTileLayerEventArgs> ResizeTileLayer;

        #endregion

        public System.Windows.Forms.Cursor Cursor { get; private set; }

        /// <summary>
        /// Picks a double-headed arrow cursor for the edge at the given screen angle. The edge adds
        /// its own direction offset. The angle is folded into the range -22.5 to 157.5 degrees,
        /// since an arrow and its reverse look the same, and the nearest of 0, 45, 90 and 135 is
        /// chosen. Example: Top at 100 degrees becomes 190, folds to 10 and gives SizeWE.
        /// </summary>
        private static System.Windows.Forms.Cursor DetermineResizeCursor(EdgeMode edge, Angle angle)
        {
            switch (edge)
            {
                case EdgeMode.Top:
                case EdgeMode.Bottom:
                    angle += new Angle(90, AngleUnit.Degrees);
                    break;

                case EdgeMode.Top | EdgeMode.Left:
                case EdgeMode.Bottom | EdgeMode.Right:
                    angle += new Angle(45, AngleUnit.Degrees);
                    break;

                case EdgeMode.Top | EdgeMode.Right:
                case EdgeMode.Bottom | EdgeMode.Left:
                    angle += new Angle(135, AngleUnit.Degrees);
                    break;

                case EdgeMode.Left:
                case EdgeMode.Right:
                    //nothing
                    break;

                // None and other flag mixtures have no arrow; GetDragHandlerAtPoint calls this
                // only for an edge that is not None.
                default:
                    throw new InvalidOperationException("Unknown EdgeMode with DragMode.Resize");
            }

            //normalize angle (unstable due to double)
            while (angle.GetValue(AngleUnit.Degrees) < -Tolerance)
            {
                angle += new Angle(360, AngleUnit.Degrees);
            }
            while (angle.GetValue(AngleUnit.Degrees) >= 360 - Tolerance)
            {
                angle -= new Angle(360, AngleUnit.Degrees);
            }
            if (angle.GetValue(AngleUnit.Degrees) >= 180 - Tolerance)
            {
                angle -= new Angle(180, AngleUnit.Degrees);
            }

            //determine cursor
            if (IsNear(angle, 0))
            {
                return System.Windows.Forms.Cursors.SizeWE;
            }
            else if (IsNear(angle, 45))
            {
                return System.Windows.Forms.Cursors.SizeNWSE;
            }
            else if (IsNear(angle, 90))
            {
                return System.Windows.Forms.Cursors.SizeNS;
            }
            else if (IsNear(angle, 135))
            {
                return System.Windows.Forms.Cursors.SizeNESW;
            }
            // Only reached for an angle that none of the four bands holds.
            return System.Windows.Forms.Cursors.SizeAll;
        }
        /// <summary>
        /// Inclusive on both sides, so a boundary angle such as 22.5 takes the first matching
        /// direction in the caller's order.
        /// </summary>
        private static bool IsNear(Angle angle, double degrees)
        {
            double d = angle.GetValue(AngleUnit.Degrees);
            return d >= degrees - Tolerance && d <= degrees + Tolerance;
        }

        #region Nested types

        /// <summary>
        /// None makes Drag do nothing; the factory creates only the other three modes.
        /// </summary>
        public enum DragMode
        {
            None,
            Move,
            Resize,
            Rotate
        }

        #endregion
    }
}
