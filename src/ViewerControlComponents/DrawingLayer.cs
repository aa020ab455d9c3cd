namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Linq;
    using System.Numerics;
    using System.Windows.Forms;
    using Rendario.Applications.Common;
    using Rendario.Applications.Common.Pyramid;
    using Rendario.Applications.Common.TilingMath;
    using Rendario.Applications.Common.Utils;
    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Applications.Perseus.Base.Types.Conversions;
    using Rendario.Applications.Perseus.HolderManager;
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Project;
    using Rendario.Applications.Perseus.Plugin.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
    using Rendario.Applications.Perseus.Plugin.Services;
    using Rendario.Applications.Perseus.ViewModels;
    using Rendario.Applications.SAL;
    using Rendario.Imaging.DisplayClient;
    using Rendario.Logging;
    using Rendario.Types;
    using Rendario.Applications.Perseus.Views.Interfaces;
    using Angle = Rendario.Types.Angle;
    using Length = Rendario.Types.Length;
    
    public partial class DrawingLayer : InputOutputLayer, IDisposable
    {
        #region Types
        /// <summary>
        /// The integer value of each member is the index that DragStarted, MouseMoved and
        /// OnSetCursor receive, and that index selects which drag behaviour runs. BindMouseDrag
        /// binds the left button with None, so a plain binding takes no action until another index
        /// is bound elsewhere.
        /// </summary>
        public enum Functions
        {
            None = 0,
            MoveResize = 1,
            CreateTiles = 2,
            CreateTileOval = 3,
            DrawRuler = 4,
            CreateAnnotation = 5,
        }

        /// <summary>
        /// A parameterless delegate type, so InvalidateSafe can be passed to
        /// Dispatcher.BeginInvoke, which takes a Delegate rather than a method group.
        /// </summary>
        private delegate void VoidDelegate();

        /// <summary>
        /// Carries a request from a drag handler to resize a tile layer. The subscriber to
        /// ResizeTileLayer reports the outcome through Success, and OnResizeTileLayer hands that
        /// value back to the drag handler.
        /// </summary>
        public class ResizeTileLayerEventArgs : EventArgs
        {
            public ResizeTileLayerEventArgs(TileLayer tileLayer, SizeLength totalFieldSize, bool left, bool up)
            {
                TileLayer = tileLayer;
                TotalFieldSize = totalFieldSize;
                Left = left;
                Up = up;
                // Starts as failure, so a subscriber that ignores the request leaves the resize
                // rejected.
                Success = false;
            }

            public TileLayer TileLayer { get; private set; }
            public SizeLength TotalFieldSize { get; private set; }
            public bool Left { get; private set; }
            public bool Up { get; private set; }
            public bool Success { get; set; }
        }

        /// <summary>
        /// Raised on MouseUp after a CreateTiles or CreateTileOval drag. Origin is the stage-space
        /// centre of the dragged rectangle, Size is its stage-space extent, and Oval is true when
        /// the ellipse shape was chosen.
        /// </summary>
        public class TileSetDrawnEventArgs : EventArgs
        {
            public SizeLength Size { get; set; }
            public PointD Origin { get; set; }
            public bool Oval { get; set; }
        }

        /// <summary>
        /// Raised on MouseUp after a CreateAnnotation drag, with the same centre-and-size
        /// convention as TileSetDrawnEventArgs.
        /// </summary>
        public class AnnotationDrawnEventArgs : EventArgs
        {
            public SizeLength Size { get; set; }
            public PointD Origin { get; set; }
        }
        
        /// <summary>
        /// Holds the two stage-space ends of the on-screen ruler. DragStarted and MouseMoved store
        /// both ends in meters, which is the unit Distance assumes for the raw values.
        /// </summary>
        private class RulerDefinition
        {
            public PointLength PointA { get; set; }
            public PointLength PointB { get; set; }
            /// <summary>
            /// Euclidean distance of the raw coordinates, labelled as meters. Example: A at (0, 0)
            /// and B at (0.003, 0.004) give sqrt(0.000009 + 0.000016) = 0.005 m.
            /// </summary>
            public Length Distance
            {
                get
                {
                    double a = Math.Pow(this.PointB.X.RawValue - this.PointA.X.RawValue, 2);
                    double b = Math.Pow(this.PointB.Y.RawValue - this.PointA.Y.RawValue, 2);
                    return new Length(Math.Sqrt(a + b), LinearUnit.Meters);
                }
            }
        }

        /// <summary>
        /// One size band of the small-image cache: a fixed ring of preallocated square bitmaps plus
        /// two maps that tie an image layer's Guid to a slot. Slots are handed out round-robin, so
        /// the least recently allocated slot is the one that gets overwritten.
        /// </summary>
        [DebuggerDisplay("ZoomSize:{ZoomSize}, MaxItems:{ItemCount}, FloatingIndex:{floatingIndex}")]
        private class SmallImageCacheLevel
        {
            /// <summary>
            /// Number of slots; AllocateCacheRecord also uses it as the wrap point of the ring.
            /// </summary>
            public int ItemCount;
            public int ZoomSize;
            /// <summary>
            /// Next slot to hand out. It wraps to 0 after ItemCount - 1, which makes eviction
            /// first-in, first-out.
            /// </summary>
            private int floatingIndex = 0;
            private Bitmap[] cache;
            /// <summary>
            /// indexDictionary and guidDictionary are kept as exact inverses. Reusing a slot looks
            /// up its previous owner through indexDictionary so that owner's entry in
            /// guidDictionary can be removed as well.
            /// </summary>
            private Dictionary<int, Guid> indexDictionary;
            private Dictionary<Guid, int> guidDictionary;
            /// <summary>
            /// All bitmaps are created here as zoomSize-by-zoomSize 32-bit ARGB images, so the
            /// level's full memory is taken at construction and never grows. A capacity of 0 gives
            /// an empty array, which AllocateCacheRecord answers with null.
            /// </summary>
            public SmallImageCacheLevel(int itemCapacity, int zoomSize)
            {
                this.ZoomSize = zoomSize;
                this.ItemCount = itemCapacity;
                this.cache = new Bitmap[itemCapacity];
                this.guidDictionary = new Dictionary<Guid, int>(itemCapacity);
                this.indexDictionary = new Dictionary<int, Guid>(itemCapacity);
                for (int i = 0; i < itemCapacity; i++)
                {
                    Bitmap b = new Bitmap(zoomSize, zoomSize, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    this.cache[i] = b;
                }
            }

            /// <summary>
            /// Binds guid to the slot at floatingIndex, evicts whatever Guid held that slot,
            /// advances the ring and returns the slot's bitmap. The bitmap still holds the old
            /// pixels, and StoreImage draws over them. Callers look the Guid up first, because
            /// guidDictionary.Add throws if the same Guid already owns another slot.
            /// </summary>
            public Bitmap AllocateCacheRecord(Guid guid)
            {
                lock (cache)
                {
                    // A level with no slots cannot cache anything; StoreImage and GetImage pass
                    // the null on as "no small image".
                    if (cache.Length == 0) return null;

                    // The caller may keep this bitmap only until ItemCount further allocations
                    // wrap the ring back to this slot and reuse it for another Guid.
                    Bitmap bitmap = cache[floatingIndex];

                    Guid oldGuid;
                    if (indexDictionary.TryGetValue(floatingIndex, out oldGuid))
                    {
                        guidDictionary.Remove(oldGuid);
                        indexDictionary.Remove(floatingIndex);
                    }
                    guidDictionary.Add(guid, floatingIndex);
                    indexDictionary.Add(floatingIndex, guid);

                    // Example with ItemCount 3: successive allocations use slots 0, 1, 2, 0, so
                    // the fourth Guid evicts the first.
                    if (++floatingIndex == ItemCount)
                        floatingIndex = 0;

                    return bitmap;
                }
            }

            /// <summary>
            /// Returns null when the Guid was never stored or its slot has since been reallocated
            /// to another Guid.
            /// </summary>
            public Bitmap GetCachedRecord(Guid guid)
            {
                lock (cache)
                {
                    int index;
                    if (guidDictionary.TryGetValue(guid, out index))
                        return cache[index];
                    return null;
                }
            }

            /// <summary>
            /// Forgets every mapping and restarts the ring at slot 0 but keeps the bitmaps, so no
            /// memory is released and the next allocations overwrite the old pixels.
            /// </summary>
            public void Clear()
            {
                lock (cache)
                {
                    floatingIndex = 0;
                    indexDictionary.Clear();
                    guidDictionary.Clear();
                }
            }
        }

        /// <summary>
        /// Stack of SmallImageCacheLevel objects keyed by edge length, each level half the edge of
        /// the one before. GetImage picks a level by rounding the requested size up to a power of
        /// two and renders the image into that level on a miss.
        /// </summary>
        private class SmallImageCache
        {
            private Dictionary<int, SmallImageCacheLevel> cachedLevels;
            /// <summary>
            /// Total budget in bytes; the constructor receives it in mebibytes.
            /// </summary>
            private long totalSize;
            private int minZoomSize;
            private int maxZoomSize;

            /// <summary>
            /// Splits the budget so each level takes half of what is left and the last level takes
            /// everything remaining. Example with 200 MiB, 5 levels and a 1024 maximum: the total
            /// is 209,715,200 bytes. Level 1024 gets 104,857,600 bytes at 4,195,328 per item, so 24
            /// items. That leaves 109,027,328 bytes, half of which buys 51 items of 1,049,600 bytes
            /// for level 512.
            /// </summary>
            public SmallImageCache(long size, int zoomLevels, int maxZoomSize)
            {
                this.totalSize = size * 1024 * 1024;
                this.maxZoomSize = maxZoomSize;

                this.cachedLevels = new Dictionary<int, SmallImageCacheLevel>(zoomLevels);

                long remainingSize = this.totalSize;
                for (int i = 0; i < zoomLevels; i++)
                {
                    // The last level gets the whole remainder so the budget is not left half
                    // unused.
                    double memoryForLevel = (i == zoomLevels - 1) ? remainingSize : remainingSize / 2.0;

                    // Integer division, so maxZoomSize / 2^i gives exact power-of-two edges only
                    // when maxZoomSize is itself a power of two. The DrawingLayer constructor
                    // enforces that before building the cache.
                    int zoomSize = maxZoomSize / (int)Math.Pow(2, i);
                    // Four bytes per ARGB pixel plus a fixed 1024-byte allowance per item.
                    int byteSizePerItem = zoomSize * zoomSize * 4 + 1024;
                    // The double budget is truncated to int before the division, and any fraction
                    // of an item is dropped.
                    int itemCapacity = (int)memoryForLevel / byteSizePerItem;
                    this.cachedLevels[zoomSize] = new SmallImageCacheLevel(itemCapacity, zoomSize);

                    // Subtracts the bytes actually committed, not the level's share, so the
                    // rounding remainder carries over to the next level.
                    remainingSize -= itemCapacity * byteSizePerItem;
                    // After the loop this holds the smallest level's edge, the lower clamp used by
                    // GetZoomedSize.
                    this.minZoomSize = zoomSize;
                }
            }

            /// <summary>
            /// Fills every level with the first image layers of the list that are not cached yet,
            /// stopping at that level's ItemCount. Layers beyond a level's capacity are rendered
            /// later, on demand, by GetImage. The lock on cachedLevels keeps this from interleaving
            /// with GetImage or ClearCache.
            /// </summary>
            public void PrecacheImages(IList<ImageLayer> imageLayers)
            {
                lock (this.cachedLevels)
                {
                    foreach (SmallImageCacheLevel level in this.cachedLevels.Values)
                    {
                        for (int i = 0; i < level.ItemCount && i < imageLayers.Count; i++)
                        {
                            if (level.GetCachedRecord(imageLayers[i].Guid) == null)
                            {
                                StoreImage(level, imageLayers[i]);
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Maps the on-screen size to a level, returns the cached bitmap for the layer or
            /// renders one on a miss. Example: a request of 300 rounds up to 512; with the default
            /// levels 1024 to 64, a request of 20 clamps to 64 and one of 5000 clamps to 1024. Null
            /// means the level has no slots.
            /// </summary>
            public Image GetImage(ImageLayer imageLayer, int requestedSize)
            {
                lock (this.cachedLevels)
                {
                    int zoomedSize = this.GetZoomedSize(requestedSize);

                    SmallImageCacheLevel level;
                    // After clamping, the size is always one of the level keys, because the keys
                    // are every power of two between minZoomSize and maxZoomSize.
                    if (!cachedLevels.TryGetValue(zoomedSize, out level))
                        return null;

                    Bitmap bitmap = level.GetCachedRecord(imageLayer.Guid);
                    if (bitmap == null)
                        bitmap = this.StoreImage(level, imageLayer);

                    return bitmap;
                }
            }

            /// <summary>
            /// Drops all mappings in every level while holding the same lock as GetImage, so a
            /// concurrent lookup cannot see a half-cleared cache.
            /// </summary>
            public void ClearCache()
            {
                lock (cachedLevels)
                {
                    foreach (SmallImageCacheLevel level in cachedLevels.Values)
                    {
                        level.Clear();
                    }
                }
            }
            /// <summary>
            /// Allocates a slot for the layer and draws the full source image into it, scaled so
            /// the longer side equals ZoomSize, anchored at the top-left. The rest of the bitmap is
            /// left as it was. DrawImage recomputes the same width and height from the aspect ratio
            /// and reads back only that region. Example: a 2000x1000 image in the 512 level gives r
            /// = 0.5, width 512, height 256.
            /// </summary>
            private Bitmap StoreImage(SmallImageCacheLevel cachedLevel, ImageLayer imageLayer)
            {
                Bitmap bitmap = cachedLevel.AllocateCacheRecord(imageLayer.Guid);

                if (bitmap != null)
                {
                    int width, height;
                    double r = (double)imageLayer.Image.Height / imageLayer.Image.Width;
                    // Portrait images fill the height; landscape and square images fill the width.
                    if (r > 1.0)
                    {
                        height = cachedLevel.ZoomSize;
                        width = (int)(height / r);
                    }
                    else
                    {
                        width = cachedLevel.ZoomSize;
                        height = (int)(width * r);
                    }

                    // High-quality interpolation is set here because this render runs once per
                    // slot, while the main paint uses nearest-neighbour for speed.
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.InterpolationMode = InterpolationMode.High;
                        graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        graphics.DrawImage(imageLayer.Image, new Rectangle(0, 0, width, height),
                            new RectangleF(0, 0, imageLayer.Image.Width, imageLayer.Image.Height), GraphicsUnit.Pixel);
                    }
                }

                return bitmap;
            }

            /// <summary>
            /// Rounds up to a power of two, then clamps into the cache's range, so the result is
            /// always an existing level key.
            /// </summary>
            private int GetZoomedSize(int requestedSize)
            {
                int zoomedSize = GetNearestHigherPower2(requestedSize);
                if (zoomedSize < this.minZoomSize)
                    return this.minZoomSize;
                else if (zoomedSize > this.maxZoomSize)
                    return this.maxZoomSize;
                else
                    return zoomedSize;
            }

            private int GetNearestHigherPower2(int value)
            {
                // http://www-graphics.stanford.edu/~seander/bithacks.html#RoundUpPowerOf2
                value--;
                // Copies the highest set bit into every lower bit so that value becomes 2^k - 1,
                // and the increment then gives 2^k. Example: 300 becomes 299, smears to 511, and
                // returns 512. An exact power is unchanged: 512 gives 511, then 512. An input of 0
                // gives -1, which stays -1 and returns 0, and GetZoomedSize then clamps that up to
                // the minimum level.
                value |= value >> 1;
                value |= value >> 2;
                value |= value >> 4;
                value |= value >> 8;
                value |= value >> 16;
                value++;
                return value;
            }
        }

        /// <summary>
        /// The rubber band drawn while dragging, in view pixels. While the user drags up or left,
        /// Rectangle can hold a negative width or height, so every consumer normalises it first.
        /// </summary>
        private class AreaSelection
        {
            public enum Shapes
            {
                Rectangle,
                Ellipse,
            }

            public enum Operations
            {
                AreaSelection,
                CreateTiles,
                CreateAnnotation,
            }

            /// <summary>
            /// A public field rather than a property, so MouseMoved can assign Rectangle.Size in
            /// place; through a property the struct would be returned as a copy and the assignment
            /// would not compile.
            /// </summary>
            public Rectangle Rectangle;
            public Shapes Shape;
            public Operations Operation;

            public void Draw(Graphics graphics, Pen pen)
            {
                // An untouched selection is Rectangle.Empty and draws nothing.
                if (Rectangle != Rectangle.Empty)
                {
                    // Negative extents are flipped here, because GDI+ draws nothing for rectangles
                    // with negative width or height.
                    var rectangle = DrawingLayer.NormalizeRectangle(this.Rectangle);

                    switch (this.Shape)
                    {
                        case Shapes.Rectangle:
                            graphics.DrawRectangle(pen, rectangle);
                            break;
                        case Shapes.Ellipse:
                            graphics.DrawEllipse(pen, rectangle);
                            break;
                    }
                }
            }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Pixel radius of the alignment-point circle; the cross arms reach the same distance from
        /// the centre.
        /// </summary>
        private const int AlignmentPointCircleRadius = 16;
        private const int headerHeightPixels = 16;
        /// <summary>
        /// Used as the font pixel height of layer captions in DrawLayerTitle and as font size and
        /// label padding elsewhere.
        /// </summary>
        private const float captionHeightPixels = 10;
        /// <summary>
        /// Half-length in pixels of each arm of the ruler end crosses.
        /// </summary>
        private const int RulerEndPointSize = 5;

        /// <summary>
        /// These static pens and brushes are shared by all instances and never disposed here.
        /// Several are the system Pens and Brushes objects, which must not be disposed.
        /// </summary>
        private static readonly Pen newTilesPen = System.Drawing.Pens.CadetBlue;
        private static readonly Pen rulerPen = System.Drawing.Pens.Lime;
        private static readonly Brush rulerLabelBrush = new SolidBrush(Color.Lime);
        private static readonly Color selectedLayerOutlineColor = Color.Lime;
        private static readonly Color resizeOutlineColor = Color.Cyan;
        private static readonly Pen wdMarkerPen = System.Drawing.Pens.AliceBlue;
        private static readonly Brush wdLabelBrush = System.Drawing.Brushes.AliceBlue;
        private static readonly Font wdLabelFont = new Font(FontFamily.GenericSerif, 10);
        private static readonly Pen borderPen = new Pen(Brushes.DarkGray, 3);

        /// <summary>
        /// Marker diameter in pixels for DrawWorkingDistancePosition.
        /// </summary>
        private const int wdMarkerSize = 10;
        /// <summary>
        /// Half-length in pixels of the stage-position and annotation crosshair arms.
        /// </summary>
        private const int positionCrossSize = 5;

        /// <summary>
        /// Tile status colours used by GetOutlineColor and DrawCrosshair; InitializeColors can
        /// replace each of them from application settings.
        /// </summary>
        private Color TileStatusQueued = Color.Yellow;
        private Color TileStatusDisabled = Color.Gray;
        private Color TileStatusAlignedNone = Color.GreenYellow;
        private Color TileStatusAlignedGood = Color.Green;

        /// <summary>
        /// Edge colours for registered tiles, chosen by DrawEdge from the tile's and the
        /// neighbour's validity. A Transparent entry means that edge type is not drawn at all.
        /// </summary>
        private Color TileEdgeGoodToBad = Color.Red;
        private Color TileEdgeBadToBad = Color.DarkRed;
        private Color TileEdgeGoodToGood = Color.Transparent;
        
        /// <summary>
        /// Converts between stage, layer and view-pixel coordinates for everything this layer
        /// paints or hit-tests. CurrentStagePosition writes its StageR, so the stage rotation feeds
        /// into these conversions.
        /// </summary>
        private readonly ViewportTransform viewportTransform;
        /// <summary>
        /// Set only by the five-argument constructor. When present it sizes the scale bar through
        /// WholeViewportTransform; otherwise viewportTransform is used.
        /// </summary>
        private readonly ViewportTransform wholeViewportTransform;
        /// <summary>
        /// Dispatcher of the UI thread; Invalidate uses it to move repaint requests onto that
        /// thread.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher uiThreadDispatcher;

        /// <summary>
        /// Passed to pyramid painting whenever the layer's final opacity is below 1. The
        /// constructor sets its wrap mode to Clamp.
        /// </summary>
        private readonly ImageAttributes imageAttributes = new ImageAttributes();
        /// <summary>
        /// DrawImage passes imageAttributes to GDI+ only when this flag is true.
        /// </summary>
        private bool useImageAttributes = false;
        /// <summary>
        /// The cache and the three settings below are static, so every DrawingLayer shares one
        /// cache, built by the first constructor from the application settings.
        /// </summary>
        private static SmallImageCache smallImageCache;
        private static long smallImageCacheSize;
        private static int smallImageCacheLevels;
        private static int maxSmallImageZoomedWidth;
        /// <summary>
        /// When true, DrawTileLayer skips per-tile grid lines.
        /// </summary>
        private bool ignoreGridLines = false;
        private Pen alignmentLinePen = new Pen(Color.Cyan, 1);
        private Pen alignmentLine2Pen = new Pen(Color.Magenta, 1);
        private Pen alignmentPoint1Pen = new Pen(Color.Lime, 2f);
        private Pen alignmentPoint2Pen = new Pen(Color.Cyan, 2f);
        private Pen alignmentPoint3Pen = new Pen(Color.Magenta, 2f);
        private Pen alignmentPoint1CrossPen = new Pen(Color.Lime, 1);
        private Pen alignmentPoint2CrossPen = new Pen(Color.Cyan, 1);
        private Pen alignmentPoint3CrossPen = new Pen(Color.Magenta, 1);
        private Brush layerCaptionBrush = new SolidBrush(Color.Black);
        private Font rotationControlFont;
        private Pen areaSelectionPen = null;
        private SolidBrush fovTextBgBrush = null;
        private Pen stagePositionPen = null;
        private Pen stagePositionInvalidPen = null;
        private Pen stagePositionDisabledPen = null;
        private SolidBrush labelBackgroundBrush = null;
        private Pen labelBackgroundEdgePen = null;
        private SolidBrush labelBrush = null;
        private Brush RotationTextBrush = new SolidBrush(Color.White);
        private Pen centerCrossPen = null;
        private Pen scaleBarPen = null;
        private Pen scaleBarOutlinePen = null;
        private Brush scaleBarBrush = null;
        private Brush scaleBarOutlineBrush = null;
        private Brush scaleBarBorderBrush = null;
        private Brush legendBrush = null;
        private Pen stageDiameterPen = null;
        private Pen rotationDialPen = null;
        private Pen rotationDialOutlinePen = null;
        /// <summary>
        /// Non-null from a DragStarted that found a drag handle on the active layer until the next
        /// MouseUp. While it is in Resize mode, the selected layer's own outline and lollipop are
        /// suppressed and DrawDragMarker draws the resize outline instead.
        /// </summary>
        private DragHandler currentDrag = null;
        private Pen ScanRotationDialPen = new Pen(Color.Lime, 1);
        private Brush ScanRotationTextBrush = new SolidBrush(Color.Lime);
        /// <summary>
        /// Non-null while a rubber band exists. MouseUp clears it for tile and annotation creation,
        /// but a plain area selection stays on screen until UnSelectDrawingLayer or a zero-size
        /// drag.
        /// </summary>
        private AreaSelection areaSelection = null;
        /// <summary>
        /// Set by a DrawRuler drag and kept after the mouse is released, until ClearRuler removes
        /// it.
        /// </summary>
        private RulerDefinition activeRuler;
        /// <summary>
        /// The layer a MoveResize drag operates on.
        /// </summary>
        private ILayer activeLayer;
        /// <summary>
        /// Layers painted in list order, so later entries paint over earlier ones.
        /// </summary>
        private IList<ILayer> data;
        private IImagePyramidProvider imagePyramidProvider;
        private Length stageDiameter;
        /// <summary>
        /// X and Y are checked for null before the crosshair is drawn, and R drives
        /// viewportTransform.StageR.
        /// </summary>
        private Position currentStagePosition;
        /// <summary>
        /// The FOV box drawn by Draw; IsEmpty suppresses the box and leaves fovRotation at 0.
        /// </summary>
        private FovRectangle currentFieldOfView;
        /// <summary>
        /// Enables the caption band drawn by DrawLayerTitle.
        /// </summary>
        private bool showLayerAnnotations;
        private PerseusProject projectData;
        private FovState fovState;
        private FovDescriptor fovDescriptor;
        private Color cursorColor;
        private bool linkedWithScanRotation;
        /// <summary>
        /// Alignment points are stage coordinates; DrawAlignmentPoints converts them to pixels at
        /// paint time.
        /// </summary>
        private System.Windows.Point alignmentPoint3;
        private System.Windows.Point alignmentPoint2;
        private System.Windows.Point alignmentPoint1;
        private bool alignmentModeEnabled;
        private bool alignmentPoint1Enabled;
        private bool alignmentPoint2Enabled;
        private bool alignmentPoint3Enabled;
        private bool selectedTileCrosshairEnabled;
        private bool hideAllAnnotations;
        private bool hideScaleBar;
        /// <summary>
        /// Set for rendering off screen: it also hides annotations, suppresses the border, and
        /// turns off white-space cropping in pyramid painting.
        /// </summary>
        private bool offlineDrawing = false;

        /// <summary>
        /// Layers listed here cannot be moved or resized, even when active.
        /// </summary>
        private IList<ILayer> layerIgnoreList;
        private Limits<Position>? stageLimits;

        /// <summary>
        /// When non-empty, the scale bar and rotation dial are placed against this rectangle
        /// instead of the paint client. Its height above 800 pixels also enlarges their fonts and
        /// padding.
        /// </summary>
        private Rectangle wholeClientRect = Rectangle.Empty;

        private IServiceContainer serviceContainer;
        private IPluginContainer pluginContainer;
        private ILayerLockService layerLockService;

        private ViewerObjectsService viewerObjectsService;
        #endregion

        /// <summary>
        /// Falls back to the main transform when no separate whole-view transform was supplied.
        /// </summary>
        private ViewportTransform WholeViewportTransform
        {
            get
            {
                if (wholeViewportTransform != null)
                {
                    return wholeViewportTransform;
                }
                return viewportTransform;
            }
        }

        #region Constructors
        /// <summary>
        /// Chains to the four-argument constructor, which assigns wholeViewportTransform to null,
        /// so this assignment has to run afterwards to take effect.
        /// </summary>
        public DrawingLayer(System.Windows.Threading.Dispatcher uiThreadDispatcher, IServiceContainer serviceContainer,
            IPluginContainer pluginContainer, ViewportTransform viewportTransform,
            ViewportTransform wholeViewportTransform)
            : this(uiThreadDispatcher, serviceContainer, pluginContainer, viewportTransform)
        {
            this.wholeViewportTransform = wholeViewportTransform;
        }

        /// <summary>
        /// Resolves services when a container is given. With a null container, viewerSettings keeps
        /// its default null and no change events are subscribed. The static small-image cache is
        /// built by the first instance only.
        /// </summary>
        public DrawingLayer(System.Windows.Threading.Dispatcher uiThreadDispatcher, IServiceContainer serviceContainer,
            IPluginContainer pluginContainer, ViewportTransform viewportTransform)
        {
            this.uiThreadDispatcher = uiThreadDispatcher;
            this.serviceContainer = serviceContainer;
            this.pluginContainer = pluginContainer;
            if(serviceContainer != null)
            {
                viewerObjectsService = serviceContainer.GetService<ViewerObjectsService>();
                layerLockService = serviceContainer.GetService<ILayerLockService>();
                // Assigned to the field, not the ViewerSettings property, so the PropertyChanged
                // subscription is made explicitly further down.
                viewerSettings = serviceContainer.GetService<IConfigurationManager>().GetSettings<IViewerSettings>();
                serviceContainer.GetService<IApplicationService>();
            }
            else
            {
                viewerObjectsService = null;
                layerLockService = null;
            }

            // Makes GDI+ clamp to the edge pixels instead of tiling the image when sampling past
            // its border during scaling, which keeps stray edge pixels off scaled pyramid tiles.
            imageAttributes.SetWrapMode(WrapMode.Clamp);
            
            this.viewportTransform = viewportTransform;
            this.wholeViewportTransform = null;

            InitializeColors();

            // The cache settings are read only here, so later changes to the configuration have no
            // effect on an existing cache.
            if (smallImageCache == null)
            {
                // The budget is in mebibytes; SmallImageCache multiplies it by 1024 * 1024.
                smallImageCacheSize = 200;
                if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["SmallImageCacheSize"]))
                {
                    // A non-numeric setting makes int.Parse throw, and the constructor fails with
                    // it.
                    smallImageCacheSize = int.Parse(
                        System.Configuration.ConfigurationManager.AppSettings["SmallImageCacheSize"]);
                }

                maxSmallImageZoomedWidth = 1024;
                if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["MaxSmallImageZoomedWidth"]))
                {
                    maxSmallImageZoomedWidth = int.Parse(
                        System.Configuration.ConfigurationManager.AppSettings["MaxSmallImageZoomedWidth"]);
                }

                // Accepts only powers of two: log2 of 1000 is about 9.97 and is rejected, log2 of
                // 2048 is exactly 11 and is kept. Zero and negative values give -Infinity or NaN,
                // whose remainder is NaN, so they are reset to 1024 as well.
                if (Math.Log(maxSmallImageZoomedWidth, 2) % 1 != 0)
                {
                    Log.Write(string.Format("MaxSmallImageZoomedWidth specified in config {0} is incorrect. Adjusted to 1024.",
                        maxSmallImageZoomedWidth), LogSeverity.Warning);
                    maxSmallImageZoomedWidth = 1024;
                }

                // Five levels by default; with a 1024 maximum they are 1024, 512, 256, 128 and 64
                // pixels.
                smallImageCacheLevels = 5;
                if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["SmallImageCacheLevels"]))
                {
                    smallImageCacheLevels = int.Parse(
                        System.Configuration.ConfigurationManager.AppSettings["SmallImageCacheLevels"]);
                }
                // Upper bound on the level count: each level halves the edge, down to one pixel.
                // For 1024 that is 11.
                if (smallImageCacheLevels > (int)Math.Round(Math.Log(maxSmallImageZoomedWidth, 2)) + 1)
                {
                    // The capped count makes the smallest level exactly one pixel wide, so no
                    // level computes an edge of zero.
                    smallImageCacheLevels = (int)Math.Round(Math.Log(maxSmallImageZoomedWidth, 2)) + 1;
                    Log.Write(string.Format("SmallImageCacheLevels specified in config is too big. Adjusted to {0}.", smallImageCacheLevels), LogSeverity.Warning);
                }

                // GetImage later clamps every request into the range from the smallest to the
                // largest of these levels.
                smallImageCache = new SmallImageCache(smallImageCacheSize, smallImageCacheLevels, maxSmallImageZoomedWidth);
            }

            // Both subscriptions are removed again in Dispose and moved when the services are
            // replaced through the property setters.
            if (viewerObjectsService != null)
            {
                viewerObjectsService.SomethingChanged += ViewerObjectsService_SomethingChanged;
            }

            if(viewerSettings != null)
            {
                viewerSettings.PropertyChanged += viewerSettings_PropertyChanged;
            }
        }
        #endregion





        
        /// <summary>
        /// Repaints only for the scan-rotation format setting, because DrawRotationControl reads it
        /// through Use360ScanRotationFormat on every paint.
        /// </summary>
        private void viewerSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "Use360ScanRotationFormat")
            {
                Invalidate();
            }
        }

        /// <summary>
        /// Overrides the tile colours with named colours from the application settings, leaving
        /// defaults where a key is missing or empty. Color.FromName does not fail on an unknown
        /// name; it returns a colour whose ARGB components are all zero, which then draws as
        /// nothing.
        /// </summary>
        private void InitializeColors()
        {
            string colorString;
            colorString = System.Configuration.ConfigurationManager.AppSettings["TileStatusQueued"];
            if (!String.IsNullOrEmpty(colorString))
            {
                this.TileStatusQueued = Color.FromName(colorString);
            }
            colorString = System.Configuration.ConfigurationManager.AppSettings["TileStatusDisabled"];
            if (!String.IsNullOrEmpty(colorString))
            {
                this.TileStatusDisabled = Color.FromName(colorString);
            }
            colorString = System.Configuration.ConfigurationManager.AppSettings["TileStatusAlignedNone"];
            if (!String.IsNullOrEmpty(colorString))
            {
                this.TileStatusAlignedNone = Color.FromName(colorString);
            }
            colorString = System.Configuration.ConfigurationManager.AppSettings["TileStatusAlignedGood"];
            if (!String.IsNullOrEmpty(colorString))
            {
                this.TileStatusAlignedGood = Color.FromName(colorString);
            }

            colorString = System.Configuration.ConfigurationManager.AppSettings["TileEdgeGoodToGood"];
            if (!String.IsNullOrEmpty(colorString))
            {
                this.TileEdgeGoodToGood = Color.FromName(colorString);
            }
            colorString = System.Configuration.ConfigurationManager.AppSettings["TileEdgeBadToBad"];
            if (!String.IsNullOrEmpty(colorString))
            {
                this.TileEdgeBadToBad = Color.FromName(colorString);
            }
            colorString = System.Configuration.ConfigurationManager.AppSettings["TileEdgeGoodToBad"];
            if (!String.IsNullOrEmpty(colorString))
            {
                this.TileEdgeGoodToBad = Color.FromName(colorString);
            }
        }
        
        /// <summary>
        /// Safe to call from any thread. On the UI thread it invalidates at once; elsewhere it
        /// queues the invalidation at Normal priority and returns before the repaint is requested.
        /// </summary>
        public void Invalidate()
        {
            if (uiThreadDispatcher.CheckAccess())
                InvalidateSafe();
            else
                uiThreadDispatcher.BeginInvoke(new VoidDelegate(InvalidateSafe), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Catches and logs only AccessViolationException from the base invalidation; any other
        /// exception propagates to the caller or the dispatcher.
        /// </summary>
        private void InvalidateSafe()
        {
            try
            {
                base.Invalidate();
            }
            catch(AccessViolationException ae)
            {
                Log.WriteException("Exception thrown while redrawing the display area", "InternalError", GetType().Name, ae);
            }
        }
        
        /// <summary>
        /// Only switching grid lines back on triggers a repaint; switching them off takes effect at
        /// the next repaint from another cause.
        /// </summary>
        public bool IgnoreGridLines
        {
            get
            {
                return ignoreGridLines;
            }
            set
            {
                if (ignoreGridLines != value)
                {
                    ignoreGridLines = value;
                    if (ignoreGridLines == false)
                    {
                        this.Invalidate();
                    }
                }
            }
        }
        
        /// <summary>
        /// The real part becomes X and the imaginary part Y, matching Complex.FromPolarCoordinates,
        /// which is used to place points on the stage circle.
        /// </summary>
        private static PointF ToPoint(Complex c)
        {
            return new PointF((float)c.Real, (float)c.Imaginary);
        }

        #region Paint methods

        /// <summary>
        /// Paints everything in a fixed back-to-front order, so later items cover earlier ones.
        /// Each item has its own try/catch, so one failure is logged and the rest of the frame
        /// still paints. HideAllAnnotations suppresses the stage outline, ruler, crosshair and FOV
        /// box, rotation dial and free objects, but not the layers, alignment points or the scale
        /// bar itself. PaintCompleted fires last.
        /// </summary>
        public override void Draw(ILayerMgrInternal mgr, Graphics gfx, Rectangle client, Rectangle dirty)
        {
            // Fast, unsmoothed defaults for the bulk of the drawing; sections that need quality
            // switch it on locally and restore it.
            gfx.CompositingQuality = CompositingQuality.HighSpeed;
            gfx.InterpolationMode = InterpolationMode.NearestNeighbor;
            gfx.SmoothingMode = SmoothingMode.None;
            gfx.PixelOffsetMode = PixelOffsetMode.Half;

            if (!HideAllAnnotations)
            {
                var savedTransform = gfx.Transform;
                // Switches to stage coordinates, so the circle, limits and centre cross below are
                // given in raw stage values. Pens of width 0 draw one device pixel wide under any
                // transform.
                gfx.Transform = viewportTransform.ImageTransform.ToDrawing2dMatrix();
                try
                {
                    if (StageDiameter != null)
                    {
                        // The stage circle is centred on the stage origin, so its bounding box
                        // starts at minus half the diameter on both axes.
                        gfx.DrawEllipse(StageDiameterPen, (float)(-StageDiameter / 2).RawValue,
                            (float)(-StageDiameter / 2).RawValue, (float)StageDiameter.RawValue,
                            (float)StageDiameter.RawValue);
                        var stageDiameterMeters = (float)(StageDiameter / 2).RawValue;
                        // The marker's direction is 90 degrees plus the current stage rotation, so
                        // it turns with StageR.
                        var rotationAngleRadians = new Angle(90, AngleUnit.Degrees) + viewportTransform.StageR;
                        // Tips at ±3 degrees on the rim and the apex at 90% of the radius form a
                        // small V pointing inward. Example: with a 0.1 diameter the tips sit at
                        // radius 0.05 and the apex at 0.045.
                        var stagePositionMarkHalfAngle = new Angle(3, AngleUnit.Degrees);
                        var path = new GraphicsPath();
                        var point1 = Complex.FromPolarCoordinates(stageDiameterMeters,
                                (rotationAngleRadians + stagePositionMarkHalfAngle).GetValue(AngleUnit.Radians));
                        var point2 = Complex.FromPolarCoordinates(stageDiameterMeters * 0.9,
                            rotationAngleRadians.GetValue(AngleUnit.Radians));
                        var point3 =
                            Complex.FromPolarCoordinates(stageDiameterMeters,
                                (rotationAngleRadians - stagePositionMarkHalfAngle).GetValue(AngleUnit.Radians));
                        path.AddLine(ToPoint(point1), ToPoint(point2));
                        path.AddLine(ToPoint(point2), ToPoint(point3));
                        gfx.DrawPath(StageDiameterPen, path);
                    }

                    // The rectangle's top edge is -Max.Y because stage Y grows upward while
                    // drawing Y grows downward under this transform.
                    if (StageLimits != null)
                    {
                        var width = (Length)(StageLimits.Value.Max.X - StageLimits.Value.Min.X);
                        var height = (Length)(StageLimits.Value.Max.Y - StageLimits.Value.Min.Y);
                        gfx.DrawRectangle(StageDiameterPen, (float)new Length((double)StageLimits.Value.Min.X).RawValue,
                            (float)-new Length((double)StageLimits.Value.Max.Y).RawValue, (float)width.RawValue,
                            (float)height.RawValue);
                    }
                    // A cross half a stage unit each side of the origin marks the stage centre.
                    gfx.DrawLine(CenterCrossPen, -0.5f, 0, 0.5f, 0);
                    gfx.DrawLine(CenterCrossPen, 0, -0.5f, 0, 0.5f);
                }
                catch(Exception e)
                {
                    // Overflow exceptions from this block are dropped without a log entry; every
                    // other exception is logged.
                    if(! (e is OverflowException))
                        Log.WriteException("Error in viewer while drawing stage", "InternalError", GetType().Name, e);
                }
                finally
                {
                    // Restores pixel coordinates for everything drawn after the stage block.
                    gfx.Transform = savedTransform;
                }
            }
            
            if (ProjectData != null && Data != null)
            {
                // PrecacheImageLayers takes the same lock, so layer painting and cache filling
                // never run at the same time.
                lock(ProjectData)
                {
                    foreach (ILayer layer in data)
                    {
                        try
                        {
                            // Each layer is isolated, so one failing layer does not stop the
                            // others from painting.
                            DrawLayer(layer, gfx, client, dirty);
                        }
                        catch(Exception e)
                        {
                            Log.WriteException(string.Format("Error in viewer while drawing layer {0}", layer.ToString()), "InternalError", GetType().Name, e);                            
                        }
                    }

                    try
                    {
                        DrawDragMarker(gfx);
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Error in viewer while drawing drag marker.", "InternalError", GetType().Name, e);
                    }
                }
            }

            // Tile and annotation creation bands share the CadetBlue pen; a plain area selection
            // uses the dashed yellow pen.
            if (areaSelection != null)
            {
                try
                {
                    switch (areaSelection.Operation)
                    {
                        case AreaSelection.Operations.CreateTiles:
                            areaSelection.Draw(gfx, newTilesPen);
                            break;
                        case AreaSelection.Operations.CreateAnnotation:
                            areaSelection.Draw(gfx, newTilesPen);
                            break;
                        case AreaSelection.Operations.AreaSelection:
                            areaSelection.Draw(gfx, AreaSelectionPen);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException("Error in viewer while drawing selection rectangle", "InternalError", GetType().Name, e);
                }
            }

            if (activeRuler != null && !HideAllAnnotations)
            {
                try
                {
                    DrawRuler(activeRuler, gfx);
                }
                catch (Exception e)
                {
                    Log.WriteException("Error in viewer while drawing ruler", "InternalError", GetType().Name, e);
                }
            }

            if (!HideAllAnnotations)
            {
                // The transform and hints are saved separately as well as through gfx.Save, and
                // the finally block restores both, because the FOV code below resets and rewrites
                // the transform several times.
                GraphicsState savedState = gfx.Save();
                Matrix oldTransform = gfx.Transform;
                var oldTextRenderingHint = gfx.TextRenderingHint;
                var oldSmoothingMode = gfx.SmoothingMode;
                try
                {
                    gfx.SmoothingMode = SmoothingMode.AntiAlias;
                    gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    // Both rotations are in degrees. The crosshair and the FOV box are turned by
                    // viewer rotation minus FOV rotation.
                    float viewerRotation = (float)this.viewportTransform.GetViewerRotation().GetValue(AngleUnit.Degrees);
                    float fovRotation = 0;
                    if (!currentFieldOfView.IsEmpty)
                    {
                        fovRotation = (float)currentFieldOfView.RotationAngle.Degrees;
                    }

                    // the current stage position is in limits,
                    // i.e to the stage crosshair
                    if (this.currentStagePosition.X != null && this.currentStagePosition.Y != null)
                    {
                        // Rotations are prepended and the translation appended, so the cross is
                        // turned about its own centre and then moved onto the stage position. When
                        // the FOV is out of limits the cross is left out and the box below gets
                        // diagonals instead.
                        var stageP = this.viewportTransform.StageToView((double)this.currentStagePosition.X, (double)this.currentStagePosition.Y);
                        gfx.RotateTransform(-fovRotation);
                        gfx.RotateTransform(viewerRotation);
                        if (FovState != FovState.NotInLimits)
                        {
                            gfx.TranslateTransform(stageP.X, stageP.Y, MatrixOrder.Append);
                            gfx.DrawLine(StagePositionPen, -positionCrossSize, 0, positionCrossSize, 0);
                            gfx.DrawLine(StagePositionPen, 0, -positionCrossSize, 0, positionCrossSize);
                        }
                    }

                    // paint fov rectangle
                    if (!currentFieldOfView.IsEmpty)
                    {
                        // Top-left corner and size of the FOV in view pixels.
                        var loc = this.viewportTransform.StageToView(currentFieldOfView.GetTopLeftAsPointLength());
                        var size = this.viewportTransform.StageToView(currentFieldOfView.GetAsSizeLength());
                        // The sequence rotates the box about its own centre by -fovRotation, then
                        // by the viewer rotation about its top-left corner, then moves it to loc,
                        // so the rectangle is drawn from (0, 0) in local coordinates.
                        gfx.ResetTransform();
                        gfx.TranslateTransform(-size.Width / 2, -size.Height / 2);
                        gfx.RotateTransform(-fovRotation, MatrixOrder.Append);
                        gfx.TranslateTransform(size.Width / 2, size.Height / 2, MatrixOrder.Append);
                        gfx.RotateTransform(viewerRotation, MatrixOrder.Append);
                        gfx.TranslateTransform(loc.X, loc.Y, MatrixOrder.Append);
                        // Out of focus gives a dashed outline, out of limits a crossed-out box,
                        // and any other state a solid outline.
                        if (FovState == FovState.NotInFocus)
                        {
                            gfx.DrawRectangle(StagePositionInvalidPen, 0, 0, size.Width, size.Height);
                        }
                        else if (FovState == FovState.NotInLimits)
                        {
                            gfx.DrawRectangle(StagePositionDisabledPen, 0, 0, size.Width, size.Height);
                            gfx.DrawLine(StagePositionDisabledPen, 0, 0, size.Width, size.Height);
                            gfx.DrawLine(StagePositionDisabledPen, size.Width, 0, 0, size.Height);
                        }
                        else
                        {
                            gfx.DrawRectangle(StagePositionPen, 0, 0, size.Width, size.Height);
                        }

                        // pannel
                        StringFormat sfCenter = new StringFormat();
                        // Centred both ways so the label sits in the middle of each panel.
                        sfCenter.Alignment = StringAlignment.Center;
                        sfCenter.LineAlignment = StringAlignment.Center;

                        var fovWidth = currentFieldOfView.Width.ToRendarioType();
                        var bottomLabelText = fovWidth.ToString("0");
                        var measurement = gfx.MeasureString(bottomLabelText, SystemFonts.DefaultFont);
                        // Panels are 1.4 times the text height, leaving a margin around the label.
                        var panelHeight = (int)(measurement.Height * 1.4);
                        var relativeRotation = (viewerRotation - fovRotation)%180;
                        // To allow some margin for pi/2 calculation errors
                        if (relativeRotation > 90)
                        {
                            // Adding 180 degrees turns text that would be upside down the right
                            // way up. Example: viewer 120 and FOV 0 give 120, which becomes 300,
                            // the same as -60 degrees.
                            relativeRotation += 180;
                        }
                        // The mirror case: -120 becomes -300, the same as +60 degrees.
                        if (relativeRotation < -90)
                        {
                            relativeRotation -= 180;
                        }

                        //bottom panel
                        if (measurement.Width < size.Width)
                        {
                            // The width label is drawn only when its text fits within the box's
                            // pixel width.
                            var bottomRect = new RectangleF(0, size.Height, size.Width, panelHeight);
                            gfx.FillRectangle(FovTextBgBrush, bottomRect);
                            gfx.DrawRectangle(StagePositionPen, bottomRect.Left, bottomRect.Top, bottomRect.Width, bottomRect.Height);
                            // gfx.Transform returns a copy, so the panel anchor is mapped into
                            // device pixels without changing the Graphics. The transform is then
                            // reset so the text turns only by relativeRotation, and the saved
                            // matrix is put back afterwards.
                            var transform = gfx.Transform;
                            var textLocation = new PointF(size.Width/2, size.Height + panelHeight/2);
                            var points = new[] { textLocation };
                            gfx.Transform.TransformPoints(points);
                            gfx.ResetTransform();
                            gfx.RotateTransform(relativeRotation, MatrixOrder.Append);
                            gfx.TranslateTransform(points[0].X, points[0].Y, MatrixOrder.Append);
                            var scaleLengthRect = new RectangleF(-size.Width/2, -panelHeight/2, size.Width, panelHeight);
                            gfx.DrawString(bottomLabelText, SystemFonts.DefaultFont, ScaleBarBrush, scaleLengthRect, sfCenter);
                            gfx.Transform = transform;
                        }


                        // top panel
                        if (!String.IsNullOrEmpty(FovDescriptor.Label))
                        {
                            // The top panel is drawn only when the label fits the box width. It
                            // does not restore the transform because it is the last drawing in the
                            // block, and the finally block below restores it.
                            var labelTextSize = gfx.MeasureString(FovDescriptor.Label, SystemFonts.DefaultFont).Width;
                            if (labelTextSize < size.Width)
                            {
                                // One pixel shorter than the panel so its outline does not overlap
                                // the FOV box edge.
                                var topRect = new RectangleF(0, -panelHeight, size.Width, panelHeight - 1);
                                gfx.FillRectangle(LabelBackgroundBrush, topRect);
                                gfx.DrawRectangle(LabelBackgroundEdgePen, topRect.Left, topRect.Top, topRect.Width, topRect.Height);
                                var points = new[] { new PointF(size.Width / 2, -panelHeight / 2) };
                                gfx.Transform.TransformPoints(points);
                                gfx.ResetTransform();
                                gfx.RotateTransform(relativeRotation, MatrixOrder.Append);
                                gfx.TranslateTransform(points[0].X, points[0].Y, MatrixOrder.Append);
                                var surfaceRect = new RectangleF(-size.Width / 2, -panelHeight / 2, size.Width, panelHeight);
                                gfx.DrawString(FovDescriptor.Label, SystemFonts.DefaultFont, LabelBrush, surfaceRect, sfCenter);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException("Error in viewer while drawing stage position", "InternalError", GetType().Name, e);
                }
                finally
                {
                    // Restored in the finally block so a failure in the FOV code cannot leave
                    // later items drawn rotated.
                    gfx.Transform = oldTransform;
                    gfx.TextRenderingHint = oldTextRenderingHint;
                    gfx.SmoothingMode = oldSmoothingMode;
                    gfx.Restore(savedState);
                }
            }

            try
            {
                // Alignment points are drawn even when HideAllAnnotations is set.
                DrawAlignmentPoints(gfx, client);
            }
            catch (Exception e)
            {
                Log.WriteException("Error in viewer while drawing alignment points", "InternalError", GetType().Name, e);
            }
            
            if (!HideScaleBar)
            {
                try
                {
                    if (!wholeClientRect.IsEmpty)
                    {
                        // DrawScaleBar returns the top-right corner of its panel, and the rotation
                        // dial is stacked directly above that point.
                        var bottomRight = DrawScaleBar(gfx, client, wholeClientRect);
                        if (!HideAllAnnotations)
                            DrawRotationControl(gfx, bottomRight, client, wholeClientRect);
                    }
                    else
                    {
                        var bottomRight = DrawScaleBar(gfx, client, client);
                        if (!HideAllAnnotations)
                            DrawRotationControl(gfx, bottomRight, client, client);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException("Error in viewer while drawing scale bar", "InternalError", GetType().Name, e);
                }
            }

            if (viewerObjectsService != null && !HideAllAnnotations)
            {
                // Guid.Empty asks for objects not attached to any layer; objects bound to a tile
                // layer are painted in DrawTileLayer through PaintForLayer.
                viewerObjectsService.PaintFree(gfx, viewportTransform, Guid.Empty);
            }

            // The grey frame marks the control's edge on screen and is left out of offline
            // renders.
            if (!OfflineDrawing)
            {
                gfx.DrawRectangle(borderPen, client);
            }

            // Subscribers are notified after every part has been attempted, including parts that
            // failed and were logged.
            if(PaintCompleted != null)
            {
                PaintCompleted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Converts the three stage points to pixels and draws cyan and magenta lines from point 1
        /// to points 2 and 3, when both ends are enabled. The points are drawn after the lines so
        /// their circles sit on top.
        /// </summary>
        private void DrawAlignmentPoints(Graphics gfx, Rectangle client)
        {
            if (AlignmentModeEnabled)
            {
                var p1 = viewportTransform.StageToView(AlignmentPoint1);
                var p2 = viewportTransform.StageToView(AlignmentPoint2);
                var p3 = viewportTransform.StageToView(AlignmentPoint3);

                if (AlignmentPoint2Enabled && AlignmentPoint1Enabled)
                {
                    gfx.DrawLine(alignmentLinePen, p1.X, p1.Y, p2.X, p2.Y);
                }

                if (AlignmentPoint3Enabled && AlignmentPoint1Enabled)
                {
                    gfx.DrawLine(alignmentLine2Pen, p1.X, p1.Y, p3.X, p3.Y);
                }

                if (AlignmentPoint1Enabled)
                {
                    DrawAlignmentPoint(gfx, p1, alignmentPoint1Pen, alignmentPoint1CrossPen);
                }
                if (AlignmentPoint2Enabled)
                {
                    DrawAlignmentPoint(gfx, p2, alignmentPoint2Pen, alignmentPoint2CrossPen);
                }
                if (AlignmentPoint3Enabled)
                {
                    DrawAlignmentPoint(gfx, p3, alignmentPoint3Pen, alignmentPoint3CrossPen);
                }
            }
        }

        /// <summary>
        /// A cross whose arms equal the circle radius, with the circle over it, centred on the
        /// pixel point.
        /// </summary>
        private static void DrawAlignmentPoint(Graphics gfx, Point pixelPoint, Pen circlePen, Pen crossPen)
        {
            gfx.DrawLine(crossPen, pixelPoint.X - AlignmentPointCircleRadius, pixelPoint.Y,
                pixelPoint.X + AlignmentPointCircleRadius, pixelPoint.Y);
            gfx.DrawLine(crossPen, pixelPoint.X, pixelPoint.Y - AlignmentPointCircleRadius, pixelPoint.X,
                pixelPoint.Y + AlignmentPointCircleRadius);
            gfx.DrawEllipse(circlePen, pixelPoint.X - AlignmentPointCircleRadius, pixelPoint.Y - AlignmentPointCircleRadius,
                AlignmentPointCircleRadius * 2, AlignmentPointCircleRadius * 2);
        }

        /// <summary>
        /// Marks each fiducial that has a user location with a 2 by 1.5 mm box, converted to pixels
        /// at the current zoom, and centres its name horizontally above the box.
        /// </summary>
        private void DrawFiducialPlaces(Graphics gfx, HolderOutlineLayer holderOutlineLayer, Rectangle client, Rectangle dirty)
        {
            var font = new Font(FontFamily.GenericSerif, captionHeightPixels);
            var pen = new Pen(Color.Yellow, 1f);
            foreach (var fiducial in holderOutlineLayer.Holder.Fiducials)
            {
                if (fiducial.UserLocation != null)
                {
                    var width = viewportTransform.StageToView(new Length(2, LinearUnit.Millimeters));
                    var height = viewportTransform.StageToView(new Length(1.5, LinearUnit.Millimeters));
                    var location = (PointF)viewportTransform.StageToView(fiducial.UserLocation.Value);
                    gfx.DrawRectangle(pen, location.X - width / 2, location.Y - height / 2, width, height);
                    var label = fiducial.Name;
                    var labelSize = gfx.MeasureString(label, font);
                    gfx.DrawString(label, font, Brushes.Yellow, new PointF(location.X - labelSize.Width / 2, location.Y - width / 2 - labelSize.Height));
                }
            }
        }

        /// <summary>
        /// Top-level layers start at full opacity; nested layers receive the opacity passed down to
        /// them.
        /// </summary>
        void DrawLayer(ILayer layer, Graphics gfx, Rectangle client, Rectangle dirty)
        {
            DrawLayer(layer, gfx, client, dirty, 1.0);
        }

        /// <summary>
        /// Gets the pyramid for the layer's Guid, maps the layer's visible bounds through the view
        /// and then the layer transform into device points, and paints with an identity Graphics
        /// transform, because those points are already pixels. The caption is drawn even when no
        /// pyramid exists yet.
        /// </summary>
        private void DrawImagePyramidLayer(Graphics gfx, IVisibleLayer pyramidLayer,
            double finalOpacity, Rectangle client, Rectangle dirty)
        {
            var layerTransform = viewportTransform.TransformForLayer(pyramidLayer);

            if (ImagePyramidProvider != null)
            {
                ImagePyramid pyramid = ImagePyramidProvider.Get(pyramidLayer.Guid);
                if (pyramid != null)
                {
                    Rectangle sourceRect = new Rectangle(Point.Empty, pyramid.ImageSize);

                    System.Windows.Point[] destPoints = this.viewportTransform.GetDestPoints(pyramidLayer.GetVisibleBounds());
                    var attributes = imageAttributes;
                    // At full opacity no image attributes are passed, so the plain paint path is
                    // used.
                    if (NoOpacityChange(pyramidLayer, finalOpacity))
                        attributes = null;

                    var gfxOldTransform = gfx.Transform;
                    layerTransform.Transform(destPoints);
                    // Identity is required here; the destination points already include every
                    // transform, and the current one would apply twice.
                    gfx.Transform = new Matrix();
                    DrawImagePyramid(pyramid, destPoints, sourceRect, gfx, attributes);
                    gfx.Transform = gfxOldTransform;
                }
            }
            
            DrawLayerTitle(gfx, pyramidLayer, client, finalOpacity, pyramidLayer.IsSelected ? Color.Cyan : Color.Aquamarine);
        }

        private static bool NoOpacityChange(IVisibleLayer pyramidLayer, double finalOpacity)
        {
            // True when the final opacity is 1 or more, which lets the caller drop the image
            // attributes.
            return finalOpacity >= 1;
        }

        /// <summary>
        /// Returns the power of ten that brings a magnitude to 1 or more. Example: 0.00037 needs
        /// four multiplications, so the factor is 10000. A zero length gives 1.
        /// </summary>
        private int CalculateScaleFactor(double rawValue)
        {
            int scaleFactor = 1;

            if (rawValue < 0)
                rawValue =  -rawValue;

            // Only magnitudes strictly between 0 and 1 change the factor. Zero, values of 1 or
            // more, and NaN return 1, so 250 yields 1 and 0.04 yields 100.
            while (rawValue > 0 && rawValue < 1)
            {
                scaleFactor *= 10;
                rawValue *= 10;
            }

            return scaleFactor;
        }

        /// <summary>
        /// Draws the viewer rotation in one of two forms. Unlinked, it is an open arc with an
        /// arrowhead and the angle inside, shown only when the rotation is not near zero. Linked to
        /// scan rotation, it is a full circle with a needle and the angle underneath, always shown.
        /// Either panel is anchored with its bottom-right at bottomRight.
        /// </summary>
        private void DrawRotationControl(Graphics gfx, Point bottomRight, Rectangle client, Rectangle wholeClient)
        {
            var rotationAngle = viewportTransform.GetViewerRotation().GetValue(AngleUnit.Radians);
            // Converts radians to degrees.
            double rotationDegrees = rotationAngle/(2*Math.PI)*360;
            const int offsetY = 0;
            const int paddingX = 5;
            const int paddingY = 5;
            const int outlineW = 1;
            // The font is created once per instance: height scales with wholeClientRect above 800
            // pixels, so 1600 with an 8.25 pt default gives 16.5 pt. Later changes to
            // WholeClientRect do not resize it.
            if (rotationControlFont == null)
            {
                float fontHeight;
                if (wholeClientRect.Height > 800)
                    fontHeight = wholeClientRect.Height * SystemFonts.DefaultFont.SizeInPoints / 800;
                else
                    fontHeight = SystemFonts.DefaultFont.SizeInPoints;
                rotationControlFont = new Font(SystemFonts.DefaultFont.FontFamily, fontHeight, GraphicsUnit.Point);
            }
            if (!LinkedLinkedWithScanRotation)
            {
                // Rotations under 0.01 degrees leave the unlinked dial hidden.
                if (Math.Abs(rotationDegrees) < 0.01)
                    return;

                // The dial diameter is the width of the widest expected label, so any angle text
                // fits inside the circle.
                SizeF textSize = gfx.MeasureString("-000.0° ", rotationControlFont);
                int dialSize = (int)textSize.Width;
                int panelWidth = dialSize + 2*paddingX;
                int panelHeight = dialSize + 2*paddingY;
                Point panelPos = new Point(bottomRight.X - panelWidth, bottomRight.Y - offsetY - panelHeight);
                gfx.FillRectangle(RotationControlBackground, panelPos.X, panelPos.Y, panelWidth, panelHeight);
                InterpolationMode savedInterpolationMode = gfx.InterpolationMode;
                SmoothingMode savedSmoothingtMode = gfx.SmoothingMode;
                gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gfx.SmoothingMode = SmoothingMode.HighQuality;
                // GDI+ angles run clockwise from the positive x axis. Starting at -80 and sweeping
                // 330 degrees leaves a 30-degree gap around 12 o'clock and puts the arrowhead at
                // its left side. The thick black arc goes first so the white one shows as
                // outlined.
                gfx.DrawArc(RotationOutlineDialPen, panelPos.X + paddingX, panelPos.Y + paddingY, dialSize, dialSize, -80, 330);
                gfx.DrawArc(RotationDialPen, panelPos.X + paddingX, panelPos.Y + paddingY, dialSize, dialSize, -80, 330);
                gfx.InterpolationMode = savedInterpolationMode;
                gfx.SmoothingMode = savedSmoothingtMode;
                // Folds the angle into -180 to 180, so 270 displays as -90.
                if (rotationDegrees > 180)
                    rotationDegrees -= 360;
                if (rotationDegrees < -180)
                    rotationDegrees += 360;

                var rotationDegreesText = rotationDegrees.ToString("0.0");
                SizeF textSize2 = gfx.MeasureString(rotationDegreesText, rotationControlFont);
                PointF pos = new PointF(panelPos.X + paddingX + dialSize/2f - textSize2.Width/2,
                        panelPos.Y + paddingY + dialSize/2f - textSize2.Height/2);

                // Draw the outline
                pos.X -= outlineW;
                // The label is drawn at one-pixel offsets left, right, up and down to build a dark
                // halo, then drawn at the centre on top.
                gfx.DrawString(rotationDegreesText + "°", rotationControlFont, RotationTextOutlineBrush, pos);
                pos.X += 2*outlineW;
                gfx.DrawString(rotationDegreesText + "°", rotationControlFont, RotationTextOutlineBrush, pos);
                pos.X -= outlineW;
                pos.Y -= outlineW;
                gfx.DrawString(rotationDegreesText + "°", rotationControlFont, RotationTextOutlineBrush, pos);
                pos.Y += 2*outlineW;
                gfx.DrawString(rotationDegreesText + "°", rotationControlFont, RotationTextOutlineBrush, pos);

                // Draw the text itself
                pos.Y -= outlineW;
                gfx.DrawString(rotationDegreesText + "°", rotationControlFont, RotationTextOutlineBrush, pos);
                gfx.DrawString(rotationDegreesText + "°", rotationControlFont, RotationTextBrush, pos);
            }
            else
            {
                // The panel is one text line taller because the label goes below the dial instead
                // of inside it.
                SizeF textSize = gfx.MeasureString("-000.0° ", rotationControlFont);
                int dialSize = (int)textSize.Width;
                var panelWidth = dialSize + 2*paddingX;
                var panelHeight = dialSize + 2*paddingY + (int)textSize.Height;
                Point panelPos = new Point(bottomRight.X - panelWidth, bottomRight.Y - offsetY - panelHeight);
                gfx.FillRectangle(RotationControlBackground, panelPos.X, panelPos.Y, panelWidth, panelHeight);
                var savedInterpolationMode = gfx.InterpolationMode;
                var savedSmoothingtMode = gfx.SmoothingMode;
                gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gfx.SmoothingMode = SmoothingMode.HighQuality;
                gfx.DrawEllipse(RotationOutlineDialPen, panelPos.X + paddingX, panelPos.Y + paddingY, dialSize, dialSize);
                gfx.DrawEllipse(ScanRotationDialPen, panelPos.X + paddingX, panelPos.Y + paddingY, dialSize, dialSize);
                // Sine for x and minus cosine for y make 0 radians point straight up and positive
                // angles turn clockwise on screen; 90 degrees points right.
                gfx.DrawLine(ScanRotationDialPen, panelPos.X + paddingX + dialSize / 2f, panelPos.Y + paddingY + dialSize / 2f,
                    (float)Math.Sin(rotationAngle) * dialSize / 2 + (panelPos.X + paddingX + dialSize / 2f),
                    -(float)Math.Cos(rotationAngle) * dialSize / 2 + (panelPos.Y + paddingY + dialSize / 2f));
                gfx.InterpolationMode = savedInterpolationMode;
                gfx.SmoothingMode = savedSmoothingtMode;
                if (rotationDegrees > 180)
                    rotationDegrees -= 360;
                if (rotationDegrees < -180)
                    rotationDegrees += 360;

                // In the 0-to-360 format, negative angles are shifted up, so -90 displays as
                // 270.0.
                if (Use360ScanRotationFormat && rotationDegrees < 0)
                {
                    rotationDegrees += 360;
                }

                var rotationDegreesText = rotationDegrees.ToString("0.0");
                SizeF textSize2 = gfx.MeasureString(rotationDegreesText, rotationControlFont);
                // The label is centred under the dial.
                PointF pos = new PointF(panelPos.X + paddingX + dialSize/2f - textSize2.Width/2,
                    panelPos.Y + paddingY + dialSize + textSize2.Height/2);

                // Draw the outline
                pos.X -= outlineW;
                gfx.DrawString(rotationDegreesText + "°", rotationControlFont, RotationTextOutlineBrush, pos);
                pos.X += 2*outlineW;
                gfx.DrawString(rotationDegreesText + "°", rotationControlFont, RotationTextOutlineBrush, pos);
                pos.X -= outlineW;
                pos.Y -= outlineW;
                gfx.DrawString(rotationDegreesText + "°", rotationControlFont, RotationTextOutlineBrush, pos);
                pos.Y += 2*outlineW;
                gfx.DrawString(rotationDegreesText + "°", rotationControlFont, RotationTextOutlineBrush, pos);

                // Draw the text itself
                pos.Y -= outlineW;
                gfx.DrawString(rotationDegreesText + "°", rotationControlFont, RotationTextOutlineBrush, pos);
                gfx.DrawString(rotationDegreesText + "°", rotationControlFont, ScanRotationTextBrush, pos);
            }
        }

        /// <summary>
        /// Builds a scale bar that fits the bottom-right corner and returns the panel's top-right
        /// corner for the rotation dial. The candidate width is a quarter of the whole client minus
        /// padding (at least 50 px). Its stage length is rounded down to one significant digit when
        /// below 1, or to a whole number otherwise, and the pixel width shrinks by the same ratio.
        /// Example: 300 px meaning 0.00037 becomes 0.0003 and 243 px.
        /// </summary>
        private Point DrawScaleBar(Graphics gfx, Rectangle client, Rectangle wholeClient)
        {
            int paddingX = 5;
            int paddingY = 5;
            int fontHeight = 7;
            int lineWidth = 1;
            const int minScaleBarWidth = 50;
            
            float fontHeightF;
            // Above 800 pixels of height, fonts, padding and line width grow in proportion. The
            // multiplications are integer, so with a height of 1200 the font height is 10, the
            // padding 7 and the line width 1.
            if (wholeClientRect.Height > 800)
            {
                fontHeightF = wholeClientRect.Height * SystemFonts.DefaultFont.SizeInPoints / 800;
                fontHeight = fontHeight * wholeClientRect.Height / 800;
                paddingX = (int)Math.Ceiling((double)(paddingX*wholeClientRect.Height/800));
                paddingY = (int)Math.Ceiling((double)(paddingY*wholeClientRect.Height/800));
                lineWidth = (int)Math.Ceiling((double)(lineWidth*wholeClientRect.Height/800));
            }
            else
            {
                fontHeightF = SystemFonts.DefaultFont.SizeInPoints;
            }

            var maxScaleBarWidth = wholeClient.Size.Width/4 - 2*paddingX;
            // Keeps the bar at least 50 pixels on narrow views.
            maxScaleBarWidth = maxScaleBarWidth < minScaleBarWidth ? minScaleBarWidth : maxScaleBarWidth;
            var halfBarHeight = fontHeight/2;
            var barViewSize = new Size(maxScaleBarWidth, 2*halfBarHeight);
            // Uses the whole-view transform so the bar matches the full view even when painting a
            // sub-rectangle.
            var barLength = WholeViewportTransform.ViewToStage(barViewSize);
            var barWidth = barLength.Width.RawValue;

            var scaleFactor = CalculateScaleFactor(barWidth);
            // Example: 0.00037 with factor 10000 is 3.7, floored to 3 and divided back to 0.0003.
            barWidth = Math.Floor(scaleFactor*barWidth)/scaleFactor;
            // Shrinks the pixel width by the same ratio so the bar still matches the rounded
            // length.
            maxScaleBarWidth = (int)(maxScaleBarWidth*barWidth/barLength.Width.RawValue);
            // Writes the rounded value back so the label shows the rounded length.
            barLength.Width.RawValue = barWidth;
            var panelWidth = 2*paddingX + maxScaleBarWidth;
            panelWidth = panelWidth < minScaleBarWidth ? minScaleBarWidth : panelWidth;

            // The panel's bottom-right is the client's bottom-right corner. panelSize holds that
            // corner point, not a size.
            var panelLocation = new Point(wholeClient.Left + wholeClient.Size.Width - panelWidth,
                wholeClient.Top + wholeClient.Size.Height - 2*paddingY - fontHeight);
            var panelSize = new Point(wholeClient.Left + wholeClient.Size.Width,
                wholeClient.Top + wholeClient.Size.Height);

            // The bar runs across the vertical middle of the text-height band, and end ticks span
            // the full band at each end.
            var barLeft = new Point(panelLocation.X, panelLocation.Y);
            barLeft.Offset((panelWidth - maxScaleBarWidth)/2, paddingY + halfBarHeight);
            var barRight = new Point(barLeft.X + maxScaleBarWidth - lineWidth, barLeft.Y);
            var barLeftBottom = new Point(barLeft.X, panelLocation.Y + paddingY);
            var barLeftTop = new Point(barLeft.X, panelLocation.Y + paddingY + fontHeight - 1);
            var barRightBottom = new Point(barRight.X, panelLocation.Y + paddingY);
            var barRightTop = new Point(barRight.X, panelLocation.Y + paddingY + fontHeight - 1);
                

            using (var labelFont = new Font(SystemFonts.DefaultFont.FontFamily, fontHeightF, GraphicsUnit.Point))
            {
                var ex = string.Format("{0}", barLength.Width.ToString("0.##"));
                var layerSizeSize = gfx.MeasureString(ex, labelFont);
                var layerSizeHeight = (int)Math.Ceiling(layerSizeSize.Height);
                // Raises the panel top, if needed, so the label above the bar fits inside the dark
                // background.
                var panelTop = barLeft.Y - layerSizeHeight - (paddingY + 2*lineWidth);
                if (panelLocation.Y > panelTop)
                    panelLocation.Y = panelTop;

                gfx.FillRectangle(ScaleBarBorderBrush, 
                    panelLocation.X, panelLocation.Y, 
                    panelSize.X - panelLocation.X, 
                    panelSize.Y - panelLocation.Y);

                // Pens are rebuilt per paint with widths scaled by lineWidth and are disposed
                // below. The black pen is three times wider, so the white bar drawn over it
                // appears outlined.
                var scaleBarOutline = new Pen(ScaleBarOutlinePen.Color, lineWidth*ScaleBarOutlinePen.Width);
                scaleBarOutline.StartCap = ScaleBarOutlinePen.StartCap;
                scaleBarOutline.EndCap = ScaleBarOutlinePen.EndCap;
                var scaleBar = new Pen(ScaleBarPen.Color, lineWidth*ScaleBarPen.Width);
                scaleBar.StartCap = ScaleBarPen.StartCap;
                scaleBar.EndCap = ScaleBarPen.EndCap;
                gfx.DrawLine(scaleBarOutline, barLeft, barRight);
                gfx.DrawLine(scaleBarOutline, barLeftBottom, barLeftTop);
                gfx.DrawLine(scaleBarOutline, barRightBottom, barRightTop);
                gfx.DrawLine(scaleBar, barLeft, barRight);
                gfx.DrawLine(scaleBar, barLeftBottom, barLeftTop);
                gfx.DrawLine(scaleBar, barRightBottom, barRightTop);
                scaleBarOutline.Dispose();
                scaleBar.Dispose();

                var sf = new StringFormat();
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Far;

                // Far line alignment puts the label's bottom just above the bar, centred on it.
                var textLocation = new PointF((barLeft.X + barRight.X)/2, barLeft.Y - 2*lineWidth);
                
                textLocation.X -= lineWidth;
                gfx.DrawString(ex, labelFont, ScaleBarOutlineBrush, textLocation, sf);
                textLocation.X += 2*lineWidth;
                gfx.DrawString(ex, labelFont, ScaleBarOutlineBrush, textLocation, sf);
                textLocation.X -= lineWidth;
                textLocation.Y -= lineWidth;
                gfx.DrawString(ex, labelFont, ScaleBarOutlineBrush, textLocation, sf);
                textLocation.Y += 2*lineWidth;
                gfx.DrawString(ex, labelFont, ScaleBarOutlineBrush, textLocation, sf);
                textLocation.Y -= lineWidth;
                gfx.DrawString(ex, labelFont, ScaleBarBrush, textLocation, sf);
                sf.Dispose();
            }
            // The top-right of the background panel becomes the bottom-right anchor of the
            // rotation dial.
            return new Point(panelSize.X, panelLocation.Y);
        }

        private void DrawAnnotationCrosshair(Graphics gfx, Pen pen, SolidBrush brush, float x, float y, string text, Pen outlinePen)
        {
            // crosshair
            gfx.DrawLine(pen, x - positionCrossSize, y, x + positionCrossSize, y);
            // The label is centred horizontally above the cross. A selected annotation also gets
            // an outline box padded around the label.
            gfx.DrawLine(pen, x, y - positionCrossSize, x, y + positionCrossSize);

            // Label
            var fontSize = gfx.MeasureString(text, wdLabelFont);
            var labelX = x - fontSize.Width / 2;
            var labelY = y - positionCrossSize - fontSize.Height;
            gfx.DrawString(text, wdLabelFont, brush, labelX, labelY);

            if (outlinePen != null)
            {
                gfx.DrawRectangle(outlinePen,labelX-positionCrossSize, labelY-positionCrossSize, 
                    fontSize.Width + captionHeightPixels, fontSize.Height + captionHeightPixels*2);
            }
        }

        /// <summary>
        /// Point annotations get a crosshair and label at their first mapped corner. Area
        /// annotations get a filled polygon at finalOpacity times FillOpacity plus an outline at
        /// finalOpacity: 0.5 and 0.4 give fill alpha 51 and outline alpha 127. While the selected
        /// area is being resized, the outline and lollipop are left to DrawDragMarker.
        /// </summary>
        private void DrawAnnotationLayer(Graphics gfx, AnnotationLayer annotationLayer, 
            double finalOpacity, Rectangle client, Rectangle dirty)
        {
            System.Windows.Point[] points = this.viewportTransform.LayerToView(annotationLayer, annotationLayer.GetVisibleBounds());

            var c = annotationLayer.Color;
            // draw cross-hair
            if (!annotationLayer.IsArea)
            {
                // Point annotations use the layer colour at full alpha regardless of finalOpacity.
                var pen = new Pen(c, 1);
                var brush = new SolidBrush(c);
                Pen outlinePen = null;
                if (annotationLayer.IsSelected)
                    outlinePen = new Pen(selectedLayerOutlineColor, 1);

                var pF = points[0].ToPointF();
                DrawAnnotationCrosshair(gfx, pen, brush, pF.X, pF.Y, annotationLayer.DisplayName, outlinePen);
            }
            else
            {
                if (annotationLayer.IsSelected)
                    c = selectedLayerOutlineColor;

                c = Color.FromArgb((int)(finalOpacity*255), c);
                var pen = new Pen(c, 1);
                var brush = new SolidBrush(Color.FromArgb((int)(finalOpacity*annotationLayer.FillOpacity*255), annotationLayer.Color));
                gfx.FillPolygon(brush, points.ToPointFArray());
                
                if (annotationLayer.IsSelected && currentDrag != null && currentDrag.Mode == DragHandler.DragMode.Resize)
                    return;
                if (annotationLayer.IsSelected && annotationLayer.CanMove)
                    DrawLayerLollipop(gfx, annotationLayer, c);
                gfx.DrawPolygon(pen, points.ToPointFArray());
            }
        }

        /// <summary>
        /// Red means fiducials exist but are not yet initialised; otherwise green. The outline is
        /// drawn in the holder's layer space, fiducial markers at their layer positions, cyan
        /// markers at targets for the current stage angle, and a white 2 by 1.5 mm box at the
        /// selected expected fiducial position.
        /// </summary>
        private void DrawHolder(Graphics gfx, HolderOutlineLayer holderOutlineLayer,
            double finalOpacity, Rectangle client, Rectangle dirty)
        {
            Pen pen;
            if (holderOutlineLayer.Holder.HasFiducials && !holderOutlineLayer.Holder.FiducialInitialized)
            {
                // Width 0 draws one device pixel wide even under the layer transform used for the
                // outline.
                pen = new Pen(Color.Red, 0);
            }
            else
            {
                pen = new Pen(Color.LightGreen, 0);
            }

            var savedTransform = gfx.Transform;
            try
            {
                var layerTransform = viewportTransform.TransformForLayer(holderOutlineLayer);
                gfx.Transform = layerTransform.ToDrawing2dMatrix();
                // The transform is restored in finally so a failure here cannot leave the markers
                // below drawn in layer space.
                DrawHolderOutline(gfx, pen, holderOutlineLayer.Holder.HolderDefinition);
            }
            finally
            {
                gfx.Transform = savedTransform;
            }

            var holderFiducialPen = pen;
            foreach (var fiducialLocation in holderOutlineLayer.FiducialLocations())
            {
                var fiducialCenterLocation = viewportTransform.LayerToView(holderOutlineLayer, fiducialLocation);
                DrawHolderFiducialOutline(gfx, holderFiducialPen, fiducialCenterLocation.ToPointF(), finalOpacity,
                    client, dirty);
            }

            var targetPen = new Pen(Color.Cyan, 1);
            // Without a stage rotation the targets are computed for Angle.Empty.
            var angle = CurrentStagePosition.HasR ? (Angle)CurrentStagePosition.R : Angle.Empty;
            foreach (var fiducialLocation in holderOutlineLayer.FiducialTargets(angle))
            {
                var fiducialCenterLocation = viewportTransform.StageToView(fiducialLocation);
                DrawHolderFiducialOutline(gfx, targetPen, (PointF)fiducialCenterLocation, finalOpacity,
                    client, dirty);
            }

            var activeTargetPen = new Pen(Color.White, 2);
            var fiducialPosition = holderOutlineLayer.GetSelectedExpectedFiducialPosition(angle);
            if (fiducialPosition != null)
            {
                var width = viewportTransform.StageToView(new Length(2, LinearUnit.Millimeters));
                var height = viewportTransform.StageToView(new Length(1.5, LinearUnit.Millimeters));
                var location = (PointF)viewportTransform.StageToView(fiducialPosition);
                gfx.DrawRectangle(activeTargetPen, location.X - width / 2, location.Y - height/2, width, height);
            }
        }

        /// <summary>
        /// Draws the holder's vector graphics and sample-area labels in the current transform.
        /// Every Y is negated because holder Y grows upward while drawing Y grows downward.
        /// Polylines and curves need at least two points; ellipses become arcs when a start angle
        /// is set.
        /// </summary>
        public static void DrawHolderOutline(System.Drawing.Graphics gfx, System.Drawing.Pen pen, HolderDefinition holderDefinition)
        {
            foreach (var vectorObject in holderDefinition.VectorGraphics)
            {
                if (vectorObject is PolyLine)
                {
                    var polyLine = vectorObject as PolyLine;
                    if (polyLine.Points.Count > 1)
                    {
                        var pointLengths = polyLine.Points.ToArray();
                        var points = new System.Windows.Point[pointLengths.Length];
                        for (var i = 0; i < pointLengths.Length; i++)
                        {
                            points[i] = new System.Windows.Point(ViewportTransform.ToDouble(pointLengths[i].X), ViewportTransform.ToDouble(-pointLengths[i].Y));
                        }
                        gfx.DrawLines(pen, points.ToPointFArray());
                    }
                }
                else if (vectorObject is Curve)
                {
                    var curve = vectorObject as Curve;
                    if (curve.Points.Count > 1)
                    {
                        var pointLengths = curve.Points.ToArray();
                        var points = new System.Windows.Point[pointLengths.Length];
                        for (var i = 0; i < pointLengths.Length; i++)
                        {
                            points[i] = new System.Windows.Point(ViewportTransform.ToDouble(pointLengths[i].X), ViewportTransform.ToDouble(-pointLengths[i].Y));
                        }
                        gfx.DrawCurve(pen, points.ToPointFArray());
                    }
                }
                else if (vectorObject is Ellipse)
                {
                    var ellipse = vectorObject as Ellipse;
                    var fovRect = ellipse.FovRectangle;
                    // The top edge maps through -Top for the same Y flip.
                    var location = new System.Windows.Point(ViewportTransform.ToDouble(fovRect.Left), ViewportTransform.ToDouble(-fovRect.Top));
                    var size = new System.Windows.Point(ViewportTransform.ToDouble(fovRect.Width), ViewportTransform.ToDouble(fovRect.Height));
                    var rect = new System.Drawing.RectangleF(location.ToPointF(), new SizeF(size.ToPointF().X, size.ToPointF().Y));
                    if (ellipse.StartAngle != Rendario.Applications.Perseus.Base.Types.Angle.Empty)
                    {    
                        // HolderDefinition reports angles clockwise, Graphics requires angles increasing clockwise but shifted
                        // 180 degrees compared to HolderDefintion.
                        gfx.DrawArc(pen, rect, (float)ellipse.StartAngle.Degrees + 180, (float)ellipse.SweepAngle.Degrees);
                    }
                    else
                    {
                        gfx.DrawEllipse(pen, rect);
                    }
                }
            }
            // Labels are drawn under the same transform as the outline, so their size scales with
            // the holder. Each font is disposed on every path, including the skip path.
            foreach (SampleAreaDefinition s in holderDefinition.SampleAreaDefinitons)
            {   // SampleArea name and number
                PointLength pl = s.GetCenter();
                string name;
                Font font = new Font(System.Drawing.FontFamily.GenericSerif, 2000);
                // Example: "Sample Area 3" yields "3". Names containing "slide" are kept whole,
                // and any other name gets no label.
                if (s.Name.ToLowerInvariant().Contains("sample area"))
                {
                    // Keeps what follows "sample area", which is the number.
                    name = s.Name.Substring(s.Name.ToLowerInvariant().IndexOf("sample area") + "sample area".Length).Trim();
                }
                else if(s.Name.ToLowerInvariant().Contains("slide")) // photo_map or print_map
                {
                    name = s.Name;
                }
                else
                {
                    font.Dispose();
                    continue;
                }
                // The text size is measured in the current transform's units so the circle offset
                // below can use its height.
                SizeF size = gfx.MeasureString(name, font);

                double offsetX = 0.0;
                double offsetY = 0.0;

                switch (s.ShapeType) // text position and rotation to left top under shape
                {
                    case ShapeTypeEnum.Box:
                        offsetX = ViewportTransform.ToDouble(s.Shape.Width) / 2.0;
                        offsetY = ViewportTransform.ToDouble(-s.Shape.Height) / 2.0;
                        break;

                    case ShapeTypeEnum.Circle:
                        offsetX = ViewportTransform.ToDouble(s.Shape.Radius) / (float)Math.Sqrt(2);
                        offsetY = ViewportTransform.ToDouble(-s.Shape.Radius) / (float)Math.Sqrt(2) - size.Height;
                        break;
                }

                double locationX = ViewportTransform.ToDouble(pl.X) + offsetX;
                double locationY = ViewportTransform.ToDouble(-pl.Y) + offsetY;
                using (Brush brush = new SolidBrush(pen.Color))
                    gfx.DrawString(name, font, brush, (float)locationX, (float)locationY);
                font.Dispose();
            }
        }

        /// <summary>
        /// Draws a circle reaching 0.5 mm from the centre and a cross whose arms reach 2 mm, both
        /// converted to pixels at the current zoom.
        /// </summary>
        private void DrawHolderFiducialOutline(Graphics gfx, Pen pen, PointF fiducialCenterLocation,
            double finalOpacity, Rectangle client, Rectangle dirty)
        {
            var diameter = new Length(2, LinearUnit.Millimeters);
            var ballDiameter = new Length(0.5, LinearUnit.Millimeters);
            var diameterView = viewportTransform.StageToView(diameter);
            var ballDiameterView = viewportTransform.StageToView(ballDiameter);
            gfx.DrawEllipse(pen,
                new RectangleF(fiducialCenterLocation.X - ballDiameterView, fiducialCenterLocation.Y - ballDiameterView, 
                    ballDiameterView*2, ballDiameterView*2));
            gfx.DrawLine(pen, 
                new PointF(fiducialCenterLocation.X - diameterView, fiducialCenterLocation.Y), 
                new PointF(fiducialCenterLocation.X + diameterView, fiducialCenterLocation.Y));
            gfx.DrawLine(pen,
                new PointF(fiducialCenterLocation.X, fiducialCenterLocation.Y - diameterView),
                new PointF(fiducialCenterLocation.X, fiducialCenterLocation.Y + diameterView));
        }

        /// <summary>
        /// Child layers are drawn through DrawLayer with the parent's opacity, and the target
        /// images are drawn afterwards, over them.
        /// </summary>
        private void DrawHolderFiducial(Graphics gfx, Project.HolderFiducialLayer fiducialLayer, double finalOpacity,
            Rectangle client, Rectangle dirty)
        {
            foreach (var layer in fiducialLayer.Layers)
            {
                DrawLayer(layer, gfx, client, dirty, finalOpacity);
            }

            var imageLayers = fiducialLayer.TargetImages();
            foreach (var imageLayer in imageLayers)
            {
                DrawImageLayer(gfx, imageLayer);
            }
        }

        /// <summary>
        /// Draws a tile layer from the bottom up: the acquired image pyramid, then grid lines or a
        /// selected-tile crosshair, the layer outline with optional grey fill and lollipop, objects
        /// attached to the layer, and the caption. Layers with no tile rows draw nothing, not even
        /// a caption.
        /// </summary>
        private void DrawTileLayer(Graphics gfx, TileLayer tileLayer, double finalOpacity, Rectangle client, Rectangle dirty)
        {
            if (tileLayer.Tiles != null && tileLayer.Tiles.GetLength(0) > 0)
            {
                if (tileLayer.HasAcquiredTiles)
                    DrawImagePyramidLayer(gfx, tileLayer, finalOpacity, client, dirty);

                StagePositioning positioning = tileLayer.CreateStagePositioning();

                // The first tile's rectangle tests whether tiles are large enough on screen; grid
                // lines need at least 7 pixels between its first two corners.
                RectangleLength fovRect = positioning.GetRect(0, 0);
                var points = viewportTransform.LayerToView(tileLayer, fovRect);
                if (!IgnoreGridLines && !this.hideAllAnnotations && DistanceBetween(points[0], points[1]) >= 7)
                {
                    DrawGridLines(tileLayer, gfx, finalOpacity, client, positioning);
                }
                else if (SelectedTileCrosshairEnabled && !this.hideAllAnnotations)
                {
                    PointF[] tileViewRect = GetSelectedTileRect(tileLayer, gfx, client, positioning);
                    if (tileViewRect != null)
                    {
                        DrawCrosshair(tileViewRect, gfx, client);
                    }
                }
                
                // Gray by default, and cyan when selected without an active plugin. With an active
                // plugin, the last tile manager that can serve the layer decides the colour.
                var adapter = PluginContainer.GetPlugin(tileLayer.PluginGuid);
                var outlineColor = Color.Gray;
                if (adapter == null || !adapter.Active)
                {
                    outlineColor = tileLayer.IsSelected ? Color.Cyan : Color.Gray;
                }
                else
                {
                    var services = adapter.GetServices<ITileLayerManager>();
                    var tileLayerAdapter = Rendario.Applications.Perseus.Plugin.Services.Adapters.CreateAdapter(tileLayer);
                    foreach (var service in services)
                    {
                        if (service.CanServe(tileLayerAdapter))
                        {
                            outlineColor = service.GetOutlineColor(tileLayerAdapter);
                        }
                    }
                }

                var fovRectangle = tileLayer.GetVisibleBounds();

                // During the layer's own resize drag the outline is skipped, because
                // DrawDragMarker draws the live resize outline instead.
                if (!tileLayer.IsSelected || currentDrag == null || currentDrag.Mode != DragHandler.DragMode.Resize)
                {
                    if (!this.hideAllAnnotations)
                    {
                        // Only selected layers or layers with unacquired tiles get an outline.
                        // Without acquired tiles or an active plugin the area is filled grey at
                        // alpha 128 times finalOpacity.
                        if (tileLayer.IsSelected || !tileLayer.AllTilesAreAcquired)
                        {
                            if (!tileLayer.HasAcquiredTiles)
                            {
                                if (adapter == null || !adapter.Active)
                                {
                                    var tilesRect = viewportTransform.LayerToView(tileLayer, fovRectangle);
                                    var greyFill = Color.FromArgb((int)(finalOpacity * 128), Color.Gray);
                                    gfx.FillPolygon(new SolidBrush(greyFill),
                                        tilesRect.ToPointFArray());
                                }
                            }

                            var drawingRect = viewportTransform.LayerToView(tileLayer, fovRectangle);
                            gfx.DrawPolygon(new Pen(outlineColor, 2), drawingRect.ToPointFArray());

                            var tileLayerAdapter = Rendario.Applications.Perseus.Plugin.Services.Adapters.CreateAdapter(tileLayer);
                            var tileManager = pluginContainer.GetServices<ITileLayerManager>()
                                .FirstOrDefault(manager => manager.CanServe(tileLayerAdapter));
                            // The rotation handle appears only when the layer can move and the
                            // serving tile manager supports scan rotation.
                            if (tileLayer.IsSelected && tileLayer.CanMove && tileManager != null && tileManager.IsScanRotationSupported)
                            {
                                DrawLayerLollipop(gfx, tileLayer, outlineColor);
                            }
                        }
                    }
                }

                if (viewerObjectsService != null && tileLayer.IsSelected && !this.hideAllAnnotations)
                {
                    viewerObjectsService.PaintForLayer(gfx, viewportTransform, tileLayer.Guid);
                }

                DrawLayerTitle(gfx, tileLayer, client, finalOpacity, outlineColor);
            }
        }

        /// <summary>
        /// Rotates the layer's view corners by minus its angle so the rectangle becomes
        /// axis-aligned, and builds the handle there: a 10 px stick to the right of corner 1 at the
        /// height halfway between corners 1 and 2, ending in a 6 px circle. The points are rotated
        /// back and drawn, and the circle's centre and size are stored on the layer through
        /// IRotatableLayer.
        /// </summary>
        private void DrawLayerLollipop(Graphics gfx, VisibleLayerBase tileLayer, Color tileSetOutlineColor)
        {
            gfx.SmoothingMode = SmoothingMode.AntiAlias;
            var fovRectangle = tileLayer.GetVisibleBounds();
            var tilesTransform = viewportTransform.TransformForLayer(tileLayer, true);
            double rotationAngle = (float)tilesTransform.GetAngle().GetValue(AngleUnit.Degrees);
            var viewRect = viewportTransform.LayerToView(tileLayer, fovRectangle);

            var tempRect = viewRect.ToArray();
            var rotation = System.Windows.Media.Matrix.Identity;
            rotation.Rotate(-rotationAngle);
            rotation.Transform(tempRect);

            // x is the middle of the edge between corners 0 and 1; y is the middle of the edge
            // between corners 1 and 2.
            System.Windows.Point center = new System.Windows.Point((tempRect[1].X - tempRect[0].X)/2 + tempRect[0].X,
                (tempRect[2].Y - tempRect[1].Y)/2 + tempRect[1].Y);

            var lollipopLineStart = new System.Windows.Point(tempRect[1].X, center.Y);
            var lollipopLineEnd = new System.Windows.Point(tempRect[1].X + 10, center.Y);
            var lollipopLine = new System.Windows.Point[] { lollipopLineStart, lollipopLineEnd};

            const int lollipopCircleDiameter = 6;

            var lollipopCircle = new System.Windows.Point[4];
            lollipopCircle[0] = new System.Windows.Point(lollipopLineEnd.X, center.Y - lollipopCircleDiameter/2);
            lollipopCircle[1] = new System.Windows.Point(lollipopLineEnd.X + lollipopCircleDiameter, center.Y - lollipopCircleDiameter/2);
            lollipopCircle[2] = new System.Windows.Point(lollipopLineEnd.X + lollipopCircleDiameter, center.Y + lollipopCircleDiameter / 2);
            lollipopCircle[3] = new System.Windows.Point(lollipopLineEnd.X, center.Y + lollipopCircleDiameter / 2);

            var lollipopCenter = new[]
            {
                new System.Windows.Point((lollipopCircle[2].X - lollipopCircle[0].X)/2 + lollipopCircle[0].X, 
                    (lollipopCircle[2].Y - lollipopCircle[0].Y)/2 + lollipopCircle[0].Y),
            };

            var unrotation = System.Windows.Media.Matrix.Identity;
            unrotation.Rotate(rotationAngle);
            unrotation.Transform(lollipopLine);
            unrotation.Transform(lollipopCenter);
            unrotation.Transform(lollipopCircle);
            var lollipopLineStartUnrotated = new Point((int)lollipopLine[0].X, (int)lollipopLine[0].Y);
            var lollipopLineEndUnrotated = new Point((int)lollipopLine[1].X, (int)lollipopLine[1].Y);
            
            
            ((IRotatableLayer)tileLayer).LollipopCenter = lollipopCenter[0];
            ((IRotatableLayer)tileLayer).LollipopRadius = lollipopCircleDiameter;

            // The circle is filled white first and then outlined, so it shows as a hollow handle.
            gfx.DrawLine(new Pen(tileSetOutlineColor, 1), lollipopLineStartUnrotated, lollipopLineEndUnrotated);
            var fill = new SolidBrush(Color.White);
            gfx.FillEllipse(fill, new Rectangle((int)lollipopCenter[0].X - lollipopCircleDiameter/2, (int)lollipopCenter[0].Y - lollipopCircleDiameter/2, lollipopCircleDiameter, lollipopCircleDiameter));
            gfx.DrawEllipse(new Pen(tileSetOutlineColor, 1), new Rectangle((int)lollipopCenter[0].X - lollipopCircleDiameter / 2, (int)lollipopCenter[0].Y - lollipopCircleDiameter / 2, lollipopCircleDiameter, lollipopCircleDiameter));
        }

        /// <summary>
        /// Draws the caption band across the top of a layer with the name inside it, sized to a
        /// fixed 16 pixels, clipped to the visible part of the band and kept upright. The name is
        /// skipped when longer than the whole band, and shifted toward the visible end when only
        /// part of the band shows.
        /// </summary>
        private void DrawLayerTitle(Graphics gfx, IVisibleLayer layer, Rectangle client, double finalOpacity, Color outlineColor)
        {
            string layerDislayName = layer.DisplayName;
            if(this.showLayerAnnotations && !this.hideAllAnnotations && !string.IsNullOrEmpty(layerDislayName))
            {
                var layerBounds = layer.GetVisibleBounds();

                var sizePixels = viewportTransform.LayerToView(layer, new[]
                {
                    new PointLength(layerBounds.Left.ToRendarioType(), layerBounds.Bottom.ToRendarioType()),
                    new PointLength(layerBounds.Left.ToRendarioType(), layerBounds.Top.ToRendarioType())
                });
                // On-screen pixel length of the layer's left edge, used to turn the pixel caption
                // height into a layer length.
                double pixelDeltaLength =
                    Math.Sqrt(Math.Pow(sizePixels[1].X - sizePixels[0].X, 2) +
                              Math.Pow(sizePixels[1].Y - sizePixels[0].Y, 2));
                const double borderDeltaLength = 16;
                // Example: a layer 0.002 m tall shown as 200 pixels gives 16 * 0.002 / 200 =
                // 0.00016 m.
                var captionHeight = new Length(borderDeltaLength*(layerBounds.Height.Meters/pixelDeltaLength), LinearUnit.Meters);
                var borderFov = new FovRectangle(layerBounds.X, layerBounds.Top + captionHeight.ToBase()/2,
                    layerBounds.Width, captionHeight.ToBase());
                var borderPixels =
                    viewportTransform.LayerToView(layer, new[]
                {
                    new PointLength(borderFov.Left.ToRendarioType(), borderFov.Top.ToRendarioType() - captionHeight/2),
                    new PointLength(borderFov.Right.ToRendarioType(), borderFov.Top.ToRendarioType() - captionHeight/2)
                });
                var clientRect = new Rectangle(client.X, client.Y, client.Width, client.Height);
                // Clips the band's centre line to the client, so the caption follows the part of
                // the layer that is on screen.
                var clientRectPoints = Geometry.IntersectionPointsOf(borderPixels[0], borderPixels[1], clientRect);
                // Anything other than two crossings, the line lying wholly inside or outside the
                // client, falls back to the band's full ends.
                if (clientRectPoints.Length != 2)
                {
                    clientRectPoints = new[]
                    {
                        new System.Windows.Point(borderPixels[0].X, borderPixels[0].Y),
                        new System.Windows.Point(borderPixels[1].X, borderPixels[1].Y)
                    };
                }

                // Make sure labels does not flip to the other side
                clientRect.Inflate(-1, -1);
                System.Windows.Point textLinePosition;
                // The rectangle was shrunk by one pixel, so an end lying exactly on the client
                // edge counts as outside and the other end is chosen.
                if (clientRect.Contains(new System.Drawing.Point((int)clientRectPoints[0].X, (int)clientRectPoints[0].Y)))
                {
                    textLinePosition = clientRectPoints[0];
                }
                else
                {
                    textLinePosition = clientRectPoints[1];
                }

                using (Font labelFont = new Font(SystemFonts.DefaultFont.FontFamily, captionHeightPixels,
                    FontStyle.Regular, GraphicsUnit.Pixel))
                {
                    SizeF textSize = gfx.MeasureString(layerDislayName, labelFont);

                    // This is not an a absolute value, but shows if text rotation display is flipped and counter-rotated (around 180°)
                    var matrix = viewportTransform.TransformForLayer(layer, true);
                    double matrixRotation = (float)matrix.GetAngle().GetValue(AngleUnit.Degrees);
                    System.Windows.Media.Matrix reverseMatrix = System.Windows.Media.Matrix.Identity;
                    reverseMatrix.Rotate(-matrixRotation);
                    var labelLine = new System.Windows.Point[5];
                    // Visible part of the caption line
                    labelLine[0] = clientRectPoints[0];
                    // The points are rotated by minus the layer angle below so the band becomes
                    // horizontal and only x values need comparing.
                    labelLine[1] = clientRectPoints[1];
                    // Text position
                    labelLine[2] = textLinePosition;
                    // Caption border ends
                    labelLine[3] = new System.Windows.Point(borderPixels[0].X, borderPixels[0].Y);
                    // Rotates every point by minus the layer angle, so the band lies horizontal.
                    labelLine[4] = new System.Windows.Point(borderPixels[1].X, borderPixels[1].Y);
                    reverseMatrix.Transform(labelLine);
                    var borderLength = Math.Abs(labelLine[4].X - labelLine[3].X);
                    // A name wider than the whole band is not drawn at all.
                    if (textSize.Width > borderLength)
                    {
                        return;
                    }

                    double textMiddle = textMiddle = (labelLine[1].X + labelLine[0].X)/2;
                    double lineSize = Math.Abs(labelLine[1].X - labelLine[0].X);
                    // Force label into outside area while end line is visible
                    if (textSize.Width > lineSize)
                    {
                        // When the text is wider than the visible segment, it is pushed so its
                        // edge meets the visible end instead of overhanging it.
                        double minX, maxX;
                        if (labelLine[0].X < labelLine[1].X)
                        {
                            minX = labelLine[0].X;
                            maxX = labelLine[1].X;
                        }
                        else
                        {
                            minX = labelLine[1].X;
                            maxX = labelLine[0].X;
                        }
                        if (textMiddle - textSize.Width/2 < minX && labelLine[2].X == minX)
                        {
                            textMiddle = minX + textSize.Width/2;
                        }
                        if (textMiddle + textSize.Width/2 > maxX && labelLine[2].X == maxX)
                        {
                            textMiddle = maxX - textSize.Width/2;
                        }
                    }
                    // Keeps only the text centre and rotates it back into view space.
                    labelLine = new[] {new System.Windows.Point(textMiddle, labelLine[1].Y)};
                    var rotation = System.Windows.Media.Matrix.Identity;
                    rotation.Rotate(matrixRotation);
                    rotation.Transform(labelLine);
                    var textLinePositionR = labelLine[0];

                    var state = gfx.Save();
                    try
                    {
                        // At full opacity the band alpha is 192; at 0.5 it is 96.
                        Color outlineColorWithOpacity = Color.FromArgb(System.Convert.ToInt32(finalOpacity*192),
                            outlineColor);
                        var outlinePen = new Pen(outlineColorWithOpacity, 2);
                        var fill = new SolidBrush(outlineColorWithOpacity);

                        gfx.SmoothingMode = SmoothingMode.AntiAlias;
                        gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                        var boundsView = viewportTransform.LayerToView(layer, borderFov);
                        gfx.DrawPolygon(outlinePen, boundsView.ToPointFArray());
                        gfx.FillPolygon(fill, boundsView.ToPointFArray());

                        // Adjust counter-rotation boundaries into full resoulution
                        var counterRotation = matrixRotation%180;
                        // The same flip as the FOV labels keeps the name from being drawn upside
                        // down.
                        if (counterRotation > 90)
                        {
                            counterRotation += 180;
                        }
                        if (counterRotation < -90)
                        {
                            counterRotation -= 180;
                        }

                        // Text is drawn about its own centre at textLinePositionR, rotated only by
                        // the corrected angle.
                        gfx.ResetTransform();
                        gfx.RotateTransform((float)counterRotation, MatrixOrder.Append);
                        gfx.TranslateTransform((float)textLinePositionR.X, (float)textLinePositionR.Y, MatrixOrder.Append);
                        gfx.DrawString(layerDislayName, labelFont, layerCaptionBrush,
                            new PointF(-textSize.Width/2, -textSize.Height/2));
                    }
                    finally
                    {
                        gfx.Restore(state);
                    }
                }
            }
        }

        /// <summary>
        /// During a resize drag, draws the live outline of the layer being resized in cyan over the
        /// layers.
        /// </summary>
        private void DrawDragMarker(Graphics gfx)
        {
            if (currentDrag != null && currentDrag.Mode == DragHandler.DragMode.Resize)
            {
                var drag = this.viewportTransform.LayerToView(this.currentDrag.DragLayer, this.currentDrag.ResizeLayer.GetVisibleBounds());
                gfx.DrawPolygon(new Pen(resizeOutlineColor, 2), drag.ToPointFArray());
            }
        }

        private PointF ToPointF(System.Windows.Point point)
        {
            return new PointF((float)point.X, (float)point.Y);
        }

        /// <summary>
        /// Returns the view-pixel corners of the first selected tile in row-major order, or null
        /// when none is selected. GetRect takes the column first, so j is passed before i.
        /// </summary>
        private PointF[] GetSelectedTileRect(TileLayer tileLayer, Graphics gfx, Rectangle client, StagePositioning positioning)
        {
            PointF[] rect;
            var t = viewportTransform.TransformForLayer(tileLayer);
            for (int i = 0; i < tileLayer.Tiles.GetLength(0); i++)
            {
                for (int j = 0; j < tileLayer.Tiles.GetLength(1); j++)
                {
                    TileData pti = tileLayer.Tiles[i, j];
                    if (pti.IsSelected)
                    {
                        RectangleLength t_sections = positioning.GetRect((uint)j, (uint)i);
                        System.Windows.Point[] p0 = this.viewportTransform.ToWindowsPoints(t_sections);

                        t.Transform(p0);

                        rect = new []
                        {
                            this.ToPointF(p0[0]), this.ToPointF(p0[1]), this.ToPointF(p0[2]), this.ToPointF(p0[3])
                        };

                        return rect;
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// Draws four lines from the midpoints of the tile's sides out to the client edges, each
        /// along the tile's own axes, forming a crosshair that follows the tile's rotation. It
        /// first finds the topmost corner and reorders the corners so rect[0] starts the top edge.
        /// For an axis-aligned tile the lines run straight up, left, right and down.
        /// </summary>
        private void DrawCrosshair(PointF[] tileViewRect, Graphics gfx, Rectangle client)
        {
            PointF[] rect;
            Color color = TileStatusQueued;
            int width = 1;
            //Traverse tileViewRect to search point's top position
            float y = client.Height;
            // Corners below the client bottom are never selected as top; if none is higher, corner
            // 0 stays the top.
            int top = 0;
            for (int i = 0; i < tileViewRect.Length; i++)
            {
                if (tileViewRect[i].Y < y)
                {
                    y = tileViewRect[i].Y;
                    top = i;
                }
            }
            double fi;
            if (top == 3)
            {
                fi = Math.Atan((tileViewRect[0].Y - tileViewRect[3].Y) / (tileViewRect[0].X - tileViewRect[3].X));
            }
            else
            {
                fi = Math.Atan((tileViewRect[top + 1].Y - tileViewRect[top].Y) / (tileViewRect[top + 1].X - tileViewRect[top].X));
            }
            // When the edge leaving the top corner is steeper than 45 degrees, the previous corner
            // starts the top edge; stepping back from 0 gives -1, which wraps to corner 3.
            if (fi > Math.PI * 0.25)
            {
                top--;
            }
            switch (top)
            {
                
                case -1:
                    rect = new PointF[] { tileViewRect[3], tileViewRect[0], tileViewRect[1], tileViewRect[2] };
                    break;
                case 0:
                    rect = new PointF[] { tileViewRect[0], tileViewRect[1], tileViewRect[2], tileViewRect[3] };
                    break;
                case 1:
                    rect = new PointF[] { tileViewRect[1], tileViewRect[2], tileViewRect[3], tileViewRect[0] };
                    break;
                case 2:
                    rect = new PointF[] { tileViewRect[2], tileViewRect[3], tileViewRect[0], tileViewRect[1] };
                    break;
                case 3:
                    rect = new PointF[] { tileViewRect[3], tileViewRect[0], tileViewRect[1], tileViewRect[2] };
                    break;
                default:
                    rect = new PointF[] { tileViewRect[0], tileViewRect[1], tileViewRect[2], tileViewRect[3] };
                    break;
            }

            fi = Math.Atan((rect[1].Y - rect[0].Y) / (rect[1].X - rect[0].X));
            // fi is the direction perpendicular to the top edge. For a level top edge it is 90
            // degrees, 1/tan(fi) is near zero, and the line runs vertically.
            fi = Math.PI / 2 - fi;
            PointF p1 = new PointF((rect[0].X + rect[1].X) / 2, (rect[0].Y + rect[1].Y) / 2);
            // The line from the top edge's midpoint runs to y = 0, shifted in x by y / tan(fi).
            // The other three lines are built the same way toward x = 0, x = client width and y =
            // client height.
            PointF p2 = new PointF((rect[0].X + rect[1].X) / 2 + (rect[0].Y + rect[1].Y) / 2 / (float)Math.Tan(fi), 0);

            PointF p3 = new PointF((rect[0].X + rect[3].X) / 2, (rect[0].Y + rect[3].Y) / 2);
            PointF p4 = new PointF(0, (rect[0].Y + rect[3].Y) / 2 - (rect[0].X + rect[3].X) / 2 / (float)Math.Tan(fi));

            PointF p5 = new PointF((rect[1].X + rect[2].X) / 2, (rect[1].Y + rect[2].Y) / 2);
            PointF p6 = new PointF(client.Width, (rect[1].Y + rect[2].Y) / 2 + (client.Width - (rect[1].X + rect[2].X) / 2) / (float)Math.Tan(fi));

            PointF p7 = new PointF((rect[3].X + rect[2].X) / 2, (rect[3].Y + rect[2].Y) / 2);
            PointF p8 = new PointF((rect[3].X + rect[2].X) / 2 - (client.Height - (rect[3].Y + rect[2].Y) / 2) / (float)Math.Tan(fi), client.Height);
            gfx.DrawLine(new Pen(color, width), p1, p2);
            gfx.DrawLine(new Pen(color, width), p3, p4);
            gfx.DrawLine(new Pen(color, width), p5, p6);
            gfx.DrawLine(new Pen(color, width), p7, p8);
        }

        /// <summary>
        /// Maps two layer-space points to view pixels, with Y negated and the layer transform
        /// applied, and clips the segment to the client rectangle. It draws and returns true only
        /// when the segment crosses the rectangle at two points.
        /// </summary>
        private bool DrawGridLine(System.Drawing.Graphics gfx, System.Drawing.Color color, PointLength p1, PointLength p2, System.Drawing.RectangleF clientRectangle,
            System.Windows.Media.Matrix transform)
        {
            var windowsPoints = new System.Windows.Point[]
            {
                new System.Windows.Point(ViewportTransform.ToDouble(p1.X), -ViewportTransform.ToDouble(p1.Y)),
                new System.Windows.Point(ViewportTransform.ToDouble(p2.X), -ViewportTransform.ToDouble(p2.Y))
            };
            transform.Transform(windowsPoints);
            var roundedClientRectangle = new System.Drawing.Rectangle((int) Math.Round(clientRectangle.X),
                (int) Math.Round(clientRectangle.Y), (int) Math.Round(clientRectangle.Width),
                (int) Math.Round(clientRectangle.Height));
            var points = Geometry.IntersectionPointsOf(windowsPoints[0], windowsPoints[1], roundedClientRectangle);
            if (points.Length == 2)
            {
                gfx.DrawLine(new Pen(color, 1), new PointF((float) points[0].X, (float) points[0].Y),
                    new PointF((float) points[1].X, (float) points[1].Y));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works in two passes. When grid lines are shown, the layer is larger than 2 by 2, and
        /// every tile has the same status colour, it draws one clipped line per row and column edge
        /// instead of a polygon per tile. The per-tile pass then handles tiles needing their own
        /// outline, fill, registration edges or crosshair. A selected tile is drawn even when grid
        /// lines are hidden.
        /// </summary>
        private void DrawGridLines(TileLayer tileLayer, Graphics gfx, double finalOpacity, Rectangle client, StagePositioning positioning)
        {
            bool found = false;
            var tilesTransform = viewportTransform.TransformForLayer(tileLayer, true);
            Color color = Color.Empty;
            bool allSame = true;
            if (tileLayer.ShowGridLines)
            {
                bool fill1;
                // ignoreSelected keeps a selected tile from breaking the colour test.
                color = GetOutlineColor(tileLayer.Tiles[0, 0], out fill1, true);
                // Layers of 2 by 2 or smaller always use the per-tile pass.
                allSame = tileLayer.Rows > 2 && tileLayer.Columns > 2;
                if (allSame)
                {
                    foreach (TileData tile in tileLayer.Tiles)
                    {
                        bool fill;
                        Color color2 = GetOutlineColor(tile, out fill, true);
                        if (color2 != color)
                        {
                            allSame = false;
                            break;
                        }
                    }
                    // Color.Empty means the shared status needs no outline, so no lines are drawn.
                    if(allSame && !color.Equals(Color.Empty))
                    {
                        Color color3 = Color.FromArgb((int)(finalOpacity * 255), color);
                        var rectangle = new RectangleF(client.X, client.Y, client.Width, client.Height);
                        int rows = tileLayer.Tiles.GetLength(0);
                        int cols = tileLayer.Tiles.GetLength(1);
                        for (int i = 0; i < rows; i++)
                        {
                            PointLength p1 = positioning.GetTLPosition(0, (uint)i);
                            PointLength p2 = positioning.GetTLPosition((uint)(cols - 1), (uint)i);
                            // Moves p2 right one tile width so the line reaches the right edge of
                            // the last column; the second line is the row's bottom edge.
                            p2.X += (tileLayer.TileHfw);
                            // Each row draws its top edge and then its bottom edge, so shared
                            // edges between rows are drawn twice.
                            DrawGridLine(gfx, color3, p1, p2, rectangle, tilesTransform);
                            // Stage Y grows upward, so subtracting one tile height moves the line
                            // down to the row's bottom.
                            p1.Y -= tileLayer.TileVfw;
                            p2.Y = p1.Y;
                            DrawGridLine(gfx, color3, p1, p2, rectangle, tilesTransform);
                        }
                        // Columns mirror the rows: left edge from the first to below the last row,
                        // then the right edge one tile width further.
                        for (int i = 0; i < cols; i++)
                        {
                            PointLength p1 = positioning.GetTLPosition((uint)i, 0);
                            PointLength p2 = positioning.GetTLPosition((uint)i, (uint)(rows - 1));
                            p2.Y -= tileLayer.TileVfw;
                            DrawGridLine(gfx, color3, p1, p2, rectangle, tilesTransform);
                            p1.X += (tileLayer.TileHfw);
                            p2.X = p1.X;
                            DrawGridLine(gfx, color3, p1, p2, rectangle, tilesTransform);
                        }
                    }
                }
            }
            for (int i = 0; i < tileLayer.Tiles.GetLength(0); i++)
            {
                for (int j = 0; j < tileLayer.Tiles.GetLength(1); j++)
                {
                    TileData tile = tileLayer.Tiles[i, j];
                    
                    bool fill;
                    Color outlineColor = GetOutlineColor(tile, out fill);
                    // && binds tighter than ||, so a selected tile qualifies even when
                    // ShowGridLines is false.
                    if (tileLayer.ShowGridLines &&
                        (!allSame || fill ||
                         tile.RegistrationDetails.IsRegistered) || tile.IsSelected)
                    {
                        RectangleLength sections = positioning.GetRect((uint)j, (uint)i);
                        System.Windows.Point[] viewRect = viewportTransform.ToWindowsPoints(sections);
                        tilesTransform.Transform(viewRect);
                        PointF[] drawingRect = viewRect.ToPointFArray();

                        // Tiles entirely outside the client are skipped for drawing, but can still
                        // get the crosshair below.
                        if (this.ViewContains(viewRect, client))
                        {
                            int thickness = 1;
                            // A selected tile in a selected layer gets a 4-pixel outline.
                            if(tileLayer.IsSelected && tile.IsSelected)
                                thickness = 4;

                            if (!outlineColor.Equals(Color.Empty))
                            {
                                Color color2 =
                                    Color.FromArgb((int)(finalOpacity*255), outlineColor);
                                // Tiles not yet acquired, or queued again after acquisition, get a
                                // 20% hatch in the status colour.
                                if (fill)
                                {
                                    gfx.FillPolygon(new HatchBrush(HatchStyle.Percent20, color2, Color.Transparent),
                                        drawingRect);
                                }
                                // With a uniform grid the outlines already exist, so only the
                                // selected tile is outlined again.
                                if (!allSame || tile.IsSelected)
                                {
                                    gfx.DrawPolygon(new Pen(color2, thickness), drawingRect);
                                }
                            }
                            // Corners run clockwise from top-left, so the four edges are top,
                            // right, bottom and left in that order.
                            if (tile.RegistrationDetails.IsRegistered)
                            {
                                DrawEdge(drawingRect[0], drawingRect[1], finalOpacity, gfx, thickness,
                                     tile.RegistrationDetails.IsValid,
                                     tile.RegistrationDetails.TopRegistrationIsValid);
                                DrawEdge(drawingRect[1], drawingRect[2], finalOpacity, gfx, thickness,
                                     tile.RegistrationDetails.IsValid,
                                     tile.RegistrationDetails.RightRegistrationIsValid);
                                DrawEdge(drawingRect[2], drawingRect[3], finalOpacity, gfx, thickness,
                                     tile.RegistrationDetails.IsValid,
                                     tile.RegistrationDetails.BottomRegistrationIsValid);
                                DrawEdge(drawingRect[3], drawingRect[0], finalOpacity, gfx, thickness,
                                     tile.RegistrationDetails.IsValid,
                                     tile.RegistrationDetails.LeftRegistrationIsValid);
                            }
                        }

                        // Only the first selected tile gets a crosshair.
                        if (!found && tile.IsSelected && SelectedTileCrosshairEnabled)
                        {
                            found = true;
                            DrawCrosshair(drawingRect, gfx, client);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both sides valid uses TileEdgeGoodToGood, both invalid TileEdgeBadToBad, and any mix
        /// TileEdgeGoodToBad. Example: a valid tile beside an invalid neighbour draws red with the
        /// defaults. A Transparent colour skips the line.
        /// </summary>
        private void DrawEdge(PointF p1, PointF p2, double finalOpacity, Graphics gfx, int lineThickness, bool tileValid, bool neighborValid)
        {
            Color color;
            if (tileValid && neighborValid)
            {
                color = TileEdgeGoodToGood;
            }
            else if (!tileValid && !neighborValid)
            {
                color = TileEdgeBadToBad;
            }
            else
            {
                color = TileEdgeGoodToBad;
            }
            if (color != Color.Transparent)
            {
                var edgeColor = Color.FromArgb((int)(finalOpacity * 255), color);
                gfx.DrawLine(new Pen(edgeColor, lineThickness), p1, p2);
            }
        }

        /// <summary>
        /// Straight-line distance in pixels.
        /// </summary>
        private static double DistanceBetween(System.Windows.Point point1, System.Windows.Point point2)
        {
            double dx = point2.X - point1.X;
            double dy = point2.Y - point1.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
        #endregion

        #region Methods
        /// <summary>
        /// True when the layer's mapped outline overlaps the client at all, even partly.
        /// </summary>
        public bool ViewContains(IVisibleLayer layer, Rectangle client)
        {
            var drawingRect = viewportTransform.LayerToView(layer, layer.GetVisibleBounds());
            return ViewContains(drawingRect, client);
        }

        public bool ViewContains(FovRectangle fovRect, Rectangle client)
        {
            var drawingRect = viewportTransform.StageToView(fovRect);
            return ViewContains(drawingRect, client);
        }

        /// <summary>
        /// True when either polygon fully contains the other, so a rectangle that covers the whole
        /// client also counts.
        /// </summary>
        public bool ViewFullyContains(FovRectangle fovRect, Rectangle client)
        {
            var drawingRect = viewportTransform.StageToView(fovRect);
            return ViewFullyContains(drawingRect.ToPointFArray(), client);
        }

        /// <summary>
        /// Builds the client as a clockwise polygon and tests for any overlap with the given
        /// outline.
        /// </summary>
        public bool ViewContains(System.Windows.Point[] points, Rectangle client)
        {
            var clientRect = new[]
            {
                new System.Windows.Point(client.Left, client.Top),
                new System.Windows.Point(client.Right, client.Top),
                new System.Windows.Point(client.Right, client.Bottom),
                new System.Windows.Point(client.Left, client.Bottom)
            };
            return Utilities.ArePolygonsIntersecting(points, clientRect);
        }

        public bool ViewFullyContains(PointF[] points, Rectangle client)
        {
            var drawingRectPolygon = new Polygon(points);
            var clientPolygon = Polygon.FromRectangle(client);

            Intersection intersection1 = Geometry.IntersectionOf(drawingRectPolygon, clientPolygon);
            Intersection intersection2 = Geometry.IntersectionOf(clientPolygon, drawingRectPolygon);
            var contains = intersection1 == Intersection.Containment || intersection2 == Intersection.Containment;
            return contains;
        }

        #region Outline colors for tiles and polygon borders
        /// <summary>
        /// Chooses a tile's status colour and whether to hatch it. Queued uses TileStatusQueued,
        /// hatched if already acquired. Not acquired uses TileStatusDisabled, hatched. Acquired but
        /// unregistered uses TileStatusAlignedNone. Registered and selected in a selected layer
        /// uses TileStatusAlignedGood unless ignoreSelected is set. Anything else returns
        /// Color.Empty.
        /// </summary>
        private Color GetOutlineColor(TileData tileData, out bool fill, bool ignoreSelected = false)
        {
            fill = false;
            var outlineColor = Color.Empty;
            if (tileData.Queued)
            {
                outlineColor = TileStatusQueued;
                if (tileData.Acquired)
                {
                    fill = true;
                }
            }
            else if(!tileData.Acquired)
            {
                outlineColor = TileStatusDisabled;
                fill = true;
            }
            else if (tileData.Acquired)
            {
                if(!tileData.RegistrationDetails.IsRegistered)
                {
                    outlineColor = TileStatusAlignedNone;
                }
                else if (tileData.IsSelected && tileData.TileLayer.IsSelected && !ignoreSelected)
                {
                    outlineColor = TileStatusAlignedGood;
                }
            }
            return outlineColor;
        }
        #endregion
        
        /// <summary>
        /// White-space cropping is on for screen painting and off for offline renders; failures are
        /// logged so the rest of the frame still paints.
        /// </summary>
        private void DrawImagePyramid(ImagePyramid pyramid, System.Windows.Point[] destPoints, Rectangle sourceRect, Graphics gfx, ImageAttributes attributes)
        {
            try
            {
                bool useCropWhiteSpace = (!this.OfflineDrawing);
                pyramid.Paint(sourceRect, destPoints.ToPointFArray(),
                    gfx, attributes, useCropWhiteSpace);
            }
            catch(Exception e)
            {
                Log.WriteException("Error in viewer while drawing pyramid", "InternalError", GetType().Name, e);
            }
        }

        /// <summary>
        /// Only aligned images are drawn, unless IgnoreLayerVisibility allows all of them. The
        /// identity transform is needed because DrawImage computes device pixels itself.
        /// </summary>
        private void DrawImageLayer(Graphics gfx, ImageLayer imageLayer)
        {
            if (IgnoreLayerVisibility ||  imageLayer.IsAligned)
            {
                var savedTransform = gfx.Transform;
                gfx.Transform = new Matrix();
                var fovRect = imageLayer.GetVisibleBounds();
                DrawImage(gfx, imageLayer, fovRect);
                gfx.Transform = savedTransform;
            }
        }
        
        /// <summary>
        /// Maps the layer bounds to device points and draws either the full image or a cached
        /// downscaled copy. The copy is used when the image's longer side on screen is at most
        /// maxSmallImageZoomedWidth and smaller than the source. Example: 4000x3000 shown at 300
        /// pixels uses the 512 level and reads its top-left 512x384 region, where StoreImage
        /// rendered it.
        /// </summary>
        private void DrawImage(Graphics gfx, ImageLayer imageLayer, FovRectangle fovRect)
        {
            var oldInterpolationMode = gfx.InterpolationMode;

            Image image = imageLayer.Image;
            var drawingRect = this.viewportTransform.GetDestPoints(fovRect);
            this.viewportTransform.TransformForLayer(imageLayer).Transform(drawingRect);

            try
            {
                int newWidth = imageLayer.Image.Width;
                int newHeight = imageLayer.Image.Height;
                int size = Math.Max(newWidth, newHeight);
                var maxSizeMicrometers = newWidth >= newHeight ? fovRect.Width : fovRect.Height;
                // On-screen length of the image's longer side, in pixels.
                int maxSizePixels = (int)this.viewportTransform.StageToView(maxSizeMicrometers.ToRendarioType());
                if (maxSizePixels <= maxSmallImageZoomedWidth && size > maxSizePixels)
                {

                    var smallImage = smallImageCache.GetImage(imageLayer, maxSizePixels);
                    if (smallImage != null)
                    {
                        // Recomputes the region StoreImage filled from the same ratio, so only
                        // rendered pixels are sampled.
                        var ratio = (double)newHeight / newWidth;
                        if (ratio > 1.0)
                        {
                            newHeight = smallImage.Height;
                            newWidth = (int)(newHeight / ratio);
                        }
                        else
                        {
                            newWidth = smallImage.Width;
                            newHeight = (int)(newWidth * ratio);
                        }

                        // Below 128 pixels bicubic interpolation is used; the setting is restored
                        // in finally.
                        if (maxSizePixels < 128)
                            gfx.InterpolationMode = InterpolationMode.Bicubic;

                        image = smallImage;
                    }
                }

                if (this.imageAttributes != null && useImageAttributes)
                    gfx.DrawImage(image,
                        drawingRect.ToPointFArray(),
                        new Rectangle(0, 0, newWidth, newHeight), GraphicsUnit.Pixel, imageAttributes);
                else
                    gfx.DrawImage(image,
                        drawingRect.ToPointFArray(),
                        new Rectangle(0, 0, newWidth, newHeight), GraphicsUnit.Pixel);
            }
            catch (Exception e)
            {
                Log.WriteException("Error drawing image", "InternalError", GetType().Name, e);
            }
            finally
            {
                gfx.InterpolationMode = oldInterpolationMode;
            }
        }

        /// <summary>
        /// Draws the ruler line with end crosses and a distance label at its midpoint, turned to
        /// follow the line. Atan gives -90 to 90 degrees, so the label is never upside down. A
        /// zero-length ruler gives 0/0, NaN, and the label stays level.
        /// </summary>
        private void DrawRuler(RulerDefinition ruler, Graphics gfx)
        {
            var state = gfx.Save();
            try
            {
                var startPoint = this.viewportTransform.StageToView(ruler.PointA);
                var endPoint = this.viewportTransform.StageToView(ruler.PointB);
                var angle = Math.Atan((float)(endPoint.Y - startPoint.Y) / (endPoint.X - startPoint.X)) / Math.PI * 180;
                var oldSmoothing = gfx.SmoothingMode;
                var oldTextRenderingHint = gfx.TextRenderingHint;

                gfx.SmoothingMode = SmoothingMode.AntiAlias;
                gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // Equal ends draw only one cross.
                if (!startPoint.Equals(endPoint))
                {
                    gfx.DrawLine(rulerPen, startPoint, endPoint);
                    DrawEndCross(gfx, startPoint);
                }
                DrawEndCross(gfx, endPoint);

                string text = ruler.Distance.ToString("F2");
                SizeF size = gfx.MeasureString(text, SystemFonts.DefaultFont);
                if(!double.IsNaN(angle))
                {
                    gfx.RotateTransform((float)angle);
                }
                // The rotation is prepended and the translation appended, so the label turns about
                // its own origin and then moves to the midpoint, centred horizontally just below
                // the line.
                gfx.TranslateTransform(Convert.ToInt32((startPoint.X + endPoint.X) / 2), Convert.ToInt32((startPoint.Y + endPoint.Y) / 2), MatrixOrder.Append);
                gfx.DrawString(text, SystemFonts.DefaultFont, rulerLabelBrush, -Convert.ToInt32(size.Width/2), 0);

                gfx.TextRenderingHint = oldTextRenderingHint;
                gfx.SmoothingMode = oldSmoothing;
            }
            finally
            {
                gfx.Restore(state);
            }
        }

        private static void DrawEndCross(Graphics gfx, Point pt)
        {
            gfx.DrawLine(rulerPen, pt.X - RulerEndPointSize, pt.Y, pt.X + RulerEndPointSize, pt.Y);
            gfx.DrawLine(rulerPen, pt.X, pt.Y - RulerEndPointSize, pt.X, pt.Y + RulerEndPointSize);
        }

        /// <summary>
        /// Draws a circle marker with a centred label below it; a null distance draws nothing.
        /// </summary>
        private void DrawWorkingDistancePosition(Graphics graphics, Length distance, PointF point, string label)
        {
            if(distance != null)
            {
                graphics.DrawEllipse(wdMarkerPen, point.X - wdMarkerSize/2,
                    point.Y - wdMarkerSize/2, wdMarkerSize, wdMarkerSize);

                var fontSize = graphics.MeasureString(label, wdLabelFont);
                graphics.DrawString(label, wdLabelFont, wdLabelBrush, point.X - fontSize.Width / 2, point.Y + wdMarkerSize/2);
            }
        }
        #endregion

        #region Cached System Drawing Objects
        /// <summary>
        /// The drawing objects below are created on first use and then reused. Those tied to
        /// CursorColor or FovDescriptor are rebuilt when the red, green or blue of the wanted
        /// colour differs from the cached one.
        /// </summary>
        private Pen AreaSelectionPen
        {
            get
            {
                if (this.areaSelectionPen == null)
                {
                    this.areaSelectionPen = new Pen(Color.Yellow);
                    this.areaSelectionPen.DashPattern = new float[]
                    {
                        4, 2
                    };
                }
                return this.areaSelectionPen;
            }
        }

        private Brush FovTextBgBrush
        {
            get
            {
                // Compares only RGB, because the cached brush carries alpha 128 and would never
                // match an opaque CursorColor exactly.
                if (this.fovTextBgBrush == null || !CompareRGB(fovTextBgBrush.Color, this.CursorColor))
                {
                    this.fovTextBgBrush = new SolidBrush(Color.FromArgb(128, this.CursorColor));
                }

                return this.fovTextBgBrush;
            }
        }

        private Pen StagePositionPen
        {
            get
            {
                if (this.stagePositionPen == null || !CompareRGB(stagePositionPen.Color, this.CursorColor))
                {
                    this.stagePositionPen = new Pen(this.CursorColor, 0);
                }

                return this.stagePositionPen;
            }
        }

        private Pen StagePositionInvalidPen
        {
            get
            {
                if (this.stagePositionInvalidPen == null || !CompareRGB(stagePositionInvalidPen.Color, this.CursorColor))
                {
                    this.stagePositionInvalidPen = new Pen(CursorColor, 0);
                    // Five pixels on, five off.
                    float[] dashes = { 5, 5 };
                    this.stagePositionInvalidPen.DashStyle = DashStyle.Custom;
                    this.stagePositionInvalidPen.DashPattern = dashes;
                }
                return this.stagePositionInvalidPen;
            }
        }

        private Pen StagePositionDisabledPen
        {
            get
            {
                if (this.stagePositionDisabledPen == null || !CompareRGB(stagePositionDisabledPen.Color, this.CursorColor))
                {
                    this.stagePositionDisabledPen = new Pen(CursorColor, 0);
                }

                return this.stagePositionDisabledPen;
            }
        }

        private Brush LabelBackgroundBrush
        {
            get
            {
                // The descriptor's label background colour wins; without one the cursor colour is
                // used.
                var color = this.FovDescriptor.LabelBackgroundColor ?? this.CursorColor;
                if (this.labelBackgroundBrush == null || !CompareRGB(labelBackgroundBrush.Color, color))
                {
                    this.labelBackgroundBrush = new SolidBrush(Color.FromArgb(128, color));
                }

                return this.labelBackgroundBrush;
            }
        }

        private Pen LabelBackgroundEdgePen
        {
            get
            {
                var color = this.FovDescriptor.LabelBackgroundColor ?? this.CursorColor;
                if (this.labelBackgroundEdgePen == null || !CompareRGB(labelBackgroundEdgePen.Color, color))
                {
                    this.labelBackgroundEdgePen = new Pen(Color.FromArgb(255, color));
                }

                return this.labelBackgroundEdgePen;
            }
        }

        private SolidBrush LabelBrush
        {
            get
            {
                // Label text is white unless the descriptor specifies a colour.
                var color = this.FovDescriptor.LabelTextColor ?? Color.White;
                if (this.labelBrush == null || !CompareRGB(labelBrush.Color, color))
                {
                    this.labelBrush = new SolidBrush(Color.FromArgb(255, color));
                }

                return this.labelBrush;
            }
        }

        private Pen CenterCrossPen
        {
            get
            {
                if (this.centerCrossPen == null)
                {
                    this.centerCrossPen = new Pen(System.Drawing.Color.Gray, 0);
                }
                return this.centerCrossPen;
            }
        }

        private Pen ScaleBarPen
        {
            get
            {
                if(this.scaleBarPen == null)
                {
                    this.scaleBarPen = new Pen(System.Drawing.Color.White);
                }
                return this.scaleBarPen;
            }
        }

        private Pen ScaleBarOutlinePen
        {
            get
            {
                if (this.scaleBarOutlinePen == null)
                {
                    this.scaleBarOutlinePen = new Pen(Color.Black, 3);
                    this.scaleBarOutlinePen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    this.scaleBarOutlinePen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                }
                return this.scaleBarOutlinePen;
            }
        }

        private Brush ScaleBarBrush
        {
            get
            {
                if (this.scaleBarBrush == null)
                {
                    this.scaleBarBrush = new SolidBrush(Color.White);
                }
                return this.scaleBarBrush;
            }
        }

        private Brush ScaleBarOutlineBrush
        {
            get
            {
                if (this.scaleBarOutlineBrush == null)
                {
                    this.scaleBarOutlineBrush = new SolidBrush(Color.Black);
                }
                return this.scaleBarOutlineBrush;
            }
        }

        private Brush ScaleBarBorderBrush
        {
            get
            {
                if (this.scaleBarBorderBrush == null)
                {
                    this.scaleBarBorderBrush = new SolidBrush(Color.FromArgb(128, Color.Black));
                }
                return this.scaleBarBorderBrush;
            }
        }

        private Brush LegendBrush
        {
            get
            {
                if (this.legendBrush == null)
                {
                    this.legendBrush = new SolidBrush(Color.White);
                }
                return this.legendBrush;
            }
        }

        private Pen StageDiameterPen
        {
            get
            {
                if (this.stageDiameterPen == null)
                {
                    // Width 0 keeps stage outlines one device pixel wide under the stage
                    // transform.
                    this.stageDiameterPen = new Pen(Color.White, 0);
                }
                return this.stageDiameterPen;
            }
        }

        private Pen RotationDialPen
        {
            get
            {
                if (this.rotationDialPen == null)
                {
                    this.rotationDialPen = new Pen(Color.White, 1);
                    // The arrow cap marks the end of the unlinked rotation arc.
                    this.rotationDialPen.CustomEndCap = new AdjustableArrowCap(5, 5);
                    this.rotationDialPen.StartCap = LineCap.Flat;
                }
                return this.rotationDialPen;
            }
        }

        private Pen RotationOutlineDialPen
        {
            get
            {
                if (this.rotationDialOutlinePen == null)
                {
                    this.rotationDialOutlinePen = new Pen(Color.Black, 3);
                    this.rotationDialOutlinePen.CustomEndCap = new AdjustableArrowCap(2, 2);
                    this.rotationDialOutlinePen.StartCap = LineCap.Flat;
                }
                return this.rotationDialOutlinePen;
            }
        }

        private Brush RotationControlBackground
        {
            get
            {
                // Shares the scale bar's semi-transparent background so both panels look alike.
                return ScaleBarBorderBrush;
            }
        }

        private Brush RotationTextOutlineBrush
        {
            get
            {
                return ScaleBarOutlineBrush;
            }
        }
        #endregion

        #region Layer interface implementation
        /// <summary>
        /// No per-layer layout is cached, so a coordinate change needs no work here.
        /// </summary>
        public override void CoordinatesChanged(ILayerMgrInternal mgr, Rectangle client)
        {
        }

        public event EventHandler<AreaSelectionEventArgs> AreaSelected;

        public event EventHandler DragHasStarted;
        
        /// <summary>
        /// Copies the handler to a local so a concurrent unsubscribe between the null check and the
        /// call cannot cause a null call.
        /// </summary>
        protected void OnDragHasStarted()
        {
            EventHandler handler = DragHasStarted;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Setting a different layer repaints, because outlines and handles depend on which layer
        /// is active.
        /// </summary>
        public ILayer ActiveLayer
        {
            get
            {
                return activeLayer;
            }
            set
            {
                if(activeLayer != value)
                {
                    activeLayer = value;
                    Invalidate();
                }
            }
        }
        #endregion

        #region Methods

        #region IClickableLayer

        /// <summary>
        /// Starts the drag selected by index, where point0 is the press point and point1 the
        /// current mouse point. It returns true when a drag started. MoveResize first tries a move
        /// or resize handle on the active layer, and falls back to a rectangular area selection.
        /// </summary>
        public override bool DragStarted(ILayerMgrInternal mgr, Rectangle client, Point point0, Point point1, int index)
        {
            OnDragHasStarted();

            if (data != null)
            {
                // Debug.Write is compiled only into debug builds.
                System.Diagnostics.Debug.Write(string.Format("Function {0}\n", index));

                if (index == (int)Functions.DrawRuler)
                {
                    PointD pd1 = viewportTransform.ViewToStage(point0);
                    PointD pd2 = viewportTransform.ViewToStage(point1);

                    // Both ends are stored in meters, the unit RulerDefinition.Distance assumes.
                    activeRuler = new RulerDefinition
                    {
                        PointA = new PointLength(pd1.X, pd1.Y, LinearUnit.Meters),
                        PointB = new PointLength(pd2.X, pd2.Y, LinearUnit.Meters)
                    };

                    Refresh();
                    return true;
                }
                else if (index == (int) Functions.CreateTiles || index == (int) Functions.CreateTileOval)
                {
                    areaSelection = new AreaSelection();

                    // Holding Shift limits the band to a square; see InnerSquare.
                    var size = new System.Drawing.Size(point1.X - point0.X, point1.Y - point0.Y);
                    if (Control.ModifierKeys == Keys.Shift)
                        size = InnerSquare(size);
                    areaSelection.Rectangle = new System.Drawing.Rectangle(point0.X, point0.Y, size.Width, size.Height);

                    if (index == (int) Functions.CreateTileOval)
                        areaSelection.Shape = AreaSelection.Shapes.Ellipse;
                    else
                        areaSelection.Shape = AreaSelection.Shapes.Rectangle;

                    areaSelection.Operation = AreaSelection.Operations.CreateTiles;

                    Refresh();

                    return true;
                }
                else if (index == (int) Functions.MoveResize)
                {
                    // The same checks as OnSetCursor, so the cursor shown over a handle matches
                    // the drag that starts there.
                    if (ActiveLayer is IDragLayer && ActiveLayer.Visible && ActiveLayer.Opacity > 0)
                    {
                        if(LayerIgnoreList == null || !LayerIgnoreList.Contains(ActiveLayer))
                        { 
                            IDragLayer dragLayer = (IDragLayer) ActiveLayer;

                            if (dragLayer.CanResize || dragLayer.CanMove)
                            {
                                if (!imagePyramidProvider.IsLocked(ActiveLayer.Guid) && !layerLockService[ActiveLayer.Guid].IsLocked)
                                {
                                    DragHandler drag = DragHandler.GetDragHandlerAtPoint(serviceContainer, dragLayer, this, point0, viewportTransform, ProjectData);
                                    if (drag != null)
                                    {
                                        // A handler in Move mode is used only when the layer can
                                        // move; other modes are always used.
                                        if (dragLayer.CanMove || drag.Mode != DragHandler.DragMode.Move)
                                        {
                                            currentDrag = drag;
                                            // The drag reports repaint needs and tile-layer resize
                                            // requests through these events.
                                            currentDrag.RepaintNeeded += currentDrag_RepaintNeeded;
                                            currentDrag.ResizeTileLayer += currentDrag_ResizeTileLayer;
                                            currentDrag.DragStart(point1, viewportTransform);
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // No draggable handle here, so the drag selects an area instead.
                    areaSelection = new AreaSelection();
                    var size = new System.Drawing.Size(point1.X - point0.X, point1.Y - point0.Y);
                    areaSelection.Rectangle = new System.Drawing.Rectangle(point0.X, point0.Y, size.Width, size.Height);
                    areaSelection.Shape = AreaSelection.Shapes.Rectangle;
                    areaSelection.Operation = AreaSelection.Operations.AreaSelection;

                    Refresh();
                    return true;
                }
                else if (index == (int)Functions.CreateAnnotation)
                {
                    // Shape keeps its default, the first enum member, Rectangle.
                    areaSelection = new AreaSelection();
                    var size = new System.Drawing.Size(point1.X - point0.X, point1.Y - point0.Y);
                    areaSelection.Rectangle = new System.Drawing.Rectangle(point0.X, point0.Y, size.Width, size.Height);
                    areaSelection.Operation = AreaSelection.Operations.CreateAnnotation;

                    Refresh();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Repaints whenever the active drag handler asks.
        /// </summary>
        void currentDrag_RepaintNeeded(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Forwards the drag handler's resize request to ResizeTileLayer subscribers and hands
        /// their verdict back.
        /// </summary>
        void currentDrag_ResizeTileLayer(object sender, DragHandler.ResizeTileLayerEventArgs e)
        {
            e.Success = this.OnResizeTileLayer(e.TileLayer, e.TotalFieldSize, e.Left, e.Up);
        }

        /// <summary>
        /// Updates whatever the started drag created, using the same index that DragStarted
        /// received; each branch assumes DragStarted set up its object.
        /// </summary>
        public override void MouseMoved(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            if (currentDrag != null)
            {
                currentDrag.Drag(point, viewportTransform);
            }

            if(index == (int) Functions.CreateTiles || index == (int) Functions.CreateTileOval)
            {
                var size = new System.Drawing.Size(point.X - areaSelection.Rectangle.X, point.Y - areaSelection.Rectangle.Y);
                if (Control.ModifierKeys == Keys.Shift)
                    size = InnerSquare(size);

                // Assigns the field's Size in place, so the rubber band's top-left stays at the
                // press point.
                areaSelection.Rectangle.Size = size;

                Refresh();
            }

            if(index==(int)Functions.MoveResize && areaSelection != null)
            {
                var size = new System.Drawing.Size(point.X - areaSelection.Rectangle.X, point.Y - areaSelection.Rectangle.Y);
                areaSelection.Rectangle.Size = size;

                Refresh();
            }

            if (index == (int)Functions.DrawRuler)
            {
                var pt2 = viewportTransform.ViewToStage(point);
                // The far end follows the mouse in stage meters.
                activeRuler.PointB = new PointLength(pt2.X, pt2.Y, LinearUnit.Meters);

                Refresh();
            }

            if (index == (int)Functions.CreateAnnotation)
            {
                var size = new System.Drawing.Size(point.X - areaSelection.Rectangle.X, point.Y - areaSelection.Rectangle.Y);
                areaSelection.Rectangle.Size = size;

                Refresh();
            }
        }

        public override void OnMouseEnter()
        {
            base.OnMouseEnter();
        }

        /// <summary>
        /// Returns the width and height of the bounding box of the points in meters. The ±1e6 start
        /// values assume coordinates inside that range; an empty array returns 2e6 by 2e6.
        /// </summary>
        private SizeLength CircumscribePoints(PointD[] points)
        {
            var maxX = -1e6;
            var minX = 1e6;
            var maxY = -1e6;
            var minY = 1e6;
            foreach (var point in points)
            {
                if (point.X < minX)
                {
                    minX = point.X;
                }
                if (point.X > maxX)
                {
                    maxX = point.X;
                }
                if (point.Y < minY)
                {
                    minY = point.Y;
                }
                if (point.Y > maxY)
                {
                    maxY = point.Y;
                }
            }
            return new SizeLength(Math.Abs(maxX - minX), Math.Abs(maxY - minY), LinearUnit.Meters);
        }

        /// <summary>
        /// Ends an active drag, finishes a rubber band, or sets the ruler's end, in that order of
        /// priority. A band with zero width or height is discarded. Otherwise its stage size and
        /// centre are computed and TileSetDrawn, AnnotationDrawn or AreaSelected is raised. Only an
        /// area selection stays visible afterwards.
        /// </summary>
        public override void MouseUp(ILayerMgrInternal mgr, Rectangle client, Point point)
        {
            if (currentDrag != null)
            {
                currentDrag.DragFinish(point, viewportTransform);
                currentDrag = null;
            }
            else if (areaSelection != null)
            {
                if (areaSelection.Rectangle.Width != 0 && areaSelection.Rectangle.Height != 0)
                {
                    // Normalised first so the top-left and size are valid even after dragging up
                    // or left.
                    Rectangle normalized = NormalizeRectangle(areaSelection.Rectangle);
                    var size = viewportTransform.ViewToStage(normalized.Size);
                    var origin = viewportTransform.ViewToStage(normalized.Location);
                    // Moves from the top-left to the centre; stage Y grows upward, so half the
                    // height is subtracted. Example: top-left (0.010, 0.020) and size 0.004 by
                    // 0.002 give (0.012, 0.019).
                    origin.X += size.Width.RawValue/2;
                    origin.Y -= size.Height.RawValue/2;
                    var corners = new []
                    {
                        viewportTransform.ViewToStage(new Point(normalized.Left, normalized.Top)),
                        viewportTransform.ViewToStage(new Point(normalized.Right, normalized.Bottom)),
                        viewportTransform.ViewToStage(new Point(normalized.Left, normalized.Bottom)),
                        viewportTransform.ViewToStage(new Point(normalized.Right, normalized.Top)),
                    };
                    // With a rotated view the band's corners are not axis-aligned on the stage, so
                    // the stage bounding box of all four corners is computed as well.
                    var circumscribedSize = CircumscribePoints(corners);
                    // Centre in pixels, rounded half-way to the nearest pixel.
                    var cleft = normalized.Location.X + (int)Math.Round(normalized.Size.Width / 2.0);
                    var ctop = normalized.Location.Y + (int)Math.Round(normalized.Size.Height / 2.0);
                    var centerPoint = new Point(cleft, ctop);
                    var convertedCenterPoint = viewportTransform.ViewToStage(centerPoint);
                    // Rotates the stage-space centre by minus the viewer rotation, giving the
                    // centre before viewer rotation.
                    var tfwTransform = System.Windows.Media.Matrix.Identity;
                    tfwTransform.Rotate(-viewportTransform.GetViewerRotation().GetValue(AngleUnit.Degrees));
                    var transformedCenterPoint = new[]
                    {
                        new System.Windows.Point(convertedCenterPoint.X, convertedCenterPoint.Y)
                    };
                    tfwTransform.Transform(transformedCenterPoint);
                    var originalCenterPoint = new PointD(transformedCenterPoint[0].X, transformedCenterPoint[0].Y);
                    switch (areaSelection.Operation)
                    {
                        case AreaSelection.Operations.CreateTiles:
                            if (TileSetDrawn != null)
                                TileSetDrawn(this, new TileSetDrawnEventArgs
                                {
                                    Origin = origin,
                                    Size = size,
                                    Oval = areaSelection.Shape == AreaSelection.Shapes.Ellipse
                                });
                            areaSelection = null;
                            Refresh();
                            break;
                        case AreaSelection.Operations.CreateAnnotation:
                            if (AnnotationDrawn != null)
                                AnnotationDrawn(this, new AnnotationDrawnEventArgs { Origin = origin, Size = size });
                            areaSelection = null;
                            Refresh();
                            break;
                        case AreaSelection.Operations.AreaSelection:
                            if (AreaSelected != null)
                                AreaSelected(this,
                                    new AreaSelectionEventArgs(ActiveLayer,
                                        convertedCenterPoint,
                                        originalCenterPoint, size,
                                        circumscribedSize,
                                        areaSelection.Rectangle,
                                        mgr, client, point, viewportTransform.GetViewerRotation()));
                            Refresh();
                            break;
                    }
                }
                else
                {
                    areaSelection = null;
                    Refresh();
                }
            }
            else if (activeRuler != null)
            {
                var pt2 = viewportTransform.ViewToStage(point);
                activeRuler.PointB = new PointLength(pt2.X, pt2.Y, LinearUnit.Meters);

                Refresh();
            }
        }

        public void UnSelectDrawingLayer()
        {
            areaSelection = null;
            Refresh();
        }

        /// <summary>
        /// Turns negative extents positive and moves the origin to keep the same area. Example: X
        /// 100 and width -30 become X 70 and width 30.
        /// </summary>
        private static Rectangle NormalizeRectangle(Rectangle rect)
        {
            if (rect.Width < 0)
            {
                rect.Width = -rect.Width;
                rect.X = rect.X - rect.Width;
            }
            if (rect.Height < 0)
            {
                rect.Height = -rect.Height;
                rect.Y = rect.Y - rect.Height;
            }

            return rect;
        }

        /// <summary>
        /// Shrinks the longer side to the shorter one's length, keeping each side's sign so the
        /// square grows in the drag direction. Example: (40, -25) becomes (25, -25); a zero side
        /// has sign 0 and makes the other zero too.
        /// </summary>
        private static Size InnerSquare(Size size)
        {
            if (Math.Abs(size.Width) < Math.Abs(size.Height))
            {
                size.Height = Math.Sign(size.Height)*Math.Abs(size.Width);
            }
            else
            {
                size.Width = Math.Sign(size.Width)*Math.Abs(size.Height);
            }
            return size;
        }

        public event EventHandler PaintCompleted;

        public event EventHandler<ResizeTileLayerEventArgs> ResizeTileLayer;
        /// <summary>
        /// Without a subscriber the resize is reported as failed.
        /// </summary>
        private bool OnResizeTileLayer(TileLayer tileLayer, SizeLength totalFieldSize, bool left, bool up)
        {
            EventHandler<ResizeTileLayerEventArgs> resizeTileLayer = ResizeTileLayer;
            if (resizeTileLayer != null)
            {
                var e = new ResizeTileLayerEventArgs(tileLayer, totalFieldSize, left, up);
                resizeTileLayer(this, e);
                return e.Success;
            }
            return false;
        }

        public event EventHandler<TileSetDrawnEventArgs> TileSetDrawn;

        public event EventHandler<AnnotationDrawnEventArgs> AnnotationDrawn;
        
        #endregion

        /// <summary>
        /// The wait cursor wins. Otherwise, in MoveResize mode, it returns the cursor of the drag
        /// handle under the point, found with the same checks DragStarted uses, and falls back to
        /// the base cursor.
        /// </summary>
        public override Cursor OnSetCursor(ILayerMgrInternal mgr, Rectangle client, System.Drawing.Point point, int index)
        {
            if (UseWaitCursor)
                return Cursors.AppStarting;

            if (data != null && index == (int)Functions.MoveResize)
            {
                if (ActiveLayer is IDragLayer && ActiveLayer.Visible && ActiveLayer.Opacity > 0)
                {
                    if(LayerIgnoreList == null || ! LayerIgnoreList.Contains(ActiveLayer))
                    {
                        IDragLayer dragLayer = (IDragLayer)ActiveLayer;
                        if (dragLayer.CanResize || dragLayer.CanMove)
                        {
                            if (!imagePyramidProvider.IsLocked(dragLayer.Guid) && !layerLockService[dragLayer.Guid].IsLocked)
                            {
                                DragHandler drag = DragHandler.GetDragHandlerAtPoint(serviceContainer, dragLayer, this, point, viewportTransform, ProjectData);
                                if (drag != null)
                                {
                                    if (dragLayer.CanMove || drag.Mode != DragHandler.DragMode.Move)
                                    {
                                        return drag.Cursor;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return base.OnSetCursor(mgr, client, point, index);
        }
        #endregion
        
        public bool ShowLayerAnnotations
        {
            get
            {
                return this.showLayerAnnotations;
            }
            set
            {
                if (this.showLayerAnnotations != value)
                {
                    this.showLayerAnnotations = value;
                    this.Invalidate();
                }
            }
        }

        public bool UseWaitCursor { get; set; }


        public PerseusProject ProjectData
        {
            get
            {
                return this.projectData;
            }
            set
            {
                // A new project refills the small-image cache with its image layers.
                if (this.projectData != value)
                {
                    this.projectData = value;
                    PrecacheImageLayers();
                }
            }
        }

        /// <summary>
        /// Precaching runs only when both a project and layer data are set, under the same
        /// ProjectData lock Draw uses. Failures are logged, not thrown.
        /// </summary>
        void PrecacheImageLayers()
        {
            try
            {
                if (ProjectData != null && Data != null)
                {
                    lock (ProjectData)
                    {
                        smallImageCache.PrecacheImages(ProjectData.AllLayers<ImageLayer>(false).ToList());
                    }
                }
            }
            catch(Exception e)
            {
                Log.WriteException("Error in viewer while drawing drag marker.", "InternalError", GetType().Name, e);
            }
        }

        /// <summary>
        /// Specifies a list or layers to be drawn by the drawing layers (image layers, tile layers, annotation
        /// layers etc).
        /// </summary>
        public IList<ILayer> Data
        {
            // Replacing the list repaints; changes made inside the same list object need an
            // explicit Invalidate.
            get
            {
                return this.data;
            }
            set
            {
                if (this.data != value)
                {
                    this.data = value;
                    this.Invalidate();
                }
            }
        }

        public IImagePyramidProvider ImagePyramidProvider
        {
            get
            {
                return this.imagePyramidProvider;
            }
            set
            {
                if (this.imagePyramidProvider != value)
                {
                    this.imagePyramidProvider = value;
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// The whole layer is invalidated, whichever tile layer or rectangle changed.
        /// </summary>
        public void ImageUpdate(Guid tileLayerId, Rectangle updateRect)
        {
            this.Invalidate();
        }

        public Length StageDiameter
        {
            get
            {
                return this.stageDiameter;
            }
            set
            {
                if (this.stageDiameter != value)
                {
                    this.stageDiameter = value;
                    this.Invalidate();
                }
            }
        }

        public Position CurrentStagePosition
        {
            get
            {
                return this.currentStagePosition;
            }
            // Stage rotation from the position goes straight into the view transform, in radians,
            // and clears to Angle.Empty when the position carries no R.
            set
            {
                if (this.currentStagePosition != value)
                {
                    this.currentStagePosition = value;

                    if (this.currentStagePosition.HasR)
                    {
                        this.viewportTransform.StageR = new Angle((double)this.currentStagePosition.R, AngleUnit.Radians);
                    }
                    else
                    {
                        this.viewportTransform.StageR = Rendario.Types.Angle.Empty;
                    }
                    this.Invalidate();
                }
            }
        }

        public FovRectangle CurrentFieldOfView
        {
            get
            {
                return this.currentFieldOfView;
            }
            set
            {
                if (!Equals(this.currentFieldOfView, value))
                {
                    this.currentFieldOfView = value;
                    this.Invalidate();
                }
            }
        }

        public FovState FovState
        {
            get
            {
                return this.fovState;
            }
            set
            {
                if (this.fovState != value)
                {
                    this.fovState = value;
                    this.Invalidate();
                }
            }
        }

        public FovDescriptor FovDescriptor
        {
            get
            {
                return this.fovDescriptor;
            }
            set
            {
                // The cached label brushes and pen are cleared so the new descriptor's colours are
                // picked up at the next paint.
                if (this.fovDescriptor != value)
                {
                    this.fovDescriptor = value;
                    labelBackgroundBrush = null;
                    labelBackgroundEdgePen = null;
                    labelBrush = null;
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets the color of both the stage crosshair icon and the outline of field of view.
        /// 
        /// Note that the color of the fov square are always the same solid color, regardless of the value of opacity has.
        /// 
        /// The opacity is set to 50/100%.
        /// </summary>
        public Color CursorColor
        {
            get
            {
                return this.cursorColor;
            }
            set
            {
                if (this.cursorColor != value)
                {
                    this.cursorColor = value;
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// When true, DrawImageLayer also draws image layers that are not aligned.
        /// </summary>
        public bool IgnoreLayerVisibility { get; set; }

        /// <summary>
        /// Gets or sets a value indicating that scan rotation view format is linked
        /// with viewer rotation rendering.
        /// </summary>
        public bool LinkedLinkedWithScanRotation
        {
            // Chooses between the arc dial and the needle dial in DrawRotationControl.
            get
            {
                return this.linkedWithScanRotation;
            }
            set
            {
                if (this.linkedWithScanRotation != value)
                {
                    this.linkedWithScanRotation = value;
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// Same as Invalidate: marshalled to the UI thread and asynchronous off it.
        /// </summary>
        public void Refresh()
        {
            this.Invalidate();
        }

        /// <summary>
        /// Binds the left mouse button with the None function index.
        /// </summary>
        public void BindMouseDrag(DisplayClientControl displayClientControl)
        {
            displayClientControl.BindMouse(this, (int)Functions.None, Rendario.Imaging.DisplayClient.MouseButtons.Left);
        }

        public void UnbindMouseDrag(DisplayClientControl displayClientControl)
        {
            displayClientControl.UnbindMouse(this, (int)Functions.None);
        }

        void IDisposable.Dispose()
        {
            // The services outlive the layer, so the handlers the constructor added are taken off.
            if (viewerObjectsService != null)
            {
                viewerObjectsService.SomethingChanged -= ViewerObjectsService_SomethingChanged;
            }
            if (viewerSettings != null)
            {
                viewerSettings.PropertyChanged -= viewerSettings_PropertyChanged;
            }
        }

        /// <summary>
        /// Alignment points are stage coordinates; each change repaints.
        /// </summary>
        public System.Windows.Point AlignmentPoint3
        {
            get
            {
                return alignmentPoint3;
            }
            set
            {
                if (alignmentPoint3 != value)
                {
                    alignmentPoint3 = value;
                    Invalidate();
                }
            }
        }

        public System.Windows.Point AlignmentPoint2
        {
            get
            {
                return alignmentPoint2;
            }
            set
            {
                if (alignmentPoint2 != value)
                {
                    alignmentPoint2 = value;
                    Invalidate();
                }
            }
        }

        public System.Windows.Point AlignmentPoint1
        {
            get
            {
                return alignmentPoint1;
            }
            set
            {
                if (alignmentPoint1 != value)
                {
                    alignmentPoint1 = value;
                    Invalidate();
                }
            }
        }

        public bool AlignmentModeEnabled
        {
            get
            {
                return alignmentModeEnabled;
            }
            set
            {
                if (alignmentModeEnabled != value)
                {
                    alignmentModeEnabled = value;
                    Invalidate();
                }
            }
        }

        public bool AlignmentPoint1Enabled
        {
            get
            {
                return alignmentPoint1Enabled;
            }
            set
            {
                if (alignmentPoint1Enabled != value)
                {
                    alignmentPoint1Enabled = value;
                    Invalidate();
                }
            }
        }

        public bool AlignmentPoint2Enabled
        {
            get
            {
                return alignmentPoint2Enabled;
            }
            set
            {
                if (alignmentPoint2Enabled != value)
                {
                    alignmentPoint2Enabled = value;
                    Invalidate();
                }
            }
        }

        public bool AlignmentPoint3Enabled
        {
            get
            {
                return alignmentPoint3Enabled;
            }
            set
            {
                if (alignmentPoint3Enabled != value)
                {
                    alignmentPoint3Enabled = value;
                    Invalidate();
                }
            }
        }

        public bool SelectedTileCrosshairEnabled
        {
            get
            {
                return selectedTileCrosshairEnabled;
            }
            set
            {
                if (selectedTileCrosshairEnabled != value)
                {
                    selectedTileCrosshairEnabled = value;
                    Invalidate();
                }
            }
        }

        public IList<ILayer> LayerIgnoreList
        {
            get
            {
                return this.layerIgnoreList;
            }
            set
            {
                if (this.layerIgnoreList != value)
                {
                    this.layerIgnoreList = value;
                    this.Invalidate();
                }
            }
        }

        public Limits<Position>? StageLimits
        {
            get
            {
                return stageLimits;
            }
            set
            {
                // Nullable Equals treats two nulls as equal, so clearing limits that are already
                // null does not repaint.
                if (!stageLimits.Equals(value))
                {
                    stageLimits = value;
                    Invalidate();
                }
            }
        }

        public bool HideAllAnnotations
        {
            get
            {
                return hideAllAnnotations;
            }
            set
            {
                if (hideAllAnnotations != value)
                {
                    hideAllAnnotations = value;
                    Invalidate();
                }
            }
        }

        public bool HideScaleBar
        {
            get
            {
                return hideScaleBar;
            }
            set
            {
                if (hideScaleBar != value)
                {
                    hideScaleBar = value;
                    Invalidate();
                }
            }
        }

        public bool OfflineDrawing
        {
            get
            {
                return offlineDrawing;
            }
            // Going offline also hides all annotations, and going back online shows them again,
            // overriding any earlier HideAllAnnotations setting.
            set
            {
                if (offlineDrawing != value)
                {
                    offlineDrawing = value;
                    HideAllAnnotations = OfflineDrawing;
                    Invalidate();
                }
            }
        }

        public Rectangle WholeClientRect
        {
            get
            {
                return wholeClientRect;
            }
            set
            {
                // Changing it moves the scale bar and dial; the rotation font keeps its first
                // size.
                if (wholeClientRect != value)
                {
                    wholeClientRect = value;
                    Invalidate();
                }
            }
        }

        public IServiceContainer ServiceContainer
        {
            get
            {
                return serviceContainer;
            }
            // Goes through the service property setters so event subscriptions move to the new
            // services. A null container clears the object and lock services but leaves the
            // current viewer settings in place.
            set
            {
                if (serviceContainer != value)
                {
                    serviceContainer = value;
                    if (serviceContainer != null)
                    {
                        ViewerObjectsService = serviceContainer.GetService<ViewerObjectsService>();
                        LayerLockService = serviceContainer.GetService<ILayerLockService>();
                        ViewerSettings = serviceContainer.GetService<IConfigurationManager>().GetSettings<IViewerSettings>();
                    }
                    else
                    {
                        ViewerObjectsService = null;
                        LayerLockService = null;
                    }
                }
            }
        }

        public IPluginContainer PluginContainer
        {
            get
            {
                return pluginContainer;
            }
            // Changing plugins does not repaint; outline colours update at the next paint.
            set
            {
                if (pluginContainer != value)
                {
                    pluginContainer = value;
                }
            }
        }

        public ILayerLockService LayerLockService
        {
            get
            {
                return layerLockService;
            }
            set
            {
                if (layerLockService != value)
                {
                    layerLockService = value;
                }
            }
        }

        public ViewerObjectsService ViewerObjectsService
        {
            get
            {
                return viewerObjectsService;
            }
            // Unsubscribes from the old service before subscribing to the new one, so a replaced
            // service no longer triggers repaints here.
            set
            {
                if (viewerObjectsService != value)
                {
                    if (viewerObjectsService != null)
                    {
                        viewerObjectsService.SomethingChanged -= ViewerObjectsService_SomethingChanged;
                    }

                    viewerObjectsService = value;

                    if (viewerObjectsService != null)
                    {
                        viewerObjectsService.SomethingChanged += ViewerObjectsService_SomethingChanged;
                    }

                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Any change in viewer objects repaints, because they are drawn on every paint.
        /// </summary>
        void ViewerObjectsService_SomethingChanged(object sender, EventArgs e)
        {
            Invalidate();
        }

        /// <summary>
        /// Backing field, assigned directly only by the constructor; the property setter below
        /// keeps the PropertyChanged subscription in step.
        /// </summary>
        IViewerSettings viewerSettings;
        private IViewerSettings ViewerSettings
        {
            get
            {
                return viewerSettings;
            }
            set
            {
                if (viewerSettings != value)
                {
                    if (viewerSettings != null)
                    {
                        viewerSettings.PropertyChanged -= viewerSettings_PropertyChanged;
                    }

                    viewerSettings = value;

                    if (viewerSettings != null)
                    {
                        viewerSettings.PropertyChanged += viewerSettings_PropertyChanged;
                    }

                    Invalidate();
                }
            }
        }

        private bool Use360ScanRotationFormat
        {
            get
            {
                // False when no settings service is present.
                return viewerSettings != null && viewerSettings.Use360ScanRotationFormat;
            }
        }

        /// <summary>
        /// The ruler stays visible after the mouse is released until this is called.
        /// </summary>
        public void ClearRuler()
        {
            activeRuler = null;
            Refresh();
        }

        #region static

        /// <summary>
        /// Builds a grey-to-colour map for grey levels 0 to 255. A range with min above max wraps
        /// around, selecting levels from min up and up to max. Where maps overlap, colours are
        /// averaged pairwise in list order.
        /// </summary>
        public static System.Drawing.Imaging.ColorMap[] GenerateColorMap(IList<Project.ColorMap> colorDatas)
        {
            // Keys are the grey colours themselves, so each grey level gets one entry no matter
            // how many maps cover it.
            var newColorMaps = new Dictionary<Color, System.Drawing.Imaging.ColorMap>();

            foreach (Project.ColorMap colorData in colorDatas)
            {
                var solid = colorData.IsSolid;
                for (int i = 0; i <= 255; i++)
                {
                    // && binds tighter than ||: a level passes when it is inside min to max, or
                    // when the range wraps (min above max) and the level is at least min or at
                    // most max. Example: min 200 and max 50 select 200 to 255 and 0 to 50.
                    if (i >= colorData.UserMinPixelIntensity && i <= colorData.UserMaxPixelIntensity ||
                        colorData.UserMinPixelIntensity > colorData.UserMaxPixelIntensity &&
                        (i >= colorData.UserMinPixelIntensity || i <= colorData.UserMaxPixelIntensity))
                    {
                        var oldColor = Color.FromArgb(i, i, i);
                        Color newColor;

                        if (newColorMaps.ContainsKey(oldColor))
                        {
                            // A level already mapped by an earlier entry averages the earlier
                            // colour with this entry's tint.
                            newColor = Join(newColorMaps[oldColor].NewColor, Tint(oldColor, ConvertColor(colorData.Color), solid));
                        }
                        else
                        {
                            newColor = Tint(oldColor, ConvertColor(colorData.Color), solid);
                        }
                        newColorMaps[oldColor] = new System.Drawing.Imaging.ColorMap
                        {
                            OldColor = oldColor,
                            NewColor = newColor
                        };
                    }
                }
            }

            return new List<System.Drawing.Imaging.ColorMap>(newColorMaps.Values).ToArray();
        }

        /// <summary>
        /// Copies the four channels from a WPF colour into a GDI+ colour.
        /// </summary>
        private static Color ConvertColor(System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// A transparent tint gives transparent. A solid tint replaces the grey outright. Otherwise
        /// each channel is scaled by the grey level and the result is opaque. Example: grey 128
        /// with tint (255, 100, 0) gives (128, 50, 0).
        /// </summary>
        private static Color Tint(Color source, Color tint, bool isSolid)
        {
            if (tint.ToArgb() == Color.Transparent.ToArgb())
            {
                return Color.Transparent;
            }
            if (isSolid)
            {
                return tint;
            }
            return Color.FromArgb(Convert.ToInt16((source.R / 255.0) * tint.R),
                                Convert.ToInt16((source.G / 255.0) * tint.G),
                                Convert.ToInt16((source.B / 255.0) * tint.B));
        }

        /// <summary>
        /// Averages all four channels with integer division, so 255 and 128 give 191. A transparent
        /// tint makes the whole result transparent.
        /// </summary>
        private static Color Join(Color source, Color tint)
        {
            if (tint.ToArgb() == Color.Transparent.ToArgb())
            {
                return Color.Transparent;
            }
            var r = (source.R + tint.R) / 2;
            var g = (source.G + tint.G) / 2;
            var b = (source.B + tint.B) / 2;
            var a = (source.A + tint.A) / 2;
            return Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// Alpha is ignored on purpose: cached brushes carry their own alpha, which would otherwise
        /// never match the colour they were built from.
        /// </summary>
        private static bool CompareRGB(Color left, Color right)
        {
            return left.R == right.R && left.G == right.G && left.B == right.B;
        }
        #endregion
    }
}
