/*
 * Shows up to five image tiles (centre, left, right, top and bottom) as cells in a 3×3 grid on a
 * hosted WinForms display control, and lets the user select, drag and nudge them to align their
 * positions. Each tile view model is set through a dependency property: the control subscribes to
 * its PropertyChanged event and mirrors Position, Image, BorderColor and Available onto the
 * matching cell. Moves made with the mouse or the keys are written back to the tile's Position.
 * Each cell is drawn as an outline rectangle plus an optional bitmap on an editable graphics
 * layer, and `cells` and `cellVisualizers` share the same CellKey keys. The zoom layer's
 * transformation is tracked into FieldOfView, and a FieldOfView set from outside zooms the view,
 * with a counter keeping the two directions from feeding each other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using VM = Rendario.Applications.Perseus.ViewModels;
using Rendario.Imaging.DisplayClient;
using DrawingPoint = System.Drawing.Point;
using DrawingPointF = System.Drawing.PointF;
using DrawingRectangleF = System.Drawing.RectangleF;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;
using DrawingSizeF = System.Drawing.SizeF;
using DrawingColor = System.Drawing.Color;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using Rendario.Imaging;
using Rendario.Applications.Common;
using V = Rendario.Imaging.DisplayClient.EditableGraphicsLayer;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for TileAlignmentControl.xaml
    /// </summary>
    public partial class TileAlignmentControl : UserControl
    {
        /// <summary>
        /// Changing TileSize resizes every existing cell through the TileSize branch of
        /// OnPropertyChanged. New cells still start at DefaultCellSize until SetCell applies
        /// TileSize.
        /// </summary>
        public static readonly DependencyProperty TileSizeProperty = DependencyProperty.Register("TileSize", typeof(DrawingSize), typeof(TileAlignmentControl), new PropertyMetadata(new DrawingSize(1, 1)));
        /// <summary>
        /// Each tile property is bound to a fixed grid slot (row, column): centre (1,1), left
        /// (1,0), right (1,2), top (0,1), bottom (2,1). GetTile and the five handlers rely on the
        /// same mapping.
        /// </summary>
        public static readonly DependencyProperty CenterTileProperty = DependencyProperty.Register("CenterTile", typeof(VM.AlignmentTile), typeof(TileAlignmentControl), new PropertyMetadata(null));
        public static readonly DependencyProperty LeftTileProperty = DependencyProperty.Register("LeftTile", typeof(VM.AlignmentTile), typeof(TileAlignmentControl), new PropertyMetadata(null));
        public static readonly DependencyProperty RightTileProperty = DependencyProperty.Register("RightTile", typeof(VM.AlignmentTile), typeof(TileAlignmentControl), new PropertyMetadata(null));
        public static readonly DependencyProperty TopTileProperty = DependencyProperty.Register("TopTile", typeof(VM.AlignmentTile), typeof(TileAlignmentControl), new PropertyMetadata(null));
        public static readonly DependencyProperty BottomTileProperty = DependencyProperty.Register("BottomTile", typeof(VM.AlignmentTile), typeof(TileAlignmentControl), new PropertyMetadata(null));
        /// <summary>
        /// Works in both directions. A value set from outside zooms the view to it, and
        /// TrackCurrentViewPort writes the visible area back through OnViewportChanged.
        /// </summary>
        public static readonly DependencyProperty FieldOfViewProperty = DependencyProperty.Register("FieldOfView", typeof(DrawingRectangleF), typeof(TileAlignmentControl), new PropertyMetadata(null));
        /// <summary>
        /// Written by SelectCell from the selected cell's slot, and cleared by Clear.
        /// </summary>
        public static readonly DependencyProperty ActiveTileProperty = DependencyProperty.Register("ActiveTile", typeof(VM.AlignmentTile), typeof(TileAlignmentControl));
        /// <summary>
        /// Gives new cells their initial size and grid spacing in CreateCell. InitKeyBindings also
        /// reads it to size the L/R/U/D pan step.
        /// </summary>
        public static readonly DependencyProperty DefaultCellSizeProperty = DependencyProperty.Register("DefaultCellSize", typeof(Size), typeof(TileAlignmentControl), new PropertyMetadata(null));
        public static readonly DependencyProperty DefaultCellColorProperty = DependencyProperty.Register("DefaultCellColor", typeof(Color), typeof(TileAlignmentControl), new PropertyMetadata(null));
        public static readonly DependencyProperty SelectedCellColorProperty = DependencyProperty.Register("SelectedCellColor", typeof(Color), typeof(TileAlignmentControl), new PropertyMetadata(null));
        public static readonly DependencyProperty CellLineWidthProperty = DependencyProperty.Register("CellLineWidth", typeof(int), typeof(TileAlignmentControl), new PropertyMetadata(null));
        public static readonly DependencyProperty SelectedCellLineWidthProperty = DependencyProperty.Register("SelectedCellLineWidth", typeof(int), typeof(TileAlignmentControl), new PropertyMetadata(null));

        /// <summary>
        /// Created only outside design mode, so every member that touches it assumes the
        /// constructor ran InitDisplayClient.
        /// </summary>
        private DisplayClientControl displayClientControl1;
        /// <summary>
        /// Its Transformation maps cell coordinates to client pixels. The click, keyboard-nudge and
        /// viewport code all read the scale and offset from it.
        /// </summary>
        private ZoomLayer zoomLayer;
        private SimpleGraphicsLayer graphicsLayer;
        /// <summary>
        /// Holds every cell's outline and bitmap shapes. It works in centre coordinates, so cell
        /// positions pass through ToEditableGraphicsLocation before they reach it.
        /// </summary>
        private EditableGraphicsLayer tileLayer;
        private SelectionLayer doubleClickLayer;
        /// <summary>
        /// Set at the end of InitDisplayClient. ZoomReset does nothing until then.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Makes the interaction start and end handlers act once per drag, even if the layer raises
        /// either event more than once.
        /// </summary>
        private bool inDragEvent;
        /// <summary>
        /// May be null. It changes only through SelectCell, so ActiveTile and the selection visuals
        /// stay in step with it.
        /// </summary>
        private Cell selectedCell;
        /// <summary>
        /// A count rather than a flag, so nested internal writes of FieldOfView are all recognised.
        /// OnPropertyChanged skips zooming while it is above zero.
        /// </summary>
        private int fieldOfViewInternalChange;
        /// <summary>
        /// True while ZoomToFieldOfView resets and moves the zoom layer, so the intermediate
        /// TransformationChanged events do not publish half-applied viewports.
        /// </summary>
        private bool suspendTracking;
        /// <summary>
        /// Last visible area in cell units and the scale it was computed with. Both are refreshed
        /// together by TrackCurrentViewPort.
        /// </summary>
        private DrawingRectangleF currentViewPort = DrawingRectangleF.Empty;
        private double currentScale = 1d;
        /// <summary>
        /// Holds one Cell per occupied grid slot. AddCell adds an entry here and in cellVisualizers
        /// under the same key, and RemoveCell removes both, so a key present in one is expected in
        /// the other.
        /// </summary>
        private readonly Dictionary<CellKey, Cell> cells = new Dictionary<CellKey, Cell>();
        private readonly Dictionary<CellKey, CellVisualizer> cellVisualizers = new Dictionary<CellKey, CellVisualizer>();

        /// <summary>
        /// Defaults are set before InitializeComponent, so values given in XAML are applied
        /// afterwards and win. InitKeyBindings then reads DefaultCellSize, so the pan step follows
        /// any XAML value.
        /// </summary>
        public TileAlignmentControl()
        {
            InitPropertyDefaults();
            InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                InitDisplayClient();
                // Gives the WPF host the same colour as the hosted control's background (black,
                // set in InitDisplayClient), converted from a System.Drawing colour.
                windowsFormsHost.Background = new SolidColorBrush(ConvertColor(displayClientControl1.BackColor));
                windowsFormsHost.Child = displayClientControl1;
            }
        }

        public DrawingSize TileSize
        {
            get { return (DrawingSize)GetValue(TileSizeProperty); }
            set { SetValue(TileSizeProperty, value); }
        }

        public VM.AlignmentTile CenterTile
        {
            get { return (VM.AlignmentTile)GetValue(CenterTileProperty); }
            set { SetValue(CenterTileProperty, value); }
        }

        public VM.AlignmentTile LeftTile
        {
            get { return (VM.AlignmentTile)GetValue(LeftTileProperty); }
            set { SetValue(LeftTileProperty, value); }
        }

        public VM.AlignmentTile RightTile
        {
            get { return (VM.AlignmentTile)GetValue(RightTileProperty); }
            set { SetValue(RightTileProperty, value); }
        }

        public VM.AlignmentTile TopTile
        {
            get { return (VM.AlignmentTile)GetValue(TopTileProperty); }
            set { SetValue(TopTileProperty, value); }
        }

        public VM.AlignmentTile BottomTile
        {
            get { return (VM.AlignmentTile)GetValue(BottomTileProperty); }
            set { SetValue(BottomTileProperty, value); }
        }

        public DrawingRectangleF FieldOfView
        {
            get { return (DrawingRectangleF)GetValue(FieldOfViewProperty); }
            set { SetValue(FieldOfViewProperty, value); }
        }

        public VM.AlignmentTile ActiveTile
        {
            get { return (VM.AlignmentTile)GetValue(ActiveTileProperty); }
            set { SetValue(ActiveTileProperty, value); }
        }

        public Size DefaultCellSize
        {
            get { return (Size)GetValue(DefaultCellSizeProperty); }
            set { SetValue(DefaultCellSizeProperty, value); }
        }

        public Color DefaultCellColor
        {
            get { return (Color)GetValue(DefaultCellColorProperty); }
            set { SetValue(DefaultCellColorProperty, value); }
        }

        public Color SelectedCellColor
        {
            get { return (Color)GetValue(SelectedCellColorProperty); }
            set { SetValue(SelectedCellColorProperty, value); }
        }

        public int CellLineWidth
        {
            get { return (int)GetValue(CellLineWidthProperty); }
            set { SetValue(CellLineWidthProperty, value); }
        }

        public int SelectedCellLineWidth
        {
            get { return (int)GetValue(SelectedCellLineWidthProperty); }
            set { SetValue(SelectedCellLineWidthProperty, value); }
        }

        /// <summary>
        /// The setter goes through SelectCell, so a cell with CanBeSelected false is ignored and
        /// ActiveTile follows the new selection. Null clears the selection.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Cell SelectedCell
        {
            get { return selectedCell; }
            set { SelectCell(value); }
        }

        /// <summary>
        /// A live view of the dictionary values, not a copy. Adding or removing cells while
        /// enumerating it throws.
        /// </summary>
        public IEnumerable<Cell> Cells
        {
            get { return cells.Values; }
        }

        public bool HasCells
        {
            get { return cells.Values.Count > 0; }
        }

        public bool ContextMenuEnabled { get; set; }

        /// <summary>
        /// Each tile branch runs only when the new value is non-null, because ReleaseOldTile
        /// returns false otherwise. The old tile's handler is removed in every case. The centre
        /// cell is created selectable but not draggable; the four outer cells are both.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == CenterTileProperty && ReleaseOldTile(e, CenterTile_PropertyChanged))
            {
                SetCell(1, 1, CenterTile, true, false);
                // The new tile gets the handler that the old one gave up. The handler maps a
                // tile's changes to its fixed row and column.
                CenterTile.PropertyChanged += CenterTile_PropertyChanged;
            }
            else if (e.Property == LeftTileProperty && ReleaseOldTile(e, LeftTile_PropertyChanged))
            {
                SetCell(1, 0, LeftTile, true, true);
                LeftTile.PropertyChanged += LeftTile_PropertyChanged;
            }
            else if (e.Property == RightTileProperty && ReleaseOldTile(e, RightTile_PropertyChanged))
            {
                SetCell(1, 2, RightTile, true, true);
                RightTile.PropertyChanged += RightTile_PropertyChanged;
            }
            else if (e.Property == TopTileProperty && ReleaseOldTile(e, TopTile_PropertyChanged))
            {
                SetCell(0, 1, TopTile, true, true);
                TopTile.PropertyChanged += TopTile_PropertyChanged;
            }
            else if (e.Property == BottomTileProperty && ReleaseOldTile(e, BottomTile_PropertyChanged))
            {
                SetCell(2, 1, BottomTile, true, true);
                BottomTile.PropertyChanged += BottomTile_PropertyChanged;
            }
            else if (e.Property == FieldOfViewProperty)
            {
                // Zero or less means the change came from outside, so the view follows it. Writes
                // made by TrackCurrentViewPort raise the count first and stop here, which prevents
                // a zoom, track, set, zoom loop.
                if (fieldOfViewInternalChange <= 0)
                {
                    ZoomToFieldOfView(FieldOfView);
                }
            }
            else if (e.Property == TileSizeProperty)
            {
                // Each cell gets the new size and is redrawn. Positions are left unchanged, so
                // cells that were placed edge to edge may now overlap or leave gaps.
                foreach (Cell cell in cells.Values)
                {
                    cell.Size = TileSize;
                    RefreshCell(cell);
                }
            }
        }

        /// <summary>
        /// Takes the handler off the tile that a tile property held before, and tells whether the
        /// property now holds a tile. A property reset to null keeps its cell as it was.
        /// </summary>
        private static bool ReleaseOldTile(DependencyPropertyChangedEventArgs e, PropertyChangedEventHandler handler)
        {
            // The cast assumes only AlignmentTile values reach these properties, which their
            // registered type ensures.
            if (e.OldValue != null)
            {
                ((VM.AlignmentTile)e.OldValue).PropertyChanged -= handler;
            }
            return e.NewValue != null;
        }

        private void BottomTile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            TilePropertyChanged(2, 1, e.PropertyName);
        }

        private void TopTile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            TilePropertyChanged(0, 1, e.PropertyName);
        }

        private void RightTile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            TilePropertyChanged(1, 2, e.PropertyName);
        }

        private void LeftTile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            TilePropertyChanged(1, 0, e.PropertyName);
        }

        private void CenterTile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            TilePropertyChanged(1, 1, e.PropertyName);
        }

        /// <summary>
        /// Reads the current value back from the tile in this slot instead of from the event.
        /// Property names are matched as exact strings, and any other name is ignored. Each setter
        /// below does nothing when the slot has no cell, for example after Clear.
        /// </summary>
        private void TilePropertyChanged(int row, int column, string propertyName)
        {
            VM.AlignmentTile tile = GetTile(row, column);
            if (propertyName == "Position")
            {
                SetCellPosition(row, column, tile.Position);
            }
            else if (propertyName == "Image")
            {
                SetCellBitmap(row, column, tile.Image);
            }
            else if (propertyName == "BorderColor")
            {
                SetCellBorderColor(row, column, tile.BorderColor);
            }
            else if (propertyName == "Available")
            {
                SetCellVisibility(row, column, tile.Available);
            }
        }

        /// <summary>
        /// One flag hides or shows both the outline and the bitmap. A missing cell is ignored.
        /// </summary>
        private void SetCellVisibility(int row, int column, bool available)
        {
            CellKey key = new CellKey(row, column);
            if (cells.ContainsKey(key))
            {
                Cell cell = cells[key];
                cell.BitmapVisible = available;
                cell.RectangleVisible = available;
                RefreshCell(cell);
            }
        }

        /// <summary>
        /// Called last in SetCell, so the tile's position replaces the grid position that
        /// CreateCell gave a new cell.
        /// </summary>
        private void ApplyPosition(int row, int column)
        {
            DrawingPointF position = GetTile(row, column).Position;
            SetCellPosition(row, column, position);
        }

        private void InitPropertyDefaults()
        {
            DefaultCellSize = new Size(100d, 100d);
            DefaultCellColor = Colors.Blue;
            SelectedCellColor = Colors.LightGreen;
            CellLineWidth = 1;
            SelectedCellLineWidth = 2;
        }

        /// <summary>
        /// Layers must exist before the mouse and key bindings refer to them. The first
        /// TrackCurrentViewPort publishes an initial FieldOfView before `initialized` is set.
        /// </summary>
        private void InitDisplayClient()
        {
            displayClientControl1 = new DisplayClientControl { BackColor = DrawingColor.Black, HoverMouseWheel = true };
            displayClientControl1.VisibleChanged += displayClientControl1_VisibleChanged;
            InitLayers();
            InitMouseBindings();
            InitKeyBindings();
            TrackCurrentViewPort();
            initialized = true;
        }

        /// <summary>
        /// The hosted control may have had no usable size while it was hidden, so the current
        /// FieldOfView is re-applied each time it becomes visible.
        /// </summary>
        private void displayClientControl1_VisibleChanged(object sender, EventArgs e)
        {
            if (displayClientControl1.Visible)
            {
                ZoomToFieldOfView(FieldOfView);
            }
        }

        /// <summary>
        /// Layers are added in this order: zoom, tiles, plain graphics, double-click selection.
        /// </summary>
        private void InitLayers()
        {
            zoomLayer = new ZoomLayer();
            tileLayer = new EditableGraphicsLayer();
            graphicsLayer = new SimpleGraphicsLayer();
            doubleClickLayer = new SelectionLayer();
            displayClientControl1.Add(zoomLayer);
            displayClientControl1.Add(tileLayer);
            displayClientControl1.Add(graphicsLayer);
            displayClientControl1.Add(doubleClickLayer);
            // The aspect ratio is fixed at 1, so one scale value serves both axes.
            // TrackCurrentViewPort, ZoomToFieldOfView and the keyboard nudge all depend on that.
            zoomLayer.AspectRatio = 1d;
            zoomLayer.TransformationChanged += _zoomLayer_TransformationChanged;
            // Centre mode means shape locations are shape centres, while Cell.Position is a
            // top-left corner. ToEditableGraphicsLocation converts between the two.
            tileLayer.CoordinateMode = V.CoordinateModeType.Center;
            tileLayer.EditMode = V.EditModeType.Move;
        }

        /// <summary>
        /// The wheel and left-button bindings for the zoom layer take the modifier combinations
        /// listed. A left double-click goes to the selection layer. A plain left press goes to the
        /// tile layer as an edit, and its start and end events frame a drag.
        /// </summary>
        private void InitMouseBindings()
        {
            displayClientControl1.BindMouse(zoomLayer, ZoomLayer.Functions.ZoomIn, MouseButtons.Wheel, MouseModifiers.Control | MouseModifiers.Alt);
            displayClientControl1.BindMouse(zoomLayer, ZoomLayer.Functions.ZoomIn, MouseButtons.Wheel, MouseModifiers.None | MouseModifiers.Shift);
            displayClientControl1.BindMouse(zoomLayer, ZoomLayer.Functions.Drag, MouseButtons.Left, MouseModifiers.None | MouseModifiers.Shift);
            displayClientControl1.BindMouse(zoomLayer, ZoomLayer.Functions.ZoomIn, MouseButtons.Left, MouseModifiers.None | MouseModifiers.Shift | MouseModifiers.Control | MouseModifiers.Alt);
            displayClientControl1.BindMouse(doubleClickLayer, SelectionLayer.Functions.SelectCoordinate, MouseButtons.Left | MouseButtons.DoubleClick);
            doubleClickLayer.CoordinateSelected += _doubleClickLayer_CoordinateSelected;
            displayClientControl1.BindMouse(tileLayer, V.Functions.Edit, MouseButtons.Left);
            tileLayer.UserInteractionStarted += _tileLayer_UserInteractionStarted;
            tileLayer.UserInteractionEnded += _tileLayer_UserInteractionEnded;
        }

        /// <summary>
        /// The pan step is half the default cell size: with 100×100 it is 50 in each direction. The
        /// values are taken once here, so later changes to DefaultCellSize do not alter them.
        /// Hotkeys are registered by method name and key name strings on the display control.
        /// </summary>
        private void InitKeyBindings()
        {
            int halfWidth = (int)DefaultCellSize.Width / 2;
            int halfHeight = (int)DefaultCellSize.Height / 2;
            displayClientControl1.MouseClick += displayClientControl1_MouseClick;
            displayClientControl1.SetHotKey("ADD", zoomLayer, "ZoomBy", 2);
            displayClientControl1.SetHotKey("SUBTRACT", zoomLayer, "ZoomBy", 0.5);
            displayClientControl1.SetHotKey("L", zoomLayer, "MoveBy", halfWidth, 0);
            displayClientControl1.SetHotKey("R", zoomLayer, "MoveBy", -halfWidth, 0);
            displayClientControl1.SetHotKey("U", zoomLayer, "MoveBy", 0, halfHeight);
            displayClientControl1.SetHotKey("D", zoomLayer, "MoveBy", 0, -halfHeight);
            KeyDown += TileAlignmentControl_KeyDown;
        }

        /// <summary>
        /// A left click selects the cell under the pointer, or clears the selection when no cell is
        /// hit, since FindCell then returns null and SelectCell accepts null. A right click opens
        /// the host's WPF context menu only when one is assigned and ContextMenuService.IsEnabled
        /// is true on this control.
        /// </summary>
        private void displayClientControl1_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // The click is in client pixels and the cells in tile units, so the point is taken
                // back through the zoom layer's transformation first.
                DrawingPointF[] location = { e.Location };
                // The matrix is cloned so that inverting it leaves the zoom layer's own
                // transformation untouched. The using block disposes the clone.
                using (System.Drawing.Drawing2D.Matrix screenToImage = zoomLayer.Transformation.Clone())
                {
                    screenToImage.Invert();
                    screenToImage.TransformPoints(location);
                }
                // Truncate rounds toward zero, so (-0.7, 3.9) becomes (0, 3). A click just left of
                // or above the origin can therefore land in a cell at 0.
                Cell cell = FindCell(DrawingPoint.Truncate(location[0]));
                SelectCell(cell);
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Right && windowsFormsHost.ContextMenu != null && (bool)GetValue(ContextMenuService.IsEnabledProperty))
            {
                // PlacementTarget is set to this control so the menu opens relative to it rather
                // than to the hosted WinForms surface.
                windowsFormsHost.ContextMenu.PlacementTarget = this;
                windowsFormsHost.ContextMenu.IsOpen = true;
            }
        }

        private static DrawingColor ConvertColor(Color color)
        {
            return DrawingColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        private static Color ConvertColor(DrawingColor color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Fractions are truncated: 100.9 becomes 100.
        /// </summary>
        private static DrawingSize ConvertSize(Size size)
        {
            return new DrawingSize((int)size.Width, (int)size.Height);
        }

        /// <summary>
        /// Only the first start of an interaction acts. If a cell is selected, its outline is sent
        /// to the back while the drag lasts.
        /// </summary>
        private void _tileLayer_UserInteractionStarted(object sender, EventArgs e)
        {
            if (!inDragEvent)
            {
                inDragEvent = true;
                if (selectedCell != null)
                {
                    cellVisualizers[selectedCell.Key].Rectangle.ToBack();
                }
            }
        }

        /// <summary>
        /// The first selected shape is treated as the dragged bitmap. Its LeftTop becomes the
        /// candidate top-left position, so it is compared directly with Cell.Position. Only a move
        /// larger than half a unit updates the cell and its tile, deselects the bitmap and redraws.
        /// The cell is then selected whether or not it moved.
        /// </summary>
        private void _tileLayer_UserInteractionEnded(object sender, EventArgs e)
        {
            if (inDragEvent)
            {
                V.Bitmap bitmap = GetSelectedVisualizerBitmap();
                if (bitmap != null)
                {
                    Cell cell = FindCellOfSelectedVisualizerBitmap();
                    DrawingPointF newPosition = bitmap.LeftTop;
                    if (SignificantMove(cell.Position, newPosition))
                    {
                        cell.Position = newPosition;
                        // Writes the position to the tile. If the tile raises PropertyChanged for
                        // Position, TilePropertyChanged then sets the same value on the cell
                        // again.
                        OnCellDragged(cell, newPosition);
                        bitmap.Selected = false;
                        RefreshCell(cell);
                    }
                    SelectCell(cell);
                }
                inDragEvent = false;
            }
        }

        /// <summary>
        /// True when either axis moved by more than 0.5. From (10,10), (10.4,10.3) is not
        /// significant, while (10.6,10) is.
        /// </summary>
        private static bool SignificantMove(DrawingPointF position, DrawingPointF newCellPosition)
        {
            return Math.Abs(position.X - newCellPosition.X) > 0.5 || Math.Abs(position.Y - newCellPosition.Y) > 0.5;
        }

        /// <summary>
        /// The point from the selection layer goes straight to FindCell, without the inverse zoom
        /// transform that the single-click path applies.
        /// </summary>
        private void _doubleClickLayer_CoordinateSelected(object sender, SelectionLayer.CoordinateSelectedEventArgs e)
        {
            Cell cell = FindCell(e.point);
            SelectCell(cell);
        }

        /// <summary>
        /// Every pan or zoom republishes the viewport, except while ZoomToFieldOfView has tracking
        /// suspended.
        /// </summary>
        private void _zoomLayer_TransformationChanged(object sender, ZoomLayer.TransformationEventArgs e)
        {
            if (!suspendTracking)
            {
                TrackCurrentViewPort();
            }
        }

        /// <summary>
        /// With Ctrl held, arrows and the numeric keypad 4/6/8/2 move the selection to the
        /// neighbouring slot. Without Ctrl, the same keys nudge a draggable selected cell. Only
        /// recognised keys are marked handled, so other keys keep routing.
        /// </summary>
        private void TileAlignmentControl_KeyDown(object sender, KeyEventArgs e)
        {
            bool handled = false;
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                handled = true;
                switch (e.Key)
                {
                    case Key.Left:
                    case Key.NumPad4:
                        SelectLeft();
                        break;
                    case Key.Right:
                    case Key.NumPad6:
                        SelectRight();
                        break;
                    case Key.Up:
                    case Key.NumPad8:
                        SelectUp();
                        break;
                    case Key.Down:
                    case Key.NumPad2:
                        SelectDown();
                        break;
                    default:
                        handled = false;
                        break;
                }
            }
            else if (SelectedCell != null && SelectedCell.CanBeDragged)
            {
                // The step is divided by the current scale so each press moves the cell a fixed
                // amount on screen. At scale 2 the step is 4/2 = 2 cell units, or 1/2 = 0.5 with
                // Shift held.
                double scale = MatrixUtilities.GetScale(zoomLayer.Transformation.ToMediaMatrix());
                double step = 1d / scale * 4d;
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    step = 1d / scale;
                }
                handled = true;
                switch (e.Key)
                {
                    case Key.Left:
                    case Key.NumPad4:
                        MoveSelectedCell(-step, 0d);
                        break;
                    case Key.Right:
                    case Key.NumPad6:
                        MoveSelectedCell(step, 0d);
                        break;
                    case Key.Up:
                    case Key.NumPad8:
                        // Up is a negative Y step, so Y grows downward as in the grid, where row 0
                        // sits above row 2.
                        MoveSelectedCell(0d, -step);
                        break;
                    case Key.Down:
                    case Key.NumPad2:
                        MoveSelectedCell(0d, step);
                        break;
                    default:
                        handled = false;
                        break;
                }
            }
            if (handled)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The Ctrl selection keys reach only the four outer slots and ignore missing cells. None
        /// of them selects the centre cell.
        /// </summary>
        private void SelectLeft()
        {
            if (HasCell(1, 0))
            {
                SelectCell(1, 0);
            }
        }

        private void SelectRight()
        {
            if (HasCell(1, 2))
            {
                SelectCell(1, 2);
            }
        }

        private void SelectUp()
        {
            if (HasCell(0, 1))
            {
                SelectCell(0, 1);
            }
        }

        private void SelectDown()
        {
            if (HasCell(2, 1))
            {
                SelectCell(2, 1);
            }
        }

        /// <summary>
        /// Unlike a mouse drag, a key nudge skips the SignificantMove check. Even a step below 0.5
        /// is written to the cell and its tile.
        /// </summary>
        private void MoveSelectedCell(double offsetX, double offsetY)
        {
            Cell cell = SelectedCell;
            if (cell != null)
            {
                DrawingPointF newPosition = cell.Position + new DrawingSizeF((float)offsetX, (float)offsetY);
                cell.Position = newPosition;
                OnCellDragged(cell, newPosition);
                RefreshCell(cell);
            }
        }

        /// <summary>
        /// The count is raised around the write so OnPropertyChanged recognises it as internal. The
        /// finally block restores the count even if a change handler throws.
        /// </summary>
        private void OnViewportChanged(DrawingRectangleF newViewport)
        {
            fieldOfViewInternalChange++;
            try
            {
                SetValue(FieldOfViewProperty, newViewport);
            }
            finally
            {
                fieldOfViewInternalChange--;
            }
        }

        /// <summary>
        /// GetTile throws ArgumentException for a cell outside the five tile slots, and returns
        /// null when that slot's property has no tile.
        /// </summary>
        private void OnCellDragged(Cell cell, DrawingPointF newPosition)
        {
            GetTile(cell.Row, cell.Column).Position = newPosition;
        }

        /// <summary>
        /// Only the five cross-shaped slots map to tiles. Corners and any other row/column pair
        /// throw. A slot whose property is unset returns null.
        /// </summary>
        private VM.AlignmentTile GetTile(int row, int column)
        {
            if (row == 1 && column == 1)
            {
                return CenterTile;
            }
            if (row == 1 && column == 0)
            {
                return LeftTile;
            }
            if (row == 1 && column == 2)
            {
                return RightTile;
            }
            if (row == 0 && column == 1)
            {
                return TopTile;
            }
            if (row == 2 && column == 1)
            {
                return BottomTile;
            }
            throw new ArgumentException("Invalid tile position.");
        }

        /// <summary>
        /// The tile properties and their PropertyChanged handlers stay attached. Later tile changes
        /// then find no cell and are ignored until a tile property is set again and SetCell
        /// recreates the cell.
        /// </summary>
        public void Clear()
        {
            cells.Clear();
            cellVisualizers.Clear();
            tileLayer.Clear();
            selectedCell = null;
            ActiveTile = null;
        }

        /// <summary>
        /// Builds a bounding box that always includes the unit square from (0,0) to (1,1), widened
        /// to every cell's extent. Cells at x 0, 100 and 200, each 100×100, give a box 300 wide and
        /// 100 high. The wider side sets the scale, so a 600-pixel-wide control gives scale 2. With
        /// no cells the box stays 1×1, the sides tie, and the height branch is used.
        /// </summary>
        public void ZoomReset()
        {
            if (!initialized)
            {
                return;
            }

            float maxX = 1f;
            float minX = 0f;
            float minY = 0f;
            float maxY = 1f;
            foreach (Cell cell in cells.Values)
            {
                if (cell.Position.X < minX)
                {
                    minX = cell.Position.X;
                }
                if (cell.Position.X + cell.Size.Width > maxX)
                {
                    maxX = cell.Position.X + cell.Size.Width;
                }
                if (cell.Position.Y < minY)
                {
                    minY = cell.Position.Y;
                }
                if (cell.Position.Y + cell.Size.Height > maxY)
                {
                    maxY = cell.Position.Y + cell.Size.Height;
                }
            }

            double scale;
            if (maxX - minX > maxY - minY)
            {
                scale = displayClientControl1.Width * 1d / (maxX - minX);
            }
            else
            {
                scale = displayClientControl1.Height * 1d / (maxY - minY);
            }
            zoomLayer.Reset();
            zoomLayer.ZoomBy(scale);
            zoomLayer.MoveToScreen(0, 0);
        }

        /// <summary>
        /// Zooms so a window twice the cell's size fits the client area, centred on the cell. The
        /// rectangle location is the cell centre, because of the layer's centre mode. Example: a
        /// 100×100 cell centred at (150,150) in a 400×300 client gives scale min(2, 1.5) = 1.5 and
        /// a view of 266.67×200. That makes left (int)(150 − 133.33) = 16 and top 50, and the view
        /// is then moved by (−16, −50).
        /// </summary>
        public void ZoomToCell(Cell cell)
        {
            if (cell == null)
            {
                return;
            }

            int width = 2 * cell.Size.Width;
            int height = 2 * cell.Size.Height;
            // Throws KeyNotFoundException for a cell this control does not hold.
            V.Rectangle rectangle = cellVisualizers[cell.Key].Rectangle;
            float x = (int)rectangle.Location.X;
            float y = (int)rectangle.Location.Y;
            DrawingRectangle client = displayClientControl1.ClientRectangle;
            double scaleX = 1d * client.Width / width;
            double scaleY = 1d * client.Height / height;
            double scale = Math.Min(scaleX, scaleY);
            double viewWidth = client.Width / scale;
            double viewHeight = client.Height / scale;
            int left = (int)(x - viewWidth / 2d);
            int top = (int)(y - viewHeight / 2d);
            zoomLayer.Reset();
            zoomLayer.ZoomBy(scale);
            zoomLayer.MoveToScreen(0, 0);
            zoomLayer.MoveBy(-left, -top);
        }

        /// <summary>
        /// The layout is updated first so the hosted control's Width and Height are current. When
        /// the field's aspect ratio is wider than the control's, the width sets the scale;
        /// otherwise the height does. For a 200×100 field at (10,20) in a 400×400 control, scale is
        /// 400/200 = 2, screenX is −20, and screenY is −40 + (400 − 200)/2 = 60, which centres the
        /// field vertically.
        /// </summary>
        private void ZoomToFieldOfView(DrawingRectangleF fieldOfView)
        {
            UpdateLayout();
            double scale;
            if (fieldOfView.Width / fieldOfView.Height > (double)displayClientControl1.Width / displayClientControl1.Height)
            {
                scale = displayClientControl1.Width * 1d / fieldOfView.Width;
            }
            else
            {
                scale = displayClientControl1.Height * 1d / fieldOfView.Height;
            }
            // A negative size in the field of view gives a scale that is not positive, and a zero
            // size an infinite one. In that case the view falls back to 1:1 instead of flipping or
            // collapsing the transform.
            if (scale <= 0d || double.IsInfinity(scale))
            {
                scale = 1d;
            }
            // Tracking is suspended across the reset and move so only the final transformation is
            // published by the single TrackCurrentViewPort call at the end.
            suspendTracking = true;
            zoomLayer.Reset();
            if (scale != 0d)
            {
                zoomLayer.ZoomBy(scale);
            }
            int screenX = (int)(-fieldOfView.Location.X * scale) + (displayClientControl1.Width - (int)(fieldOfView.Width * scale)) / 2;
            int screenY = (int)(-fieldOfView.Location.Y * scale) + (displayClientControl1.Height - (int)(fieldOfView.Height * scale)) / 2;
            zoomLayer.MoveToScreen(screenX, screenY);
            suspendTracking = false;
            // Publishes the whole visible area, which can be larger than the requested field along
            // one axis. In the example above, the 400×400 client at scale 2 shows 200×200, so
            // FieldOfView is written back as 200 high instead of 100.
            TrackCurrentViewPort();
        }

        /// <summary>
        /// A slot without a cell is ignored, and the current selection stays as it is.
        /// </summary>
        private void SelectCell(int row, int column)
        {
            CellKey key = new CellKey(row, column);
            if (cells.ContainsKey(key))
            {
                SelectCell(cells[key]);
            }
        }

        /// <summary>
        /// A cell refused by CanBeSelected leaves the current selection untouched. Otherwise the
        /// old cell loses its highlight and the new one gains it, but only if it is still in the
        /// dictionary. ActiveTile is cleared first and then set from the slot. Selecting the centre
        /// cell leaves ActiveTile null, since only the four outer slots are matched.
        /// </summary>
        private void SelectCell(Cell newSelection)
        {
            if (!CanBeSelected(newSelection))
            {
                return;
            }

            UnselectCellVisually(selectedCell);
            selectedCell = newSelection;
            if (newSelection != null && cells.ContainsKey(newSelection.Key))
            {
                SelectCellVisually(selectedCell);
            }
            ActiveTile = null;
            if (selectedCell != null)
            {
                if (selectedCell.Column == 1 && selectedCell.Row == 0)
                {
                    ActiveTile = TopTile;
                }
                if (selectedCell.Column == 1 && selectedCell.Row == 2)
                {
                    ActiveTile = BottomTile;
                }
                if (selectedCell.Column == 0 && selectedCell.Row == 1)
                {
                    ActiveTile = LeftTile;
                }
                if (selectedCell.Column == 2 && selectedCell.Row == 1)
                {
                    ActiveTile = RightTile;
                }
            }
        }

        /// <summary>
        /// Null counts as selectable, so a selection can always be cleared.
        /// </summary>
        private bool CanBeSelected(Cell selection)
        {
            if (selection == null)
            {
                return true;
            }
            return selection.CanBeSelected;
        }

        /// <summary>
        /// Returns null for an empty slot instead of throwing.
        /// </summary>
        public Cell GetCell(int row, int column)
        {
            return GetCell(new CellKey(row, column));
        }

        public bool HasCell(int row, int column)
        {
            return cells.ContainsKey(new CellKey(row, column));
        }

        /// <summary>
        /// Throws KeyNotFoundException when the slot has no cell. Use HasCell first.
        /// </summary>
        public bool HasBitmap(int row, int column)
        {
            Cell cell = cells[new CellKey(row, column)];
            return HasBitmap(cell);
        }

        public bool HasBitmap(Cell cell)
        {
            return cellVisualizers[cell.Key].Bitmap != null;
        }

        /// <summary>
        /// A second cell in the same slot is rejected. The new cell gets an outline shape only; its
        /// bitmap comes later from SetCellBitmap.
        /// </summary>
        private void AddCell(int row, int column, bool selectable, bool draggable)
        {
            CellKey key = new CellKey(row, column);
            if (cells.ContainsKey(key))
            {
                throw new ArgumentException("Cell with specified index already exists");
            }
            Cell cell = CreateCell(row, column);
            cell.CanBeSelected = selectable;
            cell.CanBeDragged = draggable;
            CreateCellVisualizer(cell);
        }

        public void RemoveCell(int row, int column)
        {
            RemoveCell(GetCell(row, column));
        }

        /// <summary>
        /// The shapes are taken off the tile layer before the dictionary entries are dropped. Both
        /// removal helpers look up the visualizer entry, so this order matters.
        /// </summary>
        public void RemoveCell(Cell cell)
        {
            RemoveVisualizer(cell);
            cells.Remove(cell.Key);
        }

        private void SetCell(int row, int column, VM.AlignmentTile tile, bool selectable, bool draggable)
        {
            // An existing cell keeps its original selectable and draggable flags. Size, image,
            // position and, as a new cell takes it, the outline colour come from the new tile.
            if (!HasCell(row, column))
            {
                AddCell(row, column, selectable, draggable);
            }
            // Size is set before the bitmap because SetCellBitmap creates the new bitmap at the
            // outline's current location and size. Position is applied last and redraws both
            // shapes where the tile says.
            SetCellBorderColor(row, column, tile.BorderColor);
            SetCellSize(row, column, TileSize);
            SetCellBitmap(row, column, tile.Image);
            ApplyPosition(row, column);
        }

        /// <summary>
        /// Any old bitmap shape is removed before a new one is created, so a cell never holds two.
        /// The new shape starts at the outline's location and size, and RefreshCell then places it
        /// from the cell's position. A missing cell is ignored.
        /// </summary>
        public void SetCellBitmap(int row, int column, RawImage bitmap)
        {
            CellKey key = new CellKey(row, column);
            if (cells.ContainsKey(key))
            {
                Cell cell = cells[key];
                CellVisualizer visualizer = cellVisualizers[key];
                if (visualizer.Bitmap != null)
                {
                    RemoveVisualizerBitmap(cell);
                }
                CreateCellVisualizerBitmap(cell, visualizer, bitmap);
                RefreshCell(cell);
            }
        }

        public void SetCellPosition(int row, int column, DrawingPointF newPosition)
        {
            CellKey key = new CellKey(row, column);
            if (cells.ContainsKey(key))
            {
                Cell cell = cells[key];
                cell.Position = newPosition;
                RefreshCell(cell);
            }
        }

        public void SetCellSize(int row, int column, DrawingSize newSize)
        {
            CellKey key = new CellKey(row, column);
            if (cells.ContainsKey(key))
            {
                Cell cell = cells[key];
                cell.Size = newSize;
                RefreshCell(cell);
            }
        }

        /// <summary>
        /// The WPF colour is converted to a System.Drawing colour, keeping alpha, for the graphics
        /// layer's line colour.
        /// </summary>
        public void SetCellBorderColor(int row, int column, Color color)
        {
            CellKey key = new CellKey(row, column);
            if (cells.ContainsKey(key))
            {
                Cell cell = cells[key];
                cell.CellColor = ConvertColor(color);
                RefreshCell(cell);
            }
        }

        /// <summary>
        /// Every cell is redrawn first and the selection is reapplied once at the end, so the
        /// selected cell's shapes end in front.
        /// </summary>
        public void RefreshAll()
        {
            foreach (Cell cell in cells.Values)
            {
                RefreshCellVisualization(cell);
            }
            RefreshSelection();
        }

        /// <summary>
        /// Throws KeyNotFoundException when the slot has no cell.
        /// </summary>
        public void RefreshCell(int row, int column)
        {
            Cell cell = cells[new CellKey(row, column)];
            RefreshCell(cell);
        }

        /// <summary>
        /// The selection is reapplied after each redraw, because redrawing an unselected
        /// overlapping cell could otherwise leave it in front of the selected one.
        /// </summary>
        public void RefreshCell(Cell cell)
        {
            RefreshCellVisualization(cell);
            RefreshSelection();
        }

        public void EnableDragging(int row, int column, bool enable)
        {
            EnableDragging(GetCell(row, column), enable);
        }

        /// <summary>
        /// Only the bitmap's Interactive flag depends on CanBeDragged, so this redraw is what lets
        /// the change take effect. A cell without a bitmap just keeps the flag.
        /// </summary>
        public void EnableDragging(Cell cell, bool enable)
        {
            cell.CanBeDragged = enable;
            RefreshCellVisualization(cell);
        }

        /// <summary>
        /// Both flags are ANDed with CanBeDragged, so a cell that is not draggable can never be
        /// made interactive or selected here. A cell without a bitmap is left as it is.
        /// </summary>
        public void SelectCellForDragging(Cell cell, bool select)
        {
            CellVisualizer visualizer = cellVisualizers[cell.Key];
            if (visualizer.Bitmap != null)
            {
                visualizer.Bitmap.Interactive = select & cell.CanBeDragged;
                visualizer.Bitmap.Selected = select & cell.CanBeDragged;
            }
        }

        private Cell GetCell(CellKey cellKey)
        {
            Cell cell = null;
            if (cells.ContainsKey(cellKey))
            {
                cell = cells[cellKey];
            }
            return cell;
        }

        /// <summary>
        /// Bounds use the truncated position and the integer size. Rectangle.Contains includes the
        /// left and top edges but not the right and bottom ones: a cell at (100.7, 0) sized 100×100
        /// spans x 100 to 199, so (199,50) hits and (200,50) does not. Where cells overlap, the
        /// first one in the dictionary's enumeration wins, and Dictionary does not define that
        /// order.
        /// </summary>
        private Cell FindCell(DrawingPoint clickLocation)
        {
            Cell found = null;
            foreach (Cell cell in cells.Values)
            {
                DrawingRectangle bounds = new DrawingRectangle(DrawingPoint.Truncate(cell.Position), cell.Size);
                if (bounds.Contains(clickLocation))
                {
                    found = cell;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Returns null when nothing is selected on the tile layer, or when the first selected
        /// shape is not a bitmap.
        /// </summary>
        private V.Bitmap GetSelectedVisualizerBitmap()
        {
            V.Shape selected = null;
            foreach (V.Shape shape in tileLayer.Selection)
            {
                selected = shape;
                break;
            }
            return selected as V.Bitmap;
        }

        /// <summary>
        /// Finds the cell whose bitmap shape is marked Selected. Returns null when none is.
        /// </summary>
        private Cell FindCellOfSelectedVisualizerBitmap()
        {
            Cell found = null;
            foreach (CellKey key in cellVisualizers.Keys)
            {
                CellVisualizer visualizer = cellVisualizers[key];
                if (visualizer.Bitmap != null && visualizer.Bitmap.Selected)
                {
                    found = cells[key];
                    break;
                }
            }
            return found;
        }

        private void RefreshSelection()
        {
            SelectCellVisually(selectedCell);
        }

        /// <summary>
        /// Sets the flag that the outline and bitmap refresh use to choose the wider line and the
        /// front position.
        /// </summary>
        private void SelectCellVisually(Cell cell)
        {
            if (cell != null)
            {
                cell.IsSelected = true;
                RefreshCellVisualization(cell);
            }
        }

        private void UnselectCellVisually(Cell unselectedCell)
        {
            if (unselectedCell != null)
            {
                unselectedCell.IsSelected = false;
                RefreshCellVisualization(unselectedCell);
            }
        }

        /// <summary>
        /// The outline is refreshed before the bitmap. For a selected cell, the bitmap's ToFront
        /// runs after the outline's.
        /// </summary>
        private void RefreshCellVisualization(Cell cell)
        {
            CellVisualizer visualizer = cellVisualizers[cell.Key];
            RefreshCellVisualizationRectangle(cell, visualizer);
            RefreshCellVisualizationBitmap(cell, visualizer);
        }

        /// <summary>
        /// A cell without a bitmap has nothing to update. Unselected bitmaps are sent back, so
        /// where cells overlap the selected one stays on top.
        /// </summary>
        private void RefreshCellVisualizationBitmap(Cell cell, CellVisualizer visualizer)
        {
            if (visualizer.Bitmap == null)
            {
                return;
            }

            visualizer.Bitmap.Visible = cell.BitmapVisible;
            visualizer.Bitmap.Location = ToEditableGraphicsLocation(cell);
            visualizer.Bitmap.Interactive = cell.CanBeDragged;
            if (cell.IsSelected)
            {
                visualizer.Bitmap.ToFront();
            }
            else
            {
                visualizer.Bitmap.ToBack();
            }
        }

        /// <summary>
        /// The line width is CellLineWidth, or SelectedCellLineWidth for the selected cell (1 and 2
        /// by default). Only the selected outline is raised; the others keep their place in the
        /// z-order.
        /// </summary>
        private void RefreshCellVisualizationRectangle(Cell cell, CellVisualizer visualizer)
        {
            visualizer.Rectangle.FillStyle = V.FillStyle.None;
            visualizer.Rectangle.LineColor = cell.CellColor;
            visualizer.Rectangle.LineWidth = CellLineWidth;
            if (cell.IsSelected)
            {
                visualizer.Rectangle.LineWidth = SelectedCellLineWidth;
            }
            visualizer.Rectangle.Size = cell.Size;
            visualizer.Rectangle.Location = ToEditableGraphicsLocation(cell);
            visualizer.Rectangle.Visible = cell.RectangleVisible;
            if (cell.IsSelected)
            {
                visualizer.Rectangle.ToFront();
            }
        }

        /// <summary>
        /// The cell is added to the dictionary before its values are filled in. Its starting
        /// position follows a grid of DefaultCellSize steps, so with 100×100 the top slot (0,1)
        /// starts at (100,0) and the bottom slot (2,1) at (100,200). The outline colour reads the
        /// slot's tile, which must be set at this point.
        /// </summary>
        private Cell CreateCell(int row, int column)
        {
            Cell cell = new Cell(row, column);
            cells.Add(cell.Key, cell);
            cell.Size = ConvertSize(DefaultCellSize);
            Color borderColor = GetTile(row, column).BorderColor;
            cell.CellColor = ConvertColor(borderColor);
            cell.Position = new DrawingPoint(column * cell.Size.Width, row * cell.Size.Height);
            return cell;
        }

        private void CreateCellVisualizer(Cell cell)
        {
            CellVisualizer visualizer = new CellVisualizer();
            cellVisualizers.Add(cell.Key, visualizer);
            CreateCellVisualizerRectangle(cell, visualizer);
        }

        /// <summary>
        /// The outline is not interactive, so mouse edits on the tile layer reach the bitmaps
        /// instead. Bitmap stays null until SetCellBitmap creates one.
        /// </summary>
        private void CreateCellVisualizerRectangle(Cell cell, CellVisualizer visualizer)
        {
            DrawingRectangleF bounds = new DrawingRectangleF(cell.Position, cell.Size);
            visualizer.Rectangle = tileLayer.CreateRectangle(bounds);
            visualizer.Rectangle.FillStyle = V.FillStyle.None;
            visualizer.Rectangle.Interactive = false;
            visualizer.Bitmap = null;
        }

        private void CreateCellVisualizerBitmap(Cell cell, CellVisualizer visualizer, RawImage bitmap)
        {
            // Takes the outline's location and size, so the bitmap starts exactly over the
            // outline.
            visualizer.Bitmap = tileLayer.CreateBitmap(visualizer.Rectangle.Location, visualizer.Rectangle.Size, bitmap);
            visualizer.Bitmap.Visible = cell.BitmapVisible;
            visualizer.Bitmap.Interactive = cell.CanBeDragged;
            // MoveOnly limits dragging to moving; the bitmap cannot be resized or otherwise
            // reshaped.
            visualizer.Bitmap.EditLimitation = V.EditLimitation.MoveOnly;
            visualizer.Bitmap.ToBack();
        }

        private void RemoveVisualizer(Cell cell)
        {
            RemoveVisualizerBitmap(cell);
            RemoveVisualizerRectangle(cell);
            cellVisualizers.Remove(cell.Key);
        }

        private void RemoveVisualizerRectangle(Cell cell)
        {
            CellVisualizer visualizer = cellVisualizers[cell.Key];
            if (visualizer.Rectangle != null)
            {
                tileLayer.Remove(visualizer.Rectangle);
                visualizer.Rectangle = null;
            }
        }

        private void RemoveVisualizerBitmap(Cell cell)
        {
            CellVisualizer visualizer = cellVisualizers[cell.Key];
            if (visualizer.Bitmap != null)
            {
                tileLayer.Remove(visualizer.Bitmap);
                visualizer.Bitmap = null;
            }
        }

        /// <summary>
        /// Treats the transformation as scale plus offset: width is client width / scale, and left
        /// is −offsetX / scale. A 400×300 client at scale 2 with offset (−100, −50) gives a
        /// viewport at (50, 25) sized 200×150, which is then written to FieldOfView as an internal
        /// change.
        /// </summary>
        private void TrackCurrentViewPort()
        {
            DrawingSize clientSize = displayClientControl1.ClientRectangle.Size;
            double offsetX = zoomLayer.Transformation.OffsetX;
            double offsetY = zoomLayer.Transformation.OffsetY;
            currentScale = MatrixUtilities.GetScale(zoomLayer.Transformation.ToMediaMatrix());
            double width = clientSize.Width / currentScale;
            double height = clientSize.Height / currentScale;
            double left = -offsetX / currentScale;
            double top = -offsetY / currentScale;
            currentViewPort = new DrawingRectangleF((float)left, (float)top, (float)width, (float)height);
            OnViewportChanged(currentViewPort);
        }

        /// <summary>
        /// Converts a top-left cell position into the centre location the tile layer expects.
        /// Position (100,0) with a 100×100 size becomes (150,50). The division is in floats, so odd
        /// sizes give half units.
        /// </summary>
        private static DrawingPointF ToEditableGraphicsLocation(Cell cell)
        {
            return new DrawingPointF(cell.Position.X + cell.Size.Width / 2f, cell.Position.Y + cell.Size.Height / 2f);
        }

        /// <summary>
        /// Identifies a grid slot by row and column, and serves as the key for both dictionaries.
        /// </summary>
        public struct CellKey
        {
            public int Row { get; private set; }

            public int Column { get; private set; }

            public CellKey(int row, int column)
                : this()
            {
                Row = row;
                Column = column;
            }

            public static bool operator ==(CellKey lhr, CellKey rhs)
            {
                return lhr.Equals(rhs);
            }

            public static bool operator !=(CellKey lhr, CellKey rhs)
            {
                return !lhr.Equals(rhs);
            }

            /// <summary>
            /// XOR makes mirrored slots collide: (1,2) and (2,1) both hash to 3, and (0,1) and
            /// (1,0) both hash to 1. Equals still tells them apart, so only bucket spread is
            /// affected.
            /// </summary>
            public override int GetHashCode()
            {
                return Row ^ Column;
            }

            public override bool Equals(object obj)
            {
                if (obj is CellKey)
                {
                    CellKey other = (CellKey)obj;
                    return other.Column == Column && other.Row == Row;
                }
                // For any object that is not a CellKey, this falls back to ValueType.Equals, which
                // returns false for null or a different type.
                return base.Equals(obj);
            }
        }

        /// <summary>
        /// Position is the top-left corner in cell units and may be fractional, while Size is whole
        /// units. Both flags for visibility start true, and a new cell is selectable but not
        /// draggable until its flags are set.
        /// </summary>
        public class Cell
        {
            public int Row { get; private set; }

            public int Column { get; private set; }

            public CellKey Key { get; private set; }

            public bool IsSelected { get; set; }

            public DrawingPointF Position { get; set; }

            public DrawingSize Size { get; set; }

            public DrawingColor CellColor { get; set; }

            public bool BitmapVisible { get; set; }

            public bool RectangleVisible { get; set; }

            public bool CanBeDragged { get; set; }

            public bool CanBeSelected { get; set; }

            public object Tag { get; set; }

            public Cell(int row, int column)
            {
                Row = row;
                Column = column;
                Key = new CellKey(row, column);
                IsSelected = false;
                BitmapVisible = true;
                RectangleVisible = true;
                CanBeDragged = false;
                CanBeSelected = true;
            }
        }

        /// <summary>
        /// Holds the shapes on the tile layer that draw one cell. The outline exists for the whole
        /// life of the cell; the bitmap is null until an image is set.
        /// </summary>
        private class CellVisualizer
        {
            public V.Rectangle Rectangle { get; set; }

            public V.Bitmap Bitmap { get; set; }
        }

        /// <summary>
        /// Carries the cell involved in a selection.
        /// </summary>
        public class CellSelectEventArgs : EventArgs
        {
            public Cell SelectedCell { get; private set; }

            public CellSelectEventArgs(Cell selectedCell)
            {
                SelectedCell = selectedCell;
            }
        }

        public class CellMovedEventArgs : EventArgs
        {
            public Cell Cell { get; private set; }

            public DrawingPointF OldPosition { get; private set; }

            public DrawingPointF NewPosition { get; private set; }

            /// <summary>
            /// The new position minus the old one. Moving from (10,20) to (13,18) gives (3,−2).
            /// </summary>
            public DrawingPointF Delta
            {
                get { return NewPosition - new DrawingSizeF(OldPosition); }
            }

            public CellMovedEventArgs(Cell cell, DrawingPointF oldPosition, DrawingPointF newPosition)
            {
                Cell = cell;
                OldPosition = oldPosition;
                NewPosition = newPosition;
            }
        }

        /// <summary>
        /// Pairs a visible area in cell units with the scale it was computed at.
        /// </summary>
        public class ViewportEventArgs : EventArgs
        {
            public DrawingRectangleF Viewport { get; private set; }

            public float Scale { get; private set; }

            public ViewportEventArgs(DrawingRectangleF viewport, float scale)
            {
                Viewport = viewport;
                Scale = scale;
            }
        }
    }
}
