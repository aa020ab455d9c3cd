/*
 * Tracks which layers lie under the pointer. Each cursor query walks AllLayers, descending into
 * groups, and tests every visible layer's view-space bounds against the point. The resulting list
 * replaces HitLayers, and HitsChangedEvent fires only when that list differs by count or by Guid
 * at some position. Leaving the control clears the list and always fires the event. TestLayer is
 * static and public, so the point-versus-layer check can be used without an instance.
 */
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Imaging.DisplayClient;
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
    public class HitTestLayer : InputLayer
    {
        private readonly ViewportTransform viewportTransform;
        /// <summary>
        /// Must be set before the first cursor query, since TestLayers reads its Count.
        /// </summary>
        public IList<ILayer> AllLayers { get; set; }
        public event HitsChanged HitsChangedEvent;
        /// <summary>
        /// Ordered as TestLayers fills it, so HitTopLayer is the first entry found while walking
        /// backward.
        /// </summary>
        public List<IVisibleLayer> HitLayers { get; set; }
        
        public ILayer HitTopLayer
        {
            get
            {
                // HitLayers is null until the first hit test; no layer is hit before that.
                if (HitLayers != null && HitLayers.Count > 0)
                {
                    return HitLayers[0];
                }
                else
                {
                    return null;
                }
            }
        }

        public HitTestLayer(ViewportTransform viewportTransform) : base()
        {
            this.viewportTransform = viewportTransform;
        }

        /// <summary>
        /// Every cursor query doubles as a hit test at that point, and runs before the base decides
        /// the cursor.
        /// </summary>
        public override System.Windows.Forms.Cursor OnSetCursor(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            TestLayers(point);
            return base.OnSetCursor(mgr, client, point, index);
        }

        public override void OnMouseLeave()
        {
            base.OnMouseLeave();
            // Replaced with an empty list rather than null, and the event fires even if the list
            // was already empty.
            HitLayers = new List<IVisibleLayer>();
            if (HitsChangedEvent != null)
                HitsChangedEvent();
        }

        private void TestLayers(Point point)
        {
            List<IVisibleLayer> hitLayers = new List<IVisibleLayer>();
            TestLayers(AllLayers, point, hitLayers);
            if (ChangeNeeded(hitLayers)) // Need to limit reaction to changes only. Otherwise, there will be an infinite loop.
            {
                HitLayers = hitLayers;
                if (HitsChangedEvent != null)
                    HitsChangedEvent();
            }
        }

        /// <summary>
        /// Compares Guids position by position. The same layers in a different order count as a
        /// change, e.g. [A,B] against [B,A] returns true.
        /// </summary>
        private bool ChangeNeeded(List<IVisibleLayer> hitLayers)
        {
            if (HitLayers == null || hitLayers.Count != HitLayers.Count)
            {
                return true;
            }

            for (int i = 0; i < hitLayers.Count; i++)
            {
                if (HitLayers[i].Guid != hitLayers[i].Guid)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks from the last entry to the first. A group's children are added before the group
        /// itself, when the group is also an IVisibleLayer.
        /// </summary>
        private void TestLayers(IList<ILayer> layers, Point point, List<IVisibleLayer> hitLayers)
        {
            for (int i = layers.Count - 1; i >= 0; i--)
            {
                ILayer currentLayer = layers[i];
                if (currentLayer is LayerGroup)
                {
                    TestLayers(((LayerGroup)currentLayer).Layers, point, hitLayers);
                }
                if (currentLayer is IVisibleLayer)
                {
                    var test = TestLayer((IVisibleLayer)currentLayer, point, viewportTransform);
                    if (test.InsideLayer)
                    {
                        hitLayers.Add((IVisibleLayer)currentLayer);
                    }
                }
            }
        }

        public static HitTestResults TestLayer(IVisibleLayer layer, Point clickPoint, ViewportTransform viewportTransform)
        {
            // Only InsideLayer is set later; Column, Row and Edge keep these defaults.
            HitTestResults results = new HitTestResults()
            {
                Column = -1,
                Row = -1,
                Edge = EdgeMode.Outside
            };

            Polygon insideArea = new Polygon(viewportTransform.LayerToView(layer, layer.GetVisibleBounds()).ToPointFArray());

            #region Find the max and min of both x and y

            // With no points the sentinels stay, giving a length of 20000, so the polygon test is
            // used.
            float xMax = -10000, xMin = 10000, yMax = -10000, yMin = 10000; // assuming
                                                                            // there is no
                                                                            // point which
                                                                            // is so far
            foreach (var p in insideArea.Points)
            {
                if (p.X > xMax)
                {
                    xMax = p.X;
                }

                if (p.Y > yMax)
                {
                    yMax = p.Y;
                }

                if (p.X < xMin)
                {
                    xMin = p.X;
                }

                if (p.Y < yMin)
                {
                    yMin = p.Y;
                }
            }

            #endregion Find the max and min of both x and y

            #region Determine if the markerLayer is really small

            float xLength = System.Math.Abs(xMax - xMin);
            float yLength = System.Math.Abs(yMax - yMin);

            // Example: a marker centred at (100,100) and a click at (104,100) give a square
            // spanning x 99 to 109, which contains the centre, so it is a hit. A click at
            // (106,100) spans 101 to 111 and misses.
            if (xLength < 5 && yLength < 5)
            {
                //give it a 5 x 5 pixel "hit area"
                var outerArea = Polygon.FromRectangle(new Rectangle(clickPoint.X - 5, clickPoint.Y - 5, 10, 10));
                results.InsideLayer = Geometry.IntersectionOf(new PointF(xMin + (xLength / 2), yMin + (yLength / 2)), outerArea) == Intersection.Containment;
            }
            else
            {
                // Larger layers need the click itself inside the transformed polygon, so rotated
                // or skewed bounds are tested by their true outline, not by the min/max box.
                results.InsideLayer = Geometry.IntersectionOf(new PointF(clickPoint.X, clickPoint.Y), insideArea) == Intersection.Containment;
            }

            #endregion Determine if the markerLayer is really small

            return results;
        }
    }
}
