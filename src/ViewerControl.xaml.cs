/*
 * Hosts a WinForms display client inside a WPF user control and builds zoom, drawing,
 * pan-and-zoom, tile selection and hit test layers around one shared ViewportTransform, which
 * converts between view pixels and stage coordinates. Dependency property changes reach those
 * layers through OnPropertyChanged. Layer events come back out as ICommand executions or
 * dependency property updates. Mouse bindings depend on the installed tool and on
 * MoveResizeEnabled and TileSelectionDoubleClick, so changing the tool or any of the four
 * enablement flags runs ResetControlBindings with the old state first and SetControlBindings with
 * the new state after. The control also nudges the active tile layer from the keyboard and renders
 * the view or a selected area into bitmaps offscreen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views.Interfaces;
using Rendario.Applications.Perseus.Views.Utilities;
using Rendario.Applications.Perseus.Views.ViewerControlComponents;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.SAL;
using Rendario.Imaging.DisplayClient;
using Rendario.Logging;
using Rendario.Types;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Types.Length;
using MouseWheelEventArgs = Rendario.Applications.Perseus.Views.Utilities.MouseHook.MouseWheelEventArgs;

namespace Rendario.Applications.Perseus.Views
{
    public partial class ViewerControl : UserControl, IViewer
    {
        /// <summary>
        /// View-to-stage converter built from the pan and zoom layer's transform. The drawing
        /// layer, tile selector and hit layer all receive this same instance, and ZoomMatrixChanged
        /// updates its image transform after each matrix change.
        /// </summary>
        private ViewportTransform viewportTransform;

        /// <summary>
        /// WinForms surface that owns the layers and the mouse bindings. It stays null in design
        /// mode, which is why several members check for design mode or null before touching it.
        /// </summary>
        private DisplayClientControl displayClientControl;

        /// <summary>
        /// Added to the display client first; its Transformation becomes the display client's
        /// ImageTransform.
        /// </summary>
        private ZoomLayer zoomLayer;

        /// <summary>
        /// Drives pan, zoom and rotation; its ZoomMatrixChanged event is what produces
        /// ActualFieldOfView and ViewerRotation.
        /// </summary>
        private PanAndZoomLayer panAndZoomLayer;

        /// <summary>
        /// Receives most dependency property values through OnPropertyChanged and raises the
        /// drawing events that this control turns into commands.
        /// </summary>
        private DrawingLayer drawingLayer;

        private TileSelector tileSelector;

        /// <summary>
        /// Keyboard nudge distance before scaling; KeyDown divides it by the current scale, so at
        /// scale 4 one arrow press shifts by 2.5 before rotation.
        /// </summary>
        private const double fastMove = 10;

        /// <summary>
        /// Used instead of fastMove when Shift is the only modifier held; at scale 4 a press shifts
        /// by 0.25.
        /// </summary>
        private const double slowMove = 1;

        /// <summary>
        /// Besides reaching the drawing layer, each new value replaces layerLockService, which
        /// keyboard nudging consults.
        /// </summary>
        public static DependencyProperty ServiceContainerProperty =
            DependencyProperty.Register("ServiceContainer", typeof(IServiceContainer), typeof(ViewerControl));

        public static DependencyProperty PluginContainerProperty =
            DependencyProperty.Register("PluginContainer", typeof(IPluginContainer), typeof(ViewerControl));

        /// <summary>
        /// Executed with a null parameter when Delete is pressed while a tile or annotation layer
        /// is active.
        /// </summary>
        public static DependencyProperty DeleteCommandProperty =
            DependencyProperty.Register("DeleteCommand", typeof (ICommand), typeof (ViewerControl));
        
        /// <summary>
        /// Receives the double-clicked point already converted to stage coordinates.
        /// </summary>
        public static DependencyProperty DoubleClickCommandProperty =
            DependencyProperty.Register("DoubleClickCommand", typeof (ICommand), typeof (ViewerControl));
        
        /// <summary>
        /// Receives a view-model TileSetDrawnEventArgs built from the drawing layer's origin, size
        /// and oval flag.
        /// </summary>
        public static DependencyProperty NewTileSetCommandProperty =
            DependencyProperty.Register("NewTileSetCommand", typeof (ICommand), typeof (ViewerControl));

        /// <summary>
        /// Its handler reports back through the args' Success flag, which is copied onto the
        /// drawing layer's event args.
        /// </summary>
        public static DependencyProperty ResizeTileSetCommandProperty =
            DependencyProperty.Register("ResizeTileSetCommand", typeof (ICommand), typeof (ViewerControl));

        public static DependencyProperty NewAnnotationCommandProperty =
            DependencyProperty.Register("NewAnnotationCommand", typeof (ICommand), typeof (ViewerControl));

        public static DependencyProperty AreaSelectedCommandProperty =
            DependencyProperty.Register("AreaSelectedCommand", typeof(ICommand), typeof(ViewerControl));

        /// <summary>
        /// Executed with the item the tile selector picked and whether Ctrl was held at that
        /// moment.
        /// </summary>
        public static DependencyProperty SelectLayerCommandProperty =
            DependencyProperty.Register("SelectLayerCommand", typeof(ICommand), typeof(ViewerControl));

        public static DependencyProperty StageDiameterProperty =
            DependencyProperty.Register("StageDiameter", typeof (Length), typeof (ViewerControl));

        /// <summary>
        /// Nullable; a null value is forwarded to the drawing layer unchanged.
        /// </summary>
        public static DependencyProperty StageLimitsProperty =
            DependencyProperty.Register("StageLimits", typeof (Limits<Position>?), typeof (ViewerControl));

        /// <summary>
        /// Also read by ZoomMatrixChanged: when the position has an R component, that angle is
        /// carried into ActualFieldOfView.
        /// </summary>
        public static DependencyProperty CurrentStagePositionProperty =
            DependencyProperty.Register("CurrentStagePosition", typeof(Position), typeof(ViewerControl));

        public static DependencyProperty MicroscopeFieldOfViewProperty =
            DependencyProperty.Register("MicroscopeFieldOfView", typeof(FovRectangle), typeof(ViewerControl));

        public static DependencyProperty CurrentFieldOfViewProperty =
            DependencyProperty.Register("CurrentFieldOfView", typeof(FovRectangle), typeof (ViewerControl));

        /// <summary>
        /// Written by ZoomMatrixChanged after each matrix change; RotateViewer reads it to keep the
        /// same stage centre in the middle after rotating.
        /// </summary>
        public static DependencyProperty ActualFieldOfViewProperty =
            DependencyProperty.Register("ActualFieldOfView", typeof(FovRectangle), typeof(ViewerControl));

        /// <summary>
        /// Two-way: ZoomMatrixChanged writes it from the matrix angle with suspendRotateAction set,
        /// and only writes made while that flag is clear rotate the viewer.
        /// </summary>
        public static DependencyProperty ViewerRotationProperty =
            DependencyProperty.Register("ViewerRotation", typeof(Angle), typeof(ViewerControl));

        /// <summary>
        /// Null by default; OnPropertyChanged passes a null limit on as null and any other limit in
        /// degrees.
        /// </summary>
        public static DependencyProperty MinRotationLimitProperty =
            DependencyProperty.Register("MinRotationLimit", typeof(Angle), typeof(ViewerControl), new PropertyMetadata(null));

        public static DependencyProperty MaxRotationLimitProperty =
            DependencyProperty.Register("MaxRotationLimit", typeof(Angle), typeof(ViewerControl), new PropertyMetadata(null));

        public static DependencyProperty LinkedWithScanRotationProperty =
            DependencyProperty.Register("LinkedWithScanRotation", typeof(bool), typeof(ViewerControl));

        public static DependencyProperty ProjectDataProperty =
            DependencyProperty.Register("ProjectData", typeof (PerseusProject), typeof (ViewerControl));

        /// <summary>
        /// The same list goes to the drawing layer, tile selector and hit layer; while it is null,
        /// clicks on the display client open no context menu.
        /// </summary>
        public static DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof (IList<ILayer>), typeof (ViewerControl));

        /// <summary>
        /// Forwarded to the drawing layer and the tile selector only; the hit layer does not
        /// receive it.
        /// </summary>
        public static DependencyProperty LayerIgnoreListProperty =
            DependencyProperty.Register("LayerIgnoreList", typeof (IList<ILayer>), typeof (ViewerControl));
        
        public static DependencyProperty ActiveLayerProperty =
            DependencyProperty.Register("ActiveLayer", typeof (ILayer), typeof (ViewerControl));
        
        public static DependencyProperty ImagePyramidProviderProperty =
            DependencyProperty.Register("ImagePyramidProvider", typeof(IImagePyramidProvider), typeof(ViewerControl));

        public static DependencyProperty DataIsDirtyProperty =
            DependencyProperty.Register("DataIsDirty", typeof (bool), typeof (ViewerControl));

        /// <summary>
        /// Its value carries no meaning: any change makes the drawing layer invalidate. WPF reports
        /// a change only when the value differs, so a caller that wants a redraw must set a
        /// different number, for example by incrementing it.
        /// </summary>
        public static DependencyProperty DirtyDataCounterProperty =
            DependencyProperty.Register("DirtyDataCounter", typeof(int), typeof(ViewerControl));

        /// <summary>
        /// Works like DirtyDataCounter: each change to a different value clears the ruler on the
        /// drawing layer.
        /// </summary>
        public static DependencyProperty RulerClearCounterProperty =
            DependencyProperty.Register("RulerClearCounter", typeof (int), typeof (ViewerControl));

        /// <summary>
        /// Each change installs the tool through InstallTool, which swaps the left-button binding
        /// on the drawing layer and the cursor.
        /// </summary>
        public static DependencyProperty CurrentToolProperty =
            DependencyProperty.Register("CurrentTool", typeof (ViewerTool), typeof (ViewerControl));

        /// <summary>
        /// Alignment drawing is enabled on the drawing layer for any mode other than None and
        /// Disabled.
        /// </summary>
        public static DependencyProperty AlignmentModeProperty =
            DependencyProperty.Register("AlignmentMode", typeof (AlignmentMode), typeof (ViewerControl));

        public static DependencyProperty AlignmentPoint1EnabledProperty =
            DependencyProperty.Register("AlignmentPoint1Enabled", typeof(bool), typeof(ViewerControl));

        public static DependencyProperty AlignmentPoint2EnabledProperty =
            DependencyProperty.Register("AlignmentPoint2Enabled", typeof (bool), typeof (ViewerControl));

        public static DependencyProperty AlignmentPoint3EnabledProperty =
            DependencyProperty.Register("AlignmentPoint3Enabled", typeof (bool), typeof (ViewerControl));

        public static DependencyProperty AnimationEnabledProperty =
            DependencyProperty.Register("AnimationEnabled", typeof (bool), typeof (ViewerControl));

        public static DependencyProperty SelectedTileCrosshairEnabledProperty =
            DependencyProperty.Register("SelectedTileCrosshairEnabled", typeof(bool), typeof(ViewerControl));

        /// <summary>
        /// Converted to a System.Drawing colour, alpha included, before reaching the drawing layer.
        /// </summary>
        public static DependencyProperty CursorColorProperty =
            DependencyProperty.Register("CursorColor", typeof (Color), typeof (ViewerControl));

        public static DependencyProperty AlignmentPoint1Property =
            DependencyProperty.Register("AlignmentPoint1", typeof (System.Windows.Point), typeof (ViewerControl));

        public static DependencyProperty AlignmentPoint2Property =
            DependencyProperty.Register("AlignmentPoint2", typeof (System.Windows.Point), typeof (ViewerControl));

        public static DependencyProperty AlignmentPoint3Property =
            DependencyProperty.Register("AlignmentPoint3", typeof (System.Windows.Point), typeof (ViewerControl));

        public static DependencyProperty IgnoreLayerVisibilityProperty =
            DependencyProperty.Register("IgnoreLayerVisibility", typeof (bool), typeof (ViewerControl));

        public static DependencyProperty AreaSelectionProperty =
            DependencyProperty.Register("AreaSelection", typeof(AreaSelectionEventArgs), typeof(ViewerControl));

        /// <summary>
        /// Filled from the hit test layer each time that layer reports changed hits.
        /// </summary>
        public static DependencyProperty HitLayersProperty =
            DependencyProperty.Register("HitLayers", typeof(IList<IVisibleLayer>), typeof(ViewerControl));

        /// <summary>
        /// Defaults to false; offline selection rendering hides annotations on its own drawing
        /// layer whatever this value is.
        /// </summary>
        public static readonly DependencyProperty HideAllAnnotationsProperty =
            DependencyProperty.Register("HideAllAnnotations", typeof(bool), typeof(ViewerControl), new UIPropertyMetadata(false));

        public static DependencyProperty UseWaitCursorProperty =
            DependencyProperty.Register("UseWaitCursor", typeof(bool), typeof(ViewerControl));

        public static DependencyProperty ShowLayerAnnotationsProperty = 
            DependencyProperty.Register("ShowLayerAnnotations", typeof (bool), typeof (ViewerControl));

        /// <summary>
        /// Black background shared by the design-time placeholder label and the display client,
        /// whose BackColor is then copied to the host's WPF background.
        /// </summary>
        private readonly System.Drawing.Color backgroundColor = System.Drawing.Color.Black;

        #region MoveResize

        /// <summary>
        /// When true, MouseNavigation binds the left button to the drawing layer's MoveResize
        /// action.
        /// </summary>
        private bool moveResizeEnabled = true;

        #endregion

        #region Layer Selection

        /// <summary>
        /// Mirrored into the tile selector once it exists; InitializeDisplayClient copies it when
        /// the selector is created.
        /// </summary>
        private bool layerSelectionEnabled = true;

        #endregion

        #region TilesCreation

        private bool tilesCreationEnabled = true;

        #endregion

        #region Tile selection

        /// <summary>
        /// Chooses between one double-click Select binding and the six single-click bindings with
        /// Alt, Ctrl and right-button variants.
        /// </summary>
        private bool tileSelectionDoubleClick = false;

        #endregion

        #region Viewer tool

        /// <summary>
        /// Tool whose bindings are currently in place. ResetControlBindings reads it to undo
        /// exactly those bindings, so it may change only between a reset and a set, as InstallTool
        /// does.
        /// </summary>
        private ViewerTool lastInstalledTool = ViewerTool.MouseNavigation;

        #endregion

        #region Viewer drag

        private ViewerDragData dragData;

        #endregion

        /// <summary>
        /// Starts true, so ViewerRotation changes are not turned into rotations until the first
        /// ZoomMatrixChanged clears it. ZoomMatrixChanged also sets it around its own write so a
        /// matrix-derived angle is not applied back to the pan and zoom layer.
        /// </summary>
        private bool suspendRotateAction = true;

        #region HitTestLayer

        /// <summary>
        /// Added in SetControlBindings and removed in ResetControlBindings, so it sits on the
        /// display client while bindings are in place.
        /// </summary>
        private HitTestLayer hitLayer;

        #endregion

        /// <summary>
        /// Fetched from ServiceContainer at startup and again whenever that property changes; null
        /// without a container, in which case nudging skips the lock service check.
        /// </summary>
        private ILayerLockService layerLockService;

        /// <summary>
        /// In the designer no display client is built; a labelled placeholder with the same
        /// background is shown instead, and all layer fields stay null.
        /// </summary>
        public ViewerControl()
        {
            InitializeComponent();

            if (DesignerProperties.GetIsInDesignMode(this) == false)
            {
                InitializeDisplayClient();
            }
            else
            {
                Label label = new Label();
                label.Content = "DisplayClientControl";
                label.Background = new SolidColorBrush(ColorFromWinFormsColor(backgroundColor));
                label.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                Content = label;
            }
        }

        /// <summary>
        /// Subscribes to the shared mouse hook each time the control is loaded; Unloaded removes
        /// the same handler, so each load and unload pair leaves the subscription count unchanged.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            MouseHookSingleton.MouseHook.MouseWheel += mouseHook_MouseWheel;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // The hook is the program's one instance, so the control stops listening when it
            // leaves the window; otherwise the hook would keep it alive.
            MouseHookSingleton.MouseHook.MouseWheel -= mouseHook_MouseWheel;
        }

        /// <summary>
        /// Recentres and rezooms on CurrentFieldOfView; nothing happens in design mode, where
        /// displayClientControl is null, or when the rectangle equals FovRectangle.Empty.
        /// </summary>
        private void RefreshFieldOfView()
        {
            if (displayClientControl != null)
                if (!CurrentFieldOfView.Equals(FovRectangle.Empty))
                    CenterInView(CurrentFieldOfView);
        }

        // When user scrolls the mouse, find the underlying WPF control, if it's active and windows host does not have focus, pass focuse to windows host
        private void mouseHook_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // When raised off the UI thread, the handler requeues itself on the dispatcher with
            // the same arguments and returns, because PointToScreen and the focus calls below need
            // the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<object, MouseWheelEventArgs>(mouseHook_MouseWheel), sender, e);
                return;
            }
            // Only a visible control, shown on screen as PointToScreen needs, reacts to the wheel.
            if (IsVisible) // temporarly disabling control then still scrolling this control was causing exceptions
            {
                // Control corners in screen pixels; the wheel point is tested inclusively against
                // them, so a point exactly on the edge counts as inside.
                Point deviceOrigin = PointToScreen(new System.Windows.Point(0, 0));
                Point deviceBottomRight = PointToScreen(new System.Windows.Point(ActualWidth, ActualHeight));
                if (e.Point.X >= deviceOrigin.X && e.Point.Y >= deviceOrigin.Y && e.Point.X <= deviceBottomRight.X && e.Point.Y <= deviceBottomRight.Y)
                {
                    Window window = Window.GetWindow(this);
                    // Only an active window reacts, so wheeling over an inactive window does not
                    // move focus.
                    if (window != null && window.IsActive)
                    {
                        UIElement directlyOver = Mouse.DirectlyOver as UIElement;
                        // A null DirectlyOver means no WPF element is under the pointer, as over
                        // the hosted WinForms content; focus is then tabbed into the host, unless
                        // it already has it, so the display client receives the wheel.
                        if (directlyOver == null && !windowsFormsHost.IsFocused)
                            ((System.Windows.Interop.IKeyboardInputSink)windowsFormsHost).TabInto(new TraversalRequest(FocusNavigationDirection.First));
                    }
                }
            }
        }

        /// <summary>
        /// Order matters here: the viewport transform needs the pan and zoom layer, the drawing
        /// layer, tile selector and hit layer need the transform, and SetControlBindings needs all
        /// of them to exist.
        /// </summary>
        private void InitializeDisplayClient()
        {
            displayClientControl = new DisplayClientControl
                                       {
                                           BackColor = backgroundColor,
                                           HoverMouseWheel = true
                                       };

            // Layers are added in the order zoom, drawing, pan and zoom; the tile selector and hit
            // layer are added later by SetControlBindings.
            zoomLayer = new ZoomLayer();
            displayClientControl.Add(zoomLayer);
            displayClientControl.Layout +=
                new System.Windows.Forms.LayoutEventHandler(displayClientControl_Layout);

            panAndZoomLayer =
                new PanAndZoomLayer(zoomLayer, displayClientControl, null)
                    {
                        MinZoom = 2000 // 2000 is needed for correct selection TILESTI-468 
                    };
            // ZoomMatrixChanged keeps ActualFieldOfView, ViewerRotation and the viewport transform
            // in step; the positioning events hide grid lines while the image moves.
            panAndZoomLayer.ZoomMatrixChanged += ZoomMatrixChanged;
            panAndZoomLayer.ImagePositioningStarted += panAndZoomLayer_ImagePositioningStarted;
            panAndZoomLayer.ImagePositioningFinished += panAndZoomLayer_ImagePositioningFinished;

            viewportTransform = new ViewportTransform(panAndZoomLayer.ZoomLayerTransform, panAndZoomLayer);

            drawingLayer =
                new DrawingLayer(
                    windowsFormsHost.Dispatcher, 
                    ServiceContainer,
                    PluginContainer,
                    viewportTransform);

            displayClientControl.Add(drawingLayer);
            displayClientControl.Add(panAndZoomLayer);
            // Wheel and drag are bound once the layer is on the display client.
            panAndZoomLayer.BindMouseWheel();
            panAndZoomLayer.BindMouseDrag();

            drawingLayer.TileSetDrawn += drawingLayer_TileSetDrawn;
            drawingLayer.ResizeTileLayer += drawingLayer_ResizeTileLayer;
            drawingLayer.AreaSelected += drawingLayer_AreaSelected;
            drawingLayer.AnnotationDrawn += drawingLayer_AnnotationDrawn;
            drawingLayer.DragHasStarted += drawingLayer_DragHasStarted;

            tileSelector = new TileSelector(viewportTransform);
            // Copies the current flag, because the LayerSelectionEnabled setter can only reach the
            // tile selector after it exists.
            tileSelector.LayerSelectionEnabled = LayerSelectionEnabled;
            tileSelector.LayerSelected += tileSelector_LayerSelected;

            hitLayer = new HitTestLayer(viewportTransform);
            hitLayer.HitsChangedEvent += hitLayer_HitsChangedEvent;

            CurrentTool = ViewerTool.MouseNavigation;
            // lastInstalledTool is set to match, so SetControlBindings below binds the navigation
            // tool.
            lastInstalledTool = CurrentTool;
            
            SetControlBindings();
            // The property moves away from its false default, so OnPropertyChanged forwards true
            // to panAndZoomLayer, which already exists at this point.
            AnimationEnabled = true;

            displayClientControl.MouseDoubleClick += displayClientControl_MouseDoubleClick;

            displayClientControl.MouseClick += displayClientControl_MouseClick;

            // The WinForms control is created and the host laid out before the initial position is
            // computed from the client's Width and Height.
            displayClientControl.CreateControl();

            windowsFormsHost.Background = new SolidColorBrush(ColorFromWinFormsColor(displayClientControl.BackColor));

            windowsFormsHost.UpdateLayout();
            windowsFormsHost.UpdateWindowPos();

            // Starts at MinZoom with the position set to half the display client's size, e.g.
            // (400, 300) for an 800 by 600 client.
            panAndZoomLayer.SetPositionAndScale(displayClientControl.Width / 2, displayClientControl.Height / 2, panAndZoomLayer.MinZoom, 0);
            displayClientControl.ImageTransform = zoomLayer.Transformation;

            // The display client is attached to the host only after it is fully configured.
            windowsFormsHost.Child = displayClientControl;

            // When ServiceContainer is set later, OnPropertyChanged fetches the lock service
            // again.
            if (ServiceContainer != null)
                layerLockService = ServiceContainer.GetService<ILayerLockService>();
        }
       
        private void drawingLayer_DragHasStarted(object sender, EventArgs e)
        {
        }

        private void displayClientControl_Layout(object sender, System.Windows.Forms.LayoutEventArgs e)
        {
        }

        /// <summary>
        /// Publishes the hit test layer's current hits through the HitLayers dependency property.
        /// </summary>
        private void hitLayer_HitsChangedEvent()
        {
            HitLayers = hitLayer.HitLayers;
        }

        private void panAndZoomLayer_ImagePositioningStarted(object sender, EventArgs e)
        {
            // Grid lines stay hidden while the image is being positioned and return when
            // positioning finishes.
            drawingLayer.IgnoreGridLines = true;
        }

        private void panAndZoomLayer_ImagePositioningFinished(object sender, EventArgs e)
        {
            drawingLayer.IgnoreGridLines = false;
        }

        /// <summary>
        /// Recomputes the visible stage area from the new matrix: the client size becomes a stage
        /// size and the client centre a stage point, which becomes the centre of ActualFieldOfView
        /// in meters.
        /// </summary>
        private void ZoomMatrixChanged(object sender, MediaMatrixEventArgs mediaMatrixEventArgs)
        {
            var controlRect = displayClientControl.ClientRectangle;
            var matrix = mediaMatrixEventArgs.Matrix;

            var stageRect = viewportTransform.ViewToStage(controlRect.Size, matrix);          
            var viewCenter = viewportTransform.ViewToStage(new System.Drawing.Point(controlRect.Left + controlRect.Width / 2, controlRect.Top + controlRect.Height / 2), matrix);
            // With an R value on the stage position the field of view carries that rotation;
            // otherwise it is built without one.
            if (CurrentStagePosition.HasR)
                ActualFieldOfView = new FovRectangle(new PointLength(viewCenter.X, viewCenter.Y, LinearUnit.Meters), stageRect, CurrentStagePosition.R, null);
            else
                ActualFieldOfView = new FovRectangle(new PointLength(viewCenter.X, viewCenter.Y, LinearUnit.Meters), stageRect);

            suspendRotateAction = true;
            ViewerRotation = matrix.GetAngle();
            suspendRotateAction = false;

            // The viewport transform is updated after the properties are set, so handlers of those
            // property changes still see the previous image transform.
            viewportTransform.UpdateImageMediaTransform(matrix);
        }

        private void drawingLayer_TileSetDrawn(object sender, DrawingLayer.TileSetDrawnEventArgs e)
        {
            // Nothing happens without a bound NewTileSetCommand; the drawing layer's args are
            // translated into the view-model type.
            if (NewTileSetCommand != null)
            {
                var newTileSetArgs = new Rendario.Applications.Perseus.ViewModels.TileSetDrawnEventArgs(e.Origin, e.Size, e.Oval);
                NewTileSetCommand.Execute(newTileSetArgs);
            }
        }

        private void drawingLayer_ResizeTileLayer(object sender, DrawingLayer.ResizeTileLayerEventArgs e)
        {
            if (ResizeTileSetCommand != null)
            {
                var args = new Rendario.Applications.Perseus.ViewModels.ResizeTileLayerEventArgs(e.TileLayer, e.TotalFieldSize, e.Left, e.Up);                
                ResizeTileSetCommand.Execute(args);
                // Reports the command's outcome back to the drawing layer; without a command,
                // Success keeps whatever value the drawing layer gave it.
                e.Success = args.Success;
            }
        }

        // called on AreaSelected
        private void drawingLayer_AreaSelected(object sender, Rendario.Applications.Perseus.ViewModels.AreaSelectionEventArgs param)
        {
            // Publishes the selection, stores it as drag data in base units, which raises
            // AreaSelectionMade, and opens the selection context menu. menu_Closed later clears
            // the drag data and the drawing layer selection.
            AreaSelection = param;

            SelectedDragArea = new ViewerDragData(
                param.Location.X,
                param.Location.Y,
                param.Size.Width.ToBase(),
                param.Size.Height.ToBase(),
                param.ViewerRotation.ToBase());

            ContextMenu menu = this.Resources["selectionContextMenu"] as ContextMenu;
            menu.DataContext = DataContext; // Prism DataContext is not propsagating up in hierarchy, so we manually coppy DataContext to this menu
            menu.IsOpen = true;
            // Subscribed on each selection; menu_Closed removes it again, so handlers do not pile
            // up across selections.
            menu.Closed += menu_Closed;                                                
        }

        private void drawingLayer_AnnotationDrawn(object sender, DrawingLayer.AnnotationDrawnEventArgs e)
        {
            if (NewAnnotationCommand != null)
            {
                var newAnnotationArgs = new Rendario.Applications.Perseus.ViewModels.AnnotationDrawnEventArgs(e.Origin, e.Size);
                NewAnnotationCommand.Execute(newAnnotationArgs);
            }
        }

        private void menu_Closed(object sender, RoutedEventArgs e)
        {
            // Setting null raises AreaSelectionMade a second time, now with no drag data.
            SelectedDragArea = null;
            ((ContextMenu)sender).Closed -= menu_Closed;
            drawingLayer.UnSelectDrawingLayer();
        }

        // ViewerControl double click always passe to tileSelector
        private void displayClientControl_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // The tile selector is told about every double click, whether or not a command is
            // bound.
            tileSelector.DoubleClicked();

            if (DoubleClickCommand != null)
            {
                var pos = viewportTransform.ViewToStage(e.Location);
                DoubleClickCommand.Execute(pos);
            }
        }

        // ViewerControl single click always passe to tileSelector
        private void displayClientControl_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (Data == null)
                return;

            Rendario.Types.PointD pos = viewportTransform.ViewToStage(e.Location);
            // The menu opens only for a right click without Shift, when the host has a context
            // menu and context menus are enabled on this control. The stage point is converted
            // before the menu opens and written into tagged items after.
            if (e.Button == System.Windows.Forms.MouseButtons.Right && !ShiftPressed && windowsFormsHost.ContextMenu != null && (bool)this.GetValue(ContextMenuService.IsEnabledProperty))
            {
                windowsFormsHost.ContextMenu.PlacementTarget = windowsFormsHost;
                windowsFormsHost.ContextMenu.IsOpen = true;

                foreach (var menuItemObject in windowsFormsHost.ContextMenu.Items)
                {
                    if (menuItemObject is System.Windows.Controls.MenuItem)
                        PopulateStageParameters(menuItemObject as System.Windows.Controls.MenuItem, pos);
                }
            }
        }

        private void tileSelector_LayerSelected(object sender, ItemSelectArgs e)
        {
            if (SelectLayerCommand != null)
            {                
                // Ctrl is read from the live keyboard state, not from the click event.
                SelectLayerCommand.Execute(new ItemSelectArgs(e.SelectedItem, true, this.CtrlPressed, true, false));
            }
        }

        /// <summary>
        /// Either Ctrl key counts; the value is the keyboard state at the moment it is read.
        /// </summary>
        private bool CtrlPressed
        {
            get
            {
                return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            }
        }

        private bool ShiftPressed
        {
            get
            {
                return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            }
        }

        /// <summary>
        /// Walks the menu tree recursively. Tagged items get the stage point written into the first
        /// two semicolon-separated fields of their string CommandParameter, and any further fields
        /// are kept, e.g. "0;0;left" with the mouse at (12.5, 3) becomes "12.5;3;left".
        /// </summary>
        private void PopulateStageParameters(System.Windows.Controls.MenuItem menuItem, Rendario.Types.PointD mousePos)
        {


            if (menuItem.Tag != null && menuItem.Tag.Equals("NeedsStageLocationParam"))
            {
                string param = (string)menuItem.CommandParameter;
                string[] splittedParams;
                // An empty parameter, or one with fewer than two fields, is replaced by two empty
                // slots, so "abc" becomes just "12.5;3" for the same point and the original text
                // is dropped.
                if (String.IsNullOrEmpty(param))
                    splittedParams = new string[2];
                else
                {
                    splittedParams = param.Split(';');
                    if (splittedParams.Length < 2)
                        splittedParams = new string[2];
                }

                // The coordinates are formatted with ToString, so the current culture's number
                // format applies.
                splittedParams[0] = mousePos.X.ToString();
                splittedParams[1] = mousePos.Y.ToString();
                param = string.Join(";", splittedParams);

                menuItem.CommandParameter = param;
            }
            // Children are visited whether or not the parent item was tagged.
            foreach (var menuItemObject in menuItem.Items)
            {
                if (menuItemObject is System.Windows.Controls.MenuItem)
                    PopulateStageParameters(menuItemObject as System.Windows.Controls.MenuItem, mousePos);
            }
            
        }


        #region ColorUtils

        private static System.Windows.Media.Color ColorFromWinFormsColor(System.Drawing.Color color)
        {
            // All four channels, alpha included, are copied unchanged.
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        private static System.Drawing.Color ColorToWinFormsColor(System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        #endregion

        #region Layout manipulation

        /// <summary>
        /// Fits bounds into the view and centres them. When called off the UI thread it requeues
        /// itself and returns at once, so the view changes later.
        /// </summary>
        public void CenterInView(FovRectangle bounds)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new CenterInViewDelegate(CenterInView), bounds);
                return;
            }

            // The layout is updated first so the display client's size is current; when either
            // dimension is 10 pixels or less, nothing is done.
            UpdateLayout();
            if (displayClientControl.Width > 10 && displayClientControl.Height > 10)
            {
                // Bounds are rotated into the current stage frame and divided by ScaleUpFactor
                // before being compared with the viewer size.
                FovRectangle rect = FovRectangle.FromPointMeters(viewportTransform.RotateToCurrentStage(bounds));
                rect.X /= ViewportTransform.ScaleUpFactor;
                rect.Y /= ViewportTransform.ScaleUpFactor;
                rect.Height /= ViewportTransform.ScaleUpFactor;
                rect.Width /= ViewportTransform.ScaleUpFactor;

                SizeLength viewerSize =
                    viewportTransform.ViewToStage(new System.Drawing.Size(displayClientControl.Width, displayClientControl.Height), viewportTransform.ImageTransform);

                // Coverage is how many times the bounds fit into the visible area on each axis,
                // and the smaller value wins so all of the bounds stay visible. E.g. widths 2 and
                // 1 give 2, heights 1.5 and 1 give 1.5, so the scale is multiplied by 1.5.
                double boundsCoverage = viewerSize.Width/rect.Width.ToRendarioType();
                double boundsCoverageHeight = viewerSize.Height/rect.Height.ToRendarioType();

                if (boundsCoverageHeight < boundsCoverage)
                    boundsCoverage = boundsCoverageHeight;

                double newScale = boundsCoverage * panAndZoomLayer.GetScale();

                // Only the scale is passed here, with null position arguments; the centring below
                // is computed against the new scale.
                panAndZoomLayer.SetPositionAndScale(null, null, newScale, null);
                var pointOnViewport =
                    viewportTransform.StageToView(bounds.GetCenterAsPointLength());
                var stageOrigin = viewportTransform.StageToView(new Point(0, 0));

                // The bounds centre's distance from the stage origin in view pixels is subtracted
                // from half the client size. E.g. an 800-wide client with the centre 300 pixels
                // right of the origin gives 400 - 300 = 100.
                panAndZoomLayer.SetPositionAndScale(
                    displayClientControl.Width / 2 - (pointOnViewport.X - stageOrigin.X),
                    displayClientControl.Height / 2 - (pointOnViewport.Y - stageOrigin.Y),
                null,
                null);
            }
        }

        /// <summary>
        /// The same centring step as CenterInView, without the size guard or the scale change; it
        /// also requeues itself on the UI dispatcher when needed.
        /// </summary>
        private void CenterInViewNoZoom(FovRectangle bounds)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new CenterInViewDelegate(CenterInViewNoZoom), bounds);
                return;
            }

            UpdateLayout();

            var pointOnViewport =
                viewportTransform.StageToView(bounds.GetCenterAsPointLength());

            var stageOrigin = viewportTransform.StageToView(new Point(0, 0));

            panAndZoomLayer.SetPositionAndScale(
            displayClientControl.Width / 2 - (pointOnViewport.X - stageOrigin.X),
            displayClientControl.Height / 2 - (pointOnViewport.Y - stageOrigin.Y),
            null,
            null);
        }

        public void RotateViewer(Angle angle)
        {
            // A null angle is ignored; otherwise its value in degrees is applied.
            if (angle != null)
                RotateViewer((float)angle.GetValue(AngleUnit.Degrees));
        }

        public void RotateViewer(float angle)
        {
            // The field of view is captured before rotating, and its centre is put back in the
            // middle afterwards so the same stage point stays central; an empty rectangle skips
            // the recentring.
            FovRectangle rect = ActualFieldOfView; // bounds of the current view
            panAndZoomLayer.RotateTo(angle);

            if (!rect.IsEmpty)
                CenterInViewNoZoom(rect);
        }
        #endregion

        #region Viewer Manipulation API

        /// <summary>
        /// The old bindings are removed while the field still holds the old value, then rebound
        /// with the new one; ResetControlBindings reads this flag, so swapping that order would
        /// leave the previous MoveResize binding in place.
        /// </summary>
        public bool MoveResizeEnabled
        {
            set
            {
                if (moveResizeEnabled != value)
                {
                    if (DesignerProperties.GetIsInDesignMode(this) == false)
                        ResetControlBindings();
                    moveResizeEnabled = value;
                    if (DesignerProperties.GetIsInDesignMode(this) == false)
                        SetControlBindings();
                }
            }
            get { return moveResizeEnabled; }
        }

        /// <summary>
        /// Also pushed into the tile selector when it exists; in design mode only the fields
        /// change.
        /// </summary>
        public bool LayerSelectionEnabled
        {
            set
            {
                if (layerSelectionEnabled != value)
                {
                    if (DesignerProperties.GetIsInDesignMode(this) == false)
                        ResetControlBindings();
                    layerSelectionEnabled = value;
                    if (tileSelector != null)
                        tileSelector.LayerSelectionEnabled = value;
                    if (DesignerProperties.GetIsInDesignMode(this) == false)
                        SetControlBindings();
                }
            }
            get { return layerSelectionEnabled; }
        }

        /// <summary>
        /// ResetControlBindings must see the old value to unbind the matching set of tile selector
        /// actions, hence the update between reset and set.
        /// </summary>
        public bool TileSelectionDoubleClick
        {
            set
            {
                if (tileSelectionDoubleClick != value)
                {
                    if (DesignerProperties.GetIsInDesignMode(this) == false)
                        ResetControlBindings();
                    tileSelectionDoubleClick = value;
                    if (DesignerProperties.GetIsInDesignMode(this) == false)
                        SetControlBindings();
                }
            }
            get { return tileSelectionDoubleClick; }
        }

        /// <summary>
        /// Rebinds on change in the same way as the other flags.
        /// </summary>
        public bool TilesCreationEnabled
        {
            set
            {
                if (tilesCreationEnabled != value)
                {
                    if (DesignerProperties.GetIsInDesignMode(this) == false)
                        ResetControlBindings();
                    tilesCreationEnabled = value;
                    if (DesignerProperties.GetIsInDesignMode(this) == false)
                        SetControlBindings();
                }
            }
            get { return tilesCreationEnabled; }
        }

        /// <summary>
        /// Unbinds the previous tool, sets the cursor (a cross only for SelectionTool), records the
        /// new tool and binds it; a tool outside the supported set throws NotSupportedException
        /// from SetControlBindings.
        /// </summary>
        private void InstallTool(ViewerTool tool)
        {
            ResetControlBindings();

            if (tool == ViewerTool.SelectionTool)
            {
                displayClientControl.Cursor = System.Windows.Forms.Cursors.Cross;
            }
            else
            {
                displayClientControl.Cursor = System.Windows.Forms.Cursors.Default;
            }

            lastInstalledTool = tool;

            SetControlBindings();
        }

        /// <summary>
        /// What the left button draws with each drawing tool.
        /// </summary>
        private static readonly Dictionary<ViewerTool, DrawingLayerMouseAction> DrawActions = new Dictionary<ViewerTool, DrawingLayerMouseAction>
        {
            { ViewerTool.SelectionTool, DrawingLayerMouseAction.Draw },
            { ViewerTool.OvalSelectionTool, DrawingLayerMouseAction.CreateTileOval },
            { ViewerTool.RulerTool, DrawingLayerMouseAction.DrawRuler },
            { ViewerTool.AnnotationTool, DrawingLayerMouseAction.CreateAnnotation }
        };

        /// <summary>
        /// Mirrors SetControlBindings action by action. Both read TileSelectionDoubleClick,
        /// MoveResizeEnabled and lastInstalledTool, so these must still hold the values that were
        /// in force when the bindings were set.
        /// </summary>
        private void ResetControlBindings()
        {
            if (hitLayer != null)
                displayClientControl.Remove(hitLayer);

            // The double-click layout binds only Select; the single-click layout binds six
            // actions, and all six are removed here.
            if (TileSelectionDoubleClick)
            {
                if (tileSelector != null)
                {
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectorMouseAction.Select);
                    displayClientControl.Remove(tileSelector);
                }
            }
            else
            {
                if (tileSelector != null)
                {
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectorMouseAction.NudgeLeft);
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectorMouseAction.NudgeUp);
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectorMouseAction.Select);
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectorMouseAction.NudgeHitCrossLeft);
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectorMouseAction.NudgeHitCrossUp);
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectorMouseAction.SelectHitCross);
                    displayClientControl.Remove(tileSelector);
                }
            }

            // The tool's left-button action is unbound; with MoveResizeEnabled off,
            // MouseNavigation has nothing bound to remove.
            switch (lastInstalledTool)
            {
                case ViewerTool.MouseNavigation:
                    if (MoveResizeEnabled)
                    {
                        displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayerMouseAction.MoveResize);                       
                    }
                    break;
                case ViewerTool.SelectionTool:
                case ViewerTool.OvalSelectionTool:
                case ViewerTool.RulerTool:
                case ViewerTool.AnnotationTool:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawActions[lastInstalledTool]);
                    break;
                default:
                    // Only MouseNavigation and the drawing tools have bindings; any other tool
                    // value throws here and in SetControlBindings.
                    throw new NotSupportedException("Given ViewerTool not supported: " + lastInstalledTool);
            }
        }

        /// <summary>
        /// Adds the hit test layer, binds the tool's left-button action, then adds the tile
        /// selector with its bindings.
        /// </summary>
        private void SetControlBindings()
        {
            if (hitLayer != null)
                displayClientControl.Add(hitLayer);

            switch (lastInstalledTool)
            {
                case ViewerTool.MouseNavigation:
                    if (MoveResizeEnabled)
                    {
                        displayClientControl.BindMouse(drawingLayer, (int)DrawingLayerMouseAction.MoveResize, MouseButtons.Left);
                    }
                    break;
                case ViewerTool.SelectionTool:
                case ViewerTool.OvalSelectionTool:
                case ViewerTool.RulerTool:
                case ViewerTool.AnnotationTool:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawActions[lastInstalledTool], MouseButtons.Left);
                    break;
                default:
                    throw new NotSupportedException("Given ViewerTool not supported: " + lastInstalledTool);
            }

            if (TileSelectionDoubleClick)
            {
                if (tileSelector != null)
                {
                    displayClientControl.Add(tileSelector);
                    // In double-click mode, Select fires only on a left double click.
                    displayClientControl.BindMouse(tileSelector, (int)TileSelectorMouseAction.Select, MouseButtons.Left | MouseButtons.Double);
                }
            }
            else
            {
                if (tileSelector != null)
                {
                    // The left button nudges with Alt or Ctrl and selects without a modifier; the
                    // right button does the same for the hit cross.
                    displayClientControl.Add(tileSelector);
                    // control buttons 
                    displayClientControl.BindMouse(tileSelector, (int)TileSelectorMouseAction.NudgeLeft, MouseButtons.Left, MouseModifiers.Alt);
                    displayClientControl.BindMouse(tileSelector, (int)TileSelectorMouseAction.NudgeUp, MouseButtons.Left, MouseModifiers.Ctrl);
                    displayClientControl.BindMouse(tileSelector, (int)TileSelectorMouseAction.Select, MouseButtons.Left);
                    displayClientControl.BindMouse(tileSelector, (int)TileSelectorMouseAction.NudgeHitCrossLeft, MouseButtons.Right, MouseModifiers.Alt);
                    displayClientControl.BindMouse(tileSelector, (int)TileSelectorMouseAction.NudgeHitCrossUp, MouseButtons.Right, MouseModifiers.Ctrl);
                    displayClientControl.BindMouse(tileSelector, (int)TileSelectorMouseAction.SelectHitCross, MouseButtons.Right);

                }
            }

        }
        #endregion

        public IServiceContainer ServiceContainer
        {
            get { return (IServiceContainer)GetValue(ServiceContainerProperty); }
            set { SetValue(ServiceContainerProperty, value); }
        }

        public IPluginContainer PluginContainer
        {
            get { return (IPluginContainer)GetValue(PluginContainerProperty); }
            set { SetValue(PluginContainerProperty, value); }
        }


        public ICommand DeleteCommand
        {
            get { return (ICommand) GetValue(DeleteCommandProperty); }
            set { SetValue(DeleteCommandProperty, value); }
        }

        public ICommand DoubleClickCommand
        {
            get { return (ICommand) GetValue(DoubleClickCommandProperty); }
            set { SetValue(DoubleClickCommandProperty, value); }
        }
        public ICommand NewTileSetCommand
        {
            get { return (ICommand) GetValue(NewTileSetCommandProperty); }
            set { SetValue(NewTileSetCommandProperty, value); }
        }
        
        public ICommand ResizeTileSetCommand
        {
            get { return (ICommand) GetValue(ResizeTileSetCommandProperty); }
            set { SetValue(ResizeTileSetCommandProperty, value); }
        }

        public ICommand NewAnnotationCommand
        {
            get { return (ICommand) GetValue(NewAnnotationCommandProperty); }
            set { SetValue(NewAnnotationCommandProperty, value); }
        }

        public ICommand AreaSelectedCommand
        {
            get { return (ICommand)GetValue(AreaSelectedCommandProperty); }
            set { SetValue(AreaSelectedCommandProperty, value); }
        }

        public ICommand SelectLayerCommand
        {
            get { return (ICommand)GetValue(SelectLayerCommandProperty); }
            set { SetValue(SelectLayerCommandProperty, value); }
        }


        public Length StageDiameter
        {
            get { return (Length) GetValue(StageDiameterProperty); }
            set { SetValue(StageDiameterProperty, value); }
        }

        public Limits<Position>? StageLimits
        {
            get { return (Limits<Position>?) GetValue(StageLimitsProperty); }
            set { SetValue(StageLimitsProperty, value); }
        }
        
        public Position CurrentStagePosition
        {
            get { return (Position) GetValue(CurrentStagePositionProperty); }
            set { SetValue(CurrentStagePositionProperty, value); }
        }

        public FovRectangle MicroscopeFieldOfView
        {
            get { return (FovRectangle)GetValue(MicroscopeFieldOfViewProperty); }
            set { SetValue(MicroscopeFieldOfViewProperty, value); }
        }

        public FovRectangle CurrentFieldOfView
        {
            get { return (FovRectangle) GetValue(CurrentFieldOfViewProperty); }
            set { SetValue(CurrentFieldOfViewProperty, value); }
        }

        public FovRectangle ActualFieldOfView
        {
            get { return (FovRectangle)GetValue(ActualFieldOfViewProperty); }
            set { SetValue(ActualFieldOfViewProperty, value); }
        }

        public Angle ViewerRotation
        {
            get { return (Angle) GetValue(ViewerRotationProperty); }
            set { SetValue(ViewerRotationProperty, value); }
        }
        
        public Angle MinRotationLimit
        {
            get { return (Angle) GetValue(MinRotationLimitProperty); }
            set { SetValue(MinRotationLimitProperty, value); }
        }
        
        public Angle MaxRotationLimit
        {
            get { return (Angle) GetValue(MaxRotationLimitProperty); }
            set { SetValue(MaxRotationLimitProperty, value); }
        }

        public bool LinkedWithScanRotation
        {
            get { return (bool) GetValue(LinkedWithScanRotationProperty); }
            set { SetValue(LinkedWithScanRotationProperty, value); }
        }

        public PerseusProject ProjectData
        {
            get { return (PerseusProject) GetValue(ProjectDataProperty); }
            set { SetValue(ProjectDataProperty, value); }
        }
        public IList<ILayer> Data
        {
            get { return (IList<ILayer>) GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public IList<ILayer> LayerIgnoreList
        {
            get { return (IList<ILayer>) GetValue(LayerIgnoreListProperty); }
            set { SetValue(LayerIgnoreListProperty, value); }
        }

        public ILayer ActiveLayer
        {
            get { return (ILayer) GetValue(ActiveLayerProperty); }
            set { SetValue(ActiveLayerProperty, value); }
        }
        
        public IImagePyramidProvider ImagePyramidProvider
        {
            get { return (IImagePyramidProvider)GetValue(ImagePyramidProviderProperty); }
            set { SetValue(ImagePyramidProviderProperty, value); }
        }


        public bool DataIsDirty
        {
            get { return (bool) GetValue(DataIsDirtyProperty); }
            set { SetValue(DataIsDirtyProperty, value); }
        }

        public int DirtyDataCounter
        {
            get { return (int) GetValue(DirtyDataCounterProperty); }
            set { SetValue(DirtyDataCounterProperty, value); }
        }

        public int RulerClearCounter
        {
            get { return (int) GetValue(RulerClearCounterProperty); }
            set { SetValue(RulerClearCounterProperty, value); }
        }

        public ViewerTool CurrentTool
        {
            get { return (ViewerTool) GetValue(CurrentToolProperty); }
            set { SetValue(CurrentToolProperty, value); }
        }

        public AlignmentMode AlignmentMode
        {
            get { return (AlignmentMode) GetValue(AlignmentModeProperty); }
            set { SetValue(AlignmentModeProperty, value); }
        }

        public bool AlignmentPoint1Enabled
        {
            get { return (bool) GetValue(AlignmentPoint1EnabledProperty); }
            set { SetValue(AlignmentPoint1EnabledProperty, value); }
        }

        public bool AlignmentPoint2Enabled
        {
            get { return (bool) GetValue(AlignmentPoint2EnabledProperty); }
            set { SetValue(AlignmentPoint2EnabledProperty, value); }
        }

        public bool AlignmentPoint3Enabled
        {
            get { return (bool) GetValue(AlignmentPoint3EnabledProperty); }
            set { SetValue(AlignmentPoint3EnabledProperty, value); }
        }

        public bool AnimationEnabled
        {
            get { return (bool) GetValue(AnimationEnabledProperty); }
            set { SetValue(AnimationEnabledProperty, value); }
        }

        public bool SelectedTileCrosshairEnabled
        {
            get { return (bool) GetValue(SelectedTileCrosshairEnabledProperty); }
            set { SetValue(SelectedTileCrosshairEnabledProperty, value); }
        }

        public Color CursorColor
        {
            get { return (Color) GetValue(CursorColorProperty); }
            set { SetValue(CursorColorProperty, value); }
        }

        public Point AlignmentPoint1
        {
            get { return (Point) GetValue(AlignmentPoint1Property); }
            set { SetValue(AlignmentPoint1Property, value); }
        }

        public Point AlignmentPoint2
        {
            get { return (Point) GetValue(AlignmentPoint2Property); }
            set { SetValue(AlignmentPoint2Property, value); }
        }

        public Point AlignmentPoint3
        {
            get { return (Point) GetValue(AlignmentPoint3Property); }
            set { SetValue(AlignmentPoint3Property, value); }
        }

        public bool IgnoreLayerVisibility
        {
            get { return (bool) GetValue(IgnoreLayerVisibilityProperty); }
            set { SetValue(IgnoreLayerVisibilityProperty, value); }
        }

        public AreaSelectionEventArgs AreaSelection
        {
            get { return (AreaSelectionEventArgs)GetValue(AreaSelectionProperty); }
            set { SetValue(AreaSelectionProperty, value); }
        }

        public IList<IVisibleLayer> HitLayers
        {
            get { return (IList<IVisibleLayer>) GetValue(HitLayersProperty); }
            set { SetValue(HitLayersProperty, value); }
        }

        public bool HideAllAnnotations
        {
            get { return (bool) GetValue(HideAllAnnotationsProperty); }
            set { SetValue(HideAllAnnotationsProperty, value); }
        }

        public bool UseWaitCursor
        {
            get { return (bool) GetValue(UseWaitCursorProperty); }
            set { SetValue(UseWaitCursorProperty, value); }
        }

        public bool ShowLayerAnnotations
        {
            get { return (bool) GetValue(ShowLayerAnnotationsProperty); }
            set { SetValue(ShowLayerAnnotationsProperty, value); }
        }

        /// <summary>
        /// Relays each property change to the layer or action it concerns.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // The layers are never created in design mode, so every branch below would dereference
            // null there.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            if (e.Property.Equals(AlignmentModeProperty))
            {
                drawingLayer.AlignmentModeEnabled = AlignmentMode != Perseus.ViewModels.AlignmentMode.None && AlignmentMode != Perseus.ViewModels.AlignmentMode.Disabled;
            }

            else if (e.Property.Equals(SelectedTileCrosshairEnabledProperty))
            {
                drawingLayer.SelectedTileCrosshairEnabled = SelectedTileCrosshairEnabled;
            }

            else if (e.Property.Equals(StageDiameterProperty))
            {                
                drawingLayer.StageDiameter = StageDiameter;
            }

            else if (e.Property.Equals(StageLimitsProperty))
            {
                drawingLayer.StageLimits = StageLimits;
            }

            else if (e.Property.Equals(CurrentStagePositionProperty))
            {
                drawingLayer.CurrentStagePosition = CurrentStagePosition;
            }

            else if (e.Property.Equals(MicroscopeFieldOfViewProperty))
            {
                // The microscope field of view feeds the drawing layer's CurrentFieldOfView, while
                // this control's own CurrentFieldOfView is handled further down and moves the
                // view.
                drawingLayer.CurrentFieldOfView = MicroscopeFieldOfView;
            }

            else if (e.Property.Equals(DataProperty))
            {
                drawingLayer.Data = Data;
                tileSelector.AllLayers = Data;
                hitLayer.AllLayers = Data;
            }

            else if (e.Property.Equals(LayerIgnoreListProperty))
            {
                drawingLayer.LayerIgnoreList = LayerIgnoreList;
                tileSelector.IgnoredLayers = LayerIgnoreList;
            }
            
            else if (e.Property.Equals(ProjectDataProperty))
            {
                drawingLayer.ProjectData = ProjectData;
            }
            
            else if (e.Property.Equals(ActiveLayerProperty))
            {
                // The tile selector gets the layer only when it is a TileLayer, otherwise null;
                // the drawing layer gets it whatever its type.
                tileSelector.ActiveTileLayer = ActiveLayer as Rendario.Applications.Perseus.Project.TileLayer;
                drawingLayer.ActiveLayer = ActiveLayer;
            }
            
            else if (e.Property.Equals(ImagePyramidProviderProperty))
            {
                drawingLayer.ImagePyramidProvider = ImagePyramidProvider;
            }

            else if (e.Property.Equals(DataIsDirtyProperty))
            {

            }

            else if (e.Property.Equals(DirtyDataCounterProperty))
            {
                drawingLayer.Invalidate();
            }

            else if (e.Property.Equals(UseWaitCursorProperty))
            {
                drawingLayer.UseWaitCursor = UseWaitCursor;
            }

            else if (e.Property.Equals(CurrentToolProperty))
            {
                InstallTool(CurrentTool);
            }
            
            else if (e.Property.Equals(ShowLayerAnnotationsProperty))
            {
                drawingLayer.ShowLayerAnnotations = ShowLayerAnnotations;
            }

            else if (e.Property.Equals(RulerClearCounterProperty))
            {
                drawingLayer.ClearRuler();
            }

            else if (e.Property.Equals(AnimationEnabledProperty))
            {
                panAndZoomLayer.AnimationEnabled = AnimationEnabled;
            }
            
            else if (e.Property.Equals(CursorColorProperty))
            {
                drawingLayer.CursorColor = ColorToWinFormsColor(CursorColor);
            }

            else if (e.Property.Equals(AlignmentPoint1Property))
            {
                drawingLayer.AlignmentPoint1 = AlignmentPoint1;
            }

            else if (e.Property.Equals(AlignmentPoint2Property))
            {
                drawingLayer.AlignmentPoint2 = AlignmentPoint2;
            }

            else if (e.Property.Equals(AlignmentPoint3Property))
            {
                drawingLayer.AlignmentPoint3 = AlignmentPoint3;
            }

            else if (e.Property.Equals(AlignmentPoint1EnabledProperty))
            {
                drawingLayer.AlignmentPoint1Enabled = AlignmentPoint1Enabled;
            }

            else if (e.Property.Equals(AlignmentPoint2EnabledProperty))
            {
                drawingLayer.AlignmentPoint2Enabled = AlignmentPoint2Enabled;
            }

            else if (e.Property.Equals(AlignmentPoint3EnabledProperty))
            {
                drawingLayer.AlignmentPoint3Enabled = AlignmentPoint3Enabled;
            }

            else if (e.Property.Equals(CurrentFieldOfViewProperty))
            {
                // Setting CurrentFieldOfView recentres and rezooms on it unless it is empty.
                RefreshFieldOfView();
            }

            else if (e.Property.Equals(IgnoreLayerVisibilityProperty))
            {
                drawingLayer.IgnoreLayerVisibility = IgnoreLayerVisibility;
            }

            else if (e.Property.Equals(HideAllAnnotationsProperty))
            {
                drawingLayer.HideAllAnnotations = HideAllAnnotations;
            }

            else if (e.Property.Equals(ViewerRotationProperty))
            {
                if (!suspendRotateAction)
                    RotateViewer(ViewerRotation);
            }

            else if (e.Property.Equals(ServiceContainerProperty))
            {
                // The lock service is refreshed along with the container and becomes null when the
                // container is cleared.
                if (ServiceContainer != null)
                    layerLockService = ServiceContainer.GetService<ILayerLockService>();
                else
                    layerLockService = null;
                drawingLayer.ServiceContainer = ServiceContainer;
            }

            else if (e.Property.Equals(PluginContainerProperty))
            {
                drawingLayer.PluginContainer = PluginContainer;
            }

            else if (e.Property.Equals(ViewerControl.MinRotationLimitProperty))
            {
                // A null limit is passed as null and any other limit in degrees, e.g. an Angle of
                // pi/2 radians becomes 90.
                panAndZoomLayer.MinRotation = MinRotationLimit == null ? (float?)null : (float)MinRotationLimit.GetValue(AngleUnit.Degrees);
            }

            else if (e.Property.Equals(ViewerControl.MaxRotationLimitProperty))
            {
                panAndZoomLayer.MaxRotation = MaxRotationLimit == null ? (float?)null : (float)MaxRotationLimit.GetValue(AngleUnit.Degrees);
            }

            else if (e.Property.Equals(ViewerControl.LinkedWithScanRotationProperty))
            {
                drawingLayer.LinkedLinkedWithScanRotation = LinkedWithScanRotation;
            }

        }

        /// <summary>
        /// Handles Key events over the WindowsFormsHost. Builds RENDARIO Viewer compability for standalone mode.
        /// </summary>
        private void windowsFormsHost_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Arrow keys and keypad 4, 6, 8 and 2 nudge the active tile layer, and Delete deletes
            // the active layer; only these keys mark the event handled.
            double dx = 0;
            double dy = 0;
            bool delete = false;
            bool eventHandlerConsumed = false;
            switch (e.Key)
            {
                case System.Windows.Input.Key.Left:
                case System.Windows.Input.Key.NumPad4:
                    dx = -1;
                    eventHandlerConsumed = true;
                    break;

                case System.Windows.Input.Key.Right:
                case System.Windows.Input.Key.NumPad6:
                    dx = 1;
                    eventHandlerConsumed = true;
                    break;

                case System.Windows.Input.Key.Up:
                case System.Windows.Input.Key.NumPad8:
                    // Up is +1 and Down -1, so positive dy points upwards before the rotation
                    // below.
                    dy = 1;
                    eventHandlerConsumed = true;
                    break;

                case System.Windows.Input.Key.Down:
                case System.Windows.Input.Key.NumPad2:
                    dy = -1;
                    eventHandlerConsumed = true;
                    break;

                case System.Windows.Input.Key.Delete:
                    delete = true;
                    eventHandlerConsumed = true;
                    break;

                // These keypad keys leave eventHandlerConsumed false, so they reach the return
                // below and the event stays unhandled.
                case System.Windows.Input.Key.NumPad7:
                case System.Windows.Input.Key.NumPad9:
                case System.Windows.Input.Key.NumPad1:
                case System.Windows.Input.Key.NumPad3:
                case System.Windows.Input.Key.NumPad5:
                    break;
            }

            if (eventHandlerConsumed)
                e.Handled = true;
            else
                return;

            if (delete)
            {
                // Delete acts only on tile or annotation layers and passes a null parameter.
                if ((ActiveLayer is TileLayer || ActiveLayer is AnnotationLayer) && DeleteCommand != null)
                    DeleteCommand.Execute(null);
            }
            else if (dx != 0 || dy != 0)
            {
                var tile = ActiveLayer as TileLayer;
                // Nudging needs a visible tile layer with opacity above zero, no acquired tiles,
                // and the ability to move or resize.
                if (tile == null || !ActiveLayer.Visible || ActiveLayer.Opacity <= 0 || tile.HasAcquiredTiles)
                    return;

                if (!(tile.CanResize || tile.CanMove))
                    return;

                // Nudging is refused when either lock source reports the layer locked; the pyramid
                // provider and the lock service are both consulted where they are set, and
                // layerLockService is only set when a ServiceContainer was present.
                if ((ImagePyramidProvider != null && ImagePyramidProvider.IsLocked(ActiveLayer.Guid)) || (layerLockService != null && layerLockService[ActiveLayer.Guid].IsLocked))
                    return;

                // The step shrinks as the view zooms in: at scale 4, fast is 10 / 4 = 2.5 and
                // slow, with Shift alone, 1 / 4 = 0.25. Shift combined with another modifier
                // counts as fast.
                var scale = viewportTransform.GetCurrentScale();
                double shift;
                if (ModifierKeys.Shift != e.KeyboardDevice.Modifiers)
                    shift = fastMove/scale;
                else
                    shift = slowMove/scale;

                var wpfScaledPosition = new System.Windows.Point(dx*shift, dy*shift);
                Matrix rotate = Matrix.Identity;
                
                //add viweR then stageR and then substract layer R 
                rotate.Rotate(ViewerRotation.GetValue(AngleUnit.Degrees) + viewportTransform.StageR.GetValue(AngleUnit.Degrees) - tile.Origin.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees));
                // E.g. a total of 90 degrees turns the Right step (s, 0) into (0, s).
                wpfScaledPosition = rotate.Transform(wpfScaledPosition);
                // The shifted origin is assigned back to the layer, and the drawing layer is
                // refreshed to show it.
                Position p = tile.Origin;
                p.X += new Rendario.Common.Quantities.Length(wpfScaledPosition.X);
                p.Y += new Rendario.Common.Quantities.Length(wpfScaledPosition.Y);

                tile.Origin = p;
                drawingLayer.Refresh();
            }
        }

        /// <summary>
        /// Renders the live drawing layer into a new bitmap that the caller owns and must dispose.
        /// </summary>
        public System.Drawing.Bitmap TakeScreenshot()
        {
            int width = (int)Math.Round(windowsFormsHost.ActualWidth);
            int height = (int)Math.Round(windowsFormsHost.ActualHeight);

            System.Drawing.Bitmap mapProbe = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // The host size in device-independent units is scaled by the resolution a new bitmap
            // reports, divided by 96, e.g. 800 units at 144 dpi gives 1200 pixels.
            width = (int)(width * mapProbe.HorizontalResolution / 96.0f);
            height = (int)(height * mapProbe.VerticalResolution / 96.0f);
            mapProbe.Dispose();

            System.Drawing.Bitmap map = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(map);
            g.Clear(System.Drawing.Color.Black);
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, width, height);
            // Only the drawing layer is rendered, onto black.
            drawingLayer.Draw(null, g, rect, rect);
            g.Dispose();
            return map;
        }

        /// <summary>
        /// Renders a stage area into a bitmap of targetSize through a temporary offline drawing
        /// layer. Exceptions are logged, not rethrown, so the caller may get a partly drawn bitmap,
        /// or null if the bitmap itself could not be created.
        /// </summary>
        public System.Drawing.Bitmap GetSelection(AreaSelectionEventArgs area, System.Drawing.Size targetSize, bool hideScaleBar)      
        {
            System.Drawing.Bitmap outputBitmap = null;

            try
            {
                outputBitmap = new System.Drawing.Bitmap(targetSize.Width, targetSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // The resolution is fixed at 96 dpi whatever the screen resolution is.
                outputBitmap.SetResolution(96.0f, 96.0f);

                System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(outputBitmap);

#region Corner points calculation
                // top left corner of the rectangle ("clockwise top left")
                System.Drawing.PointF topLeft = new System.Drawing.PointF(
                    (float)(area.Location.X - area.Size.Width.RawValue / 2),
                    (float)(-area.Location.Y - area.Size.Height.RawValue / 2)
                    );

                // bottom right corner of the rectangle
                System.Drawing.PointF bottomRight = new System.Drawing.PointF(
                    (float)(area.Location.X + area.Size.Width.RawValue / 2),
                    (float)(-area.Location.Y + area.Size.Height.RawValue / 2)
                    );

                // Stage Y is negated for the image, so an area centred at (10, 5) of size 4 by 2
                // yields corners (8, -6) and (12, -4); the crop rectangle is that span multiplied
                // by ScaleUpFactor.
                System.Drawing.RectangleF cropRectangle = new System.Drawing.RectangleF(
                    ViewportTransform.ScaleUpFactor * topLeft.X,
                    ViewportTransform.ScaleUpFactor * topLeft.Y,
                    ViewportTransform.ScaleUpFactor * (bottomRight.X - topLeft.X),
                    ViewportTransform.ScaleUpFactor * (bottomRight.Y - topLeft.Y));

                // move to (0, 0) clockwise and scale: drawClockwise
                System.Drawing.PointF[] drawClockwise = new System.Drawing.PointF[3];
                // top left corner: stays at the top left corner
                drawClockwise[0] = new System.Drawing.PointF(0, 0);
                // top right corner: goes to top right
                drawClockwise[1] = new System.Drawing.PointF(targetSize.Width, 0);
                // bottom left corner: goes to bottom left
                drawClockwise[2] = new System.Drawing.PointF(0, targetSize.Height);
#endregion

                // The matrix maps the crop rectangle onto the three output corners so the area
                // fills the bitmap; the prepended scale applies ScaleUpFactor to incoming
                // coordinates before that mapping.
                System.Drawing.Drawing2D.Matrix textureMatrix = new System.Drawing.Drawing2D.Matrix(cropRectangle, drawClockwise);
                textureMatrix.Scale(ViewportTransform.ScaleUpFactor, ViewportTransform.ScaleUpFactor, System.Drawing.Drawing2D.MatrixOrder.Prepend);

                System.Windows.Point[] drawClockwiseP = new System.Windows.Point[drawClockwise.Length];
                for (int i = 0; i < drawClockwise.Length; i++)
                    drawClockwiseP[i] = new System.Windows.Point(drawClockwise[i].X, drawClockwise[i].Y);

                ViewportTransform transform = new ViewportTransform(textureMatrix.ToMediaMatrix());
                // The temporary transform adds the selection's own viewer rotation to the live
                // stage rotation.
                transform.StageR = viewportTransform.StageR + area.ViewerRotation;
                
                // clear the map
                gfx.Clear(System.Drawing.Color.Black);
                // This local hides the drawingLayer field, so everything up to the finally block
                // draws with the temporary transform.
                DrawingLayer drawingLayer = new DrawingLayer(this.windowsFormsHost.Dispatcher, this.ServiceContainer, this.PluginContainer, transform, transform);                                

                try
                {      
                    // Annotations are always hidden and the drawing is offline; only the scale bar
                    // follows the caller's choice.
                    drawingLayer.HideScaleBar = hideScaleBar;
             drawingLayer.HideAllAnnotations = true;
                    drawingLayer.OfflineDrawing = true;
                    
                    drawingLayer.Data = Data;
                    drawingLayer.ProjectData = ProjectData;
                    drawingLayer.ImagePyramidProvider = ImagePyramidProvider;

                    System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, targetSize.Width, targetSize.Height);
                    drawingLayer.Draw(null, gfx, rect, rect);
                }
                finally
                {
                    // Cleanup runs even if drawing throws, releasing the temporary layer, graphics
                    // and matrix before the outer catch logs the error.
                    if (drawingLayer != null)
                        ((IDisposable)drawingLayer).Dispose();
                    drawingLayer = null;
                    gfx.Dispose();
                    textureMatrix.Dispose();
                }                
            }
            catch (Exception ex)
            {
                // when any exception is thrown we still want to finish processing
                Log.WriteException("Exception thrown when saving selection", "InternalError",
                    "ViewerControl", ex);
            }
            return outputBitmap;
        }


        /// <summary>
        /// targetSize is rescaled by the new bitmap's resolution over the system DPI, e.g. 1000
        /// pixels at 96 over a system 120 dpi becomes 800; the enumerator then receives the current
        /// layers, provider and stage rotation.
        /// </summary>
        public AreaSelectionEnumerator EnumerateSelection(AreaSelectionEventArgs area, string filename, 
            System.Drawing.Size targetSize, System.Drawing.Size tileSize, bool hideScaleBar)
        {            
            using (System.Drawing.Bitmap btm = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                System.Drawing.Point systemDpi = DpiReader.GetSystemDpi();
                targetSize.Width = (int)((targetSize.Width * btm.HorizontalResolution) / systemDpi.X);
                targetSize.Height = (int)((targetSize.Height * btm.VerticalResolution) / systemDpi.Y);
            }
            
            return new AreaSelectionEnumerator(
                this.windowsFormsHost.Dispatcher, 
                ServiceContainer, 
                PluginContainer,
                Data, 
                ProjectData, 
                ImagePyramidProvider,
                area, 
                this.viewportTransform.StageR, targetSize, tileSize) { HideScaleBar = hideScaleBar };
        }

        // IViewer getters/setters

        FovRectangle IViewer.ActualFieldOfView
        {
            get { return this.ActualFieldOfView; }
        }

        public void CenterAndZoomOn(FovRectangle fovRect)
        {
            this.CenterInView(fovRect);
        }

        public void CenterOn(FovRectangle fovRect, bool animate = false)
        {
            // Without animation it recentres at the current zoom; with animation it pans the zoom
            // layer's offsets from their current values to shifted ones.
            if (animate)
            {
                var oldRect = new List<double>();
                var newRect = new List<double>();

       
                oldRect.Add(panAndZoomLayer.ZoomLayerTransform.OffsetX);
                oldRect.Add(panAndZoomLayer.ZoomLayerTransform.OffsetY);

                // new pan offset, transform new stage center to real artifical coordinates and substract actual center
                double xOffset =((this.ActualWidth * (this.ActualFieldOfView.X.Micrometers - fovRect.X.Micrometers)) / this.ActualFieldOfView.Width.Micrometers);
                // Stage differences become pixels through the ratio of control size to
                // field-of-view size, e.g. 1000 pixels over 2000 micrometres with the centre
                // moving from 500 to 700 gives 1000 * (500 - 700) / 2000 = -100.
                double yOffset =((this.ActualHeight * (this.ActualFieldOfView.Y.Micrometers - fovRect.Y.Micrometers)) / this.ActualFieldOfView.Height.Micrometers);
                yOffset *= -1;

                newRect.Add(panAndZoomLayer.ZoomLayerTransform.OffsetX + xOffset);
                newRect.Add(panAndZoomLayer.ZoomLayerTransform.OffsetY + yOffset);

                panAndZoomLayer.Pan(oldRect.ToArray(), newRect.ToArray());
            }
            else
            {
                this.CenterInViewNoZoom(fovRect);
            }           
        }

        public bool ContainsFully(FovRectangle fovRect)
        {
            // Both containment checks delegate to the drawing layer with the display client's
            // DisplayRectangle.
            return drawingLayer.ViewFullyContains(fovRect, displayClientControl.DisplayRectangle);
        }

        public bool ContainsPartly(FovRectangle fovRect)
        {
            return drawingLayer.ViewContains(fovRect, displayClientControl.DisplayRectangle);
        }

        FovRectangle IViewer.CurrentFieldOfView
        {
            get { return this.CurrentFieldOfView; }
            // Stores a new FovRectangle built from value; when the property changes,
            // OnPropertyChanged recentres and rezooms on it.
            set { this.CurrentFieldOfView = new FovRectangle(value); }
        }

        public FovState GetFovState()
        {
            return this.drawingLayer.FovState;
        }

        public void SetFovState(FovState state)
        {
            this.drawingLayer.FovState = state;
        }

        public void SetFovLabel(string label, System.Nullable<System.Drawing.Color> labelColor,
            System.Nullable<System.Drawing.Color> backgroundColor)
        {
            this.drawingLayer.FovDescriptor = new Perseus.Views.FovDescriptor(label, labelColor, backgroundColor);
        }

        public void ClearFovLabel()
        {
            // An empty descriptor replaces the current label.
            this.drawingLayer.FovDescriptor = new Views.FovDescriptor();
        }

        public ViewerDragData SelectedDragArea
        {
            get
            {
                return this.dragData;
            }
            set
            {
                // Every assignment, including null and an unchanged value, raises
                // AreaSelectionMade.
                dragData = value;
                if (AreaSelectionMade != null)
                    AreaSelectionMade(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// A settable delegate rather than an event, so a plain assignment replaces any handler
        /// already stored.
        /// </summary>
        public EventHandler AreaSelectionMade { get; set; }

        public void RotateViewerAt(double angle, System.Windows.Point location)
        {
            panAndZoomLayer.Rotate(angle, location);
        }

        #region Private delegates

        #region BeginInvoke delegates

        /// <summary>
        /// Lets CenterInView and CenterInViewNoZoom requeue themselves through
        /// Dispatcher.BeginInvoke with their FovRectangle argument.
        /// </summary>
        private delegate void CenterInViewDelegate(FovRectangle bounds);

        #endregion

        #endregion
    }
}
