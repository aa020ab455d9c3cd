/*
 * Converts coordinates between stage space, layer space and view pixels for the viewer. Stage and
 * layer values have y pointing up, so each conversion negates y before or after applying a WPF
 * matrix whose output is view pixels. The view matrix is kept as state: a fixed image transform if
 * one was given, otherwise a zoom matrix that UpdateImageMediaTransform can replace. Layer
 * conversions build on TransformForLayer, which chains scaling, the layer's rotation and transform
 * history and an optional stage rotation in front of that view matrix. StageR and an optional
 * pan-and-zoom layer supply the extra rotation and scale.
 */
using System;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views.Interfaces;
using Rendario.Applications.SAL;
using Rendario.Types;
using LinearUnit = Rendario.Types.LinearUnit;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using System.Drawing;
using Point = System.Windows.Point;
using Matrix = System.Windows.Media.Matrix;
using LengthPoint = Rendario.Types.PointLength;
using Angle = Rendario.Types.Angle;
using AngleUnit = Rendario.Types.AngleUnit;
using PointD = Rendario.Types.PointD;
using SizeLength = Rendario.Types.SizeLength;
using RectangleLength = Rendario.Types.RectangleLength;

namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
    public class ViewportTransform : IViewportTransform
    {
        public static readonly LinearUnit ScaledUnit = LinearUnit.Micrometers;

        /// <summary>
        /// Multiplier from meters to ScaledUnit, so 0.0025 m becomes 2500; TransformForLayer scales
        /// by its reciprocal to get back to meters.
        /// </summary>
        public static readonly float ScaleUpFactor = 1e6f; //1/1e-6

        /// <summary>
        /// Stays identity unless the matrix-only constructor sets it; while it is identity,
        /// ImageTransform falls back to imageMediaTransform.
        /// </summary>
        private readonly Matrix imageTransform = Matrix.Identity;

        /// <summary>
        /// Zoom matrix that serves as the view transform whenever imageTransform is identity.
        /// </summary>
        private Matrix imageMediaTransform;

        /// <summary>
        /// Pan-and-zoom variant: the view matrix comes from zoomMatrix and can be replaced later.
        /// Without panZoomLayer, viewer rotation reads as zero and the scale is taken from the
        /// matrix.
        /// </summary>
        public ViewportTransform(Matrix zoomMatrix, PanAndZoomLayer panZoomLayer=null)
        {
            StageR = Angle.Empty;
            PanAndZoomLayer = panZoomLayer;
            imageMediaTransform = zoomMatrix;
        }

        /// <summary>
        /// Changes ImageTransform only while imageTransform is identity, as after the zoom-matrix
        /// constructor; with a non-identity fixed transform the new matrix is stored but not read.
        /// </summary>
        public void UpdateImageMediaTransform(Matrix matrix)
        {
            imageMediaTransform = matrix;
        }

        /// <summary>
        /// Fixed-transform variant: there is no pan-and-zoom layer, so viewer rotation is zero and
        /// GetCurrentScale reads the scale from this matrix. An identity argument leaves
        /// ImageTransform on imageMediaTransform, which stays at its default.
        /// </summary>
        public ViewportTransform(Matrix imageTransform)
        {
            this.imageTransform = imageTransform;
            StageR = Angle.Empty;

        }

        public Matrix ImageTransform
        {
            get
            {
                if (!imageTransform.IsIdentity)
                {
                    return imageTransform;
                }
                return imageMediaTransform;
            }
        }

        private PanAndZoomLayer PanAndZoomLayer
        {
            get; set;
        }

        /// <summary>
        /// Stage rotation that the rotating conversions subtract from layer, position and rectangle
        /// angles; both constructors start it as Angle.Empty.
        /// </summary>
        public Angle StageR { get; set; }

        public System.Drawing.Point GetStageCenterInView()
        {
            return GetStageCenterInView(ImageTransform);
        }

        /// <summary>
        /// Maps the stage origin (0,0) through the matrix and rounds to whole pixels. A matrix with
        /// offset (400.4, 300.6) gives (400, 301).
        /// </summary>
        public System.Drawing.Point GetStageCenterInView(Matrix transform)
        {
            Point[] center = { new Point(0, 0) };
            transform.Transform(center);
            return new System.Drawing.Point((int)Math.Round(center[0].X), (int)Math.Round(center[0].Y));
        }


        /// <summary>
        /// Corners run left-top, right-top, right-bottom, left-bottom. The bottom edge is Top minus
        /// Height, so the rectangle extends downward from Top in y-up stage space. Raw values are
        /// used without any unit conversion.
        /// </summary>
        public Point[] StageToView(RectangleLength rectangle)
        {
            Point[] points =
            {
                new Point(rectangle.Left.RawValue, -rectangle.Top.RawValue),
                new Point(rectangle.Left.RawValue + rectangle.Width.RawValue, -rectangle.Top.RawValue),
                new Point(rectangle.Left.RawValue + rectangle.Width.RawValue, -(rectangle.Top.RawValue - rectangle.Height.RawValue)),
                new Point(rectangle.Left.RawValue, -(rectangle.Top.RawValue - rectangle.Height.RawValue))
            };
            ImageTransform.Transform(points);
            return points;
        }

        /// <summary>
        /// Transforms the caller's array in place and returns the same array. Unlike the other
        /// overloads it does not negate y, so callers must pass points that are already flipped.
        /// </summary>
        public Point[] StageToView(Point[] points)
        {
            ImageTransform.Transform(points);
            return points;
        }

        public System.Drawing.Point StageToView(LengthPoint point)
        {
            return StageToView(point.X.RawValue, point.Y.RawValue);
        }

        public System.Drawing.Point StageToView(Point point)
        {
            return StageToView(point.X, point.Y);
        }

        /// <summary>
        /// Applies only the current zoom, since rotation and offset don't apply to a size. At scale
        /// 2, a 5 by 3 size becomes 10 by 6.
        /// </summary>
        public SizeF StageToView(SizeLength lengthSize)
        {
            var scale = GetCurrentScale();
            return new SizeF(
               Convert.ToSingle(lengthSize.Width.RawValue * scale),
               Convert.ToSingle(lengthSize.Height.RawValue * scale)
           );
        }
        public float StageToView(Rendario.Types.Length length)
        {
            var scale = GetCurrentScale();
            return Convert.ToSingle(length.RawValue * scale);
        }

        /// <summary>
        /// Rotates the position about the stage origin by its own R minus StageR, or by minus
        /// StageR when it has no R, then maps it like a plain stage point. For example, R 30° with
        /// StageR 10° rotates by 20°.
        /// </summary>
        public System.Drawing.Point StageToView(Position stagePosition)
        {
            Point[] points = { new Point(stagePosition.X.Value, stagePosition.Y.Value) };


            var transform = Matrix.Identity;
            var rotateValue = stagePosition.HasR
                ? stagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees) - StageR.GetValue(AngleUnit.Degrees)
                : -StageR.GetValue(AngleUnit.Degrees);
            transform.Rotate(rotateValue);
            transform.Transform(points);

            return StageToView(points[0]);
        }

        public PointD ViewToStage(System.Drawing.Point viewPoint)
        {
            return ViewToStage(viewPoint, ImageTransform);
        }

        /// <summary>
        /// Inverts a copy of the matrix, maps the pixel back and negates y to return to y-up stage
        /// coordinates. Matrix.Invert throws InvalidOperationException for a non-invertible matrix,
        /// such as one with zero scale.
        /// </summary>
        public PointD ViewToStage(System.Drawing.Point viewPoint, Matrix transform)
        {
            var newMatrix = transform.Clone();
            newMatrix.Invert();
            Point[] point = { new Point(viewPoint.X, viewPoint.Y) };
            newMatrix.Transform(point);
            //inverted y
            return new PointD(point[0].X, -point[0].Y);
        }

        /// <summary>
        /// Uses the same inverse mapping, but the rotation by minus StageR is appended after the
        /// inverse. It therefore acts on the still y-flipped point before y is negated.
        /// ImageTransform returns a struct copy, so the stored matrix is not inverted.
        /// </summary>
        public PointD ViewToStageWithRotation(System.Drawing.Point viewPoint)
        {
            var matrix = ImageTransform;
            matrix.Invert();
            Point[] point = { new Point(viewPoint.X, viewPoint.Y) };
            matrix.Rotate(-StageR.GetValue(AngleUnit.Degrees));
            matrix.Transform(point);
            //inverted y
            return new PointD(point[0].X, -point[0].Y);
        }

        /// <summary>
        /// Core point path: negate y, apply the view matrix, then round each axis with Math.Round.
        /// Its default rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        public System.Drawing.Point StageToView(double x, double y)
        {
            Point[] points = { new Point(x, -y) };
            var matrix = ImageTransform;
            matrix.Transform(points);

            return new System.Drawing.Point((int)Math.Round(points[0].X), (int)Math.Round(points[0].Y));
        }

        public SizeLength ViewToStage(System.Drawing.Size viewSize)
        {
            return ViewToStage(viewSize, ImageTransform);

        }

        /// <summary>
        /// Divides the pixel size by the matrix scale and labels the result as meters. At a scale
        /// of 1e5, 200 by 100 pixels gives 0.002 by 0.001 m; a zero scale yields infinite lengths.
        /// </summary>
        public SizeLength ViewToStage(System.Drawing.Size viewSize, Matrix transform)
        {
            var scale = GetScale(transform);
            return new SizeLength
            {
                Width = new Rendario.Types.Length(viewSize.Width / scale, LinearUnit.Meters),
                Height = new Rendario.Types.Length(viewSize.Height / scale, LinearUnit.Meters)
            };
        }

        /// <summary>
        /// Each point is converted to micrometers with y negated, because TransformForLayer expects
        /// scaled, y-flipped layer coordinates. The whole array is then mapped in a single call.
        /// </summary>
        public System.Windows.Point[] LayerToView(IVisibleLayer visibleLayer, LengthPoint[] pointLengths)
        {
            var transform = TransformForLayer(visibleLayer);

            var points = new Point[pointLengths.Length];

            for (var i = 0; i < pointLengths.Length; i++)
            {
                points[i] = new Point(ToDouble(pointLengths[i].X), ToDouble(-pointLengths[i].Y));
            }
            transform.Transform(points);
            return points;
        }

        public Point LayerToView(IVisibleLayer visibleLayer, LengthPoint pointLength)
        {
            var transform = TransformForLayer(visibleLayer);

            Point[] points = { new Point(ToDouble(pointLength.X), ToDouble(-pointLength.Y)) };

            transform.Transform(points);
            return points[0];
        }


        /// <summary>
        /// Maps all four corners separately, in the order left-top, right-top, right-bottom,
        /// left-bottom, so the result keeps any rotation the layer transform applies.
        /// </summary>
        public Point[] LayerToView(IVisibleLayer visibleLayer, FovRectangle rect)
        {
            var transform = TransformForLayer(visibleLayer);
            Point[] points =
            {
                new Point(ToDouble(rect.Left), ToDouble(-rect.Top)),
                new Point(ToDouble(rect.Right), ToDouble(-rect.Top)),
                new Point(ToDouble(rect.Right), ToDouble(-rect.Bottom)),
                new Point(ToDouble(rect.Left), ToDouble(-rect.Bottom))
            };
            transform.Transform(points);
            return points;
        }

        /// <summary>
        /// Stays in micrometers and neither negates y nor applies the view matrix. It only rotates
        /// the corners about the stage origin by the rectangle angle minus StageR plus viewer
        /// rotation; 40°, 10° and 5° give 35°.
        /// </summary>
        public Point[] RotateToCurrentStage(FovRectangle rect)
        {
            Point[] points =
            {
                new Point(ToDouble(rect.Left), ToDouble(rect.Top)),
                new Point(ToDouble(rect.Right), ToDouble(rect.Top)),
                new Point(ToDouble(rect.Right), ToDouble(rect.Bottom)),
                new Point(ToDouble(rect.Left), ToDouble(rect.Bottom))
            };
            var transform = Matrix.Identity;
            // Relative Layer angle
            var relativeAngle = (rect.Angle.ToRendarioType() - StageR) + GetViewerRotation();
            transform.Rotate(relativeAngle.GetValue(AngleUnit.Degrees));
          

            transform.Transform(points);

            return points;
        }


        /// <summary>
        /// Rotates the corners about the rectangle's own center by Angle plus RotationAngle, then
        /// about the stage origin by minus StageR, all in micrometers. The points are then scaled
        /// back to meters with y negated and mapped through the view matrix in place.
        /// </summary>
        public Point[] StageToView(FovRectangle rect)
        {
            Point[] points =
            {
                new Point(ToDouble(rect.Left), ToDouble(rect.Top)),
                new Point(ToDouble(rect.Right), ToDouble(rect.Top)),
                new Point(ToDouble(rect.Right), ToDouble(rect.Bottom)),
                new Point(ToDouble(rect.Left), ToDouble(rect.Bottom))
            };
            var transform = Matrix.Identity;
            // Center in micrometers to match the corner units; a center at 0.001 m, 0.002 m
            // becomes 1000, 2000.
            var center = new Point(rect.X.Meters * ScaleUpFactor, rect.Y.Meters * ScaleUpFactor);
            var angle = 0.0;
            angle += rect.Angle.Degrees;
            angle += rect.RotationAngle.Degrees;
            transform.RotateAt(angle, center.X, center.Y);  //use the layer position as origin and also rotate
            if (StageR != null)
            {
                transform.Rotate(-StageR.GetValue(AngleUnit.Degrees));
            }
            transform.Transform(points);

            for (var i = 0; i < points.Length; i++)
            {
                // Dividing by ScaleUpFactor undoes the micrometer scaling. The negative divisor on
                // Y applies the y flip that StageToView(Point[]) leaves out.
                points[i].X /= ScaleUpFactor;
                points[i].Y /= -ScaleUpFactor;
            }

            return StageToView(points);
        }

        public System.Drawing.RectangleF LayerToViewNoRotation(IVisibleLayer visibleLayer, RectangleLength rect)
        {
            // Passes the center, where the y part is Top minus half the Height because y points
            // up. Left 0, Top 10, Width 4, Height 6 gives the center (2, 7).
            var fovRect = new FovRectangle((rect.Left + (rect.Width / 2)).ToBase(), (rect.Top - (rect.Height / 2)).ToBase(), rect.Width.ToBase(), rect.Height.ToBase());

            return LayerToViewNoRotation(visibleLayer, fovRect);
        }

        /// <summary>
        /// Maps only two opposite corners. The result is a RectangleF anchored at the first mapped
        /// corner, with the absolute differences as its size, so it is always axis-aligned.
        /// </summary>
        public System.Drawing.RectangleF LayerToViewNoRotation(IVisibleLayer visibleLayer, FovRectangle rect)
        {
            var transform = TransformForLayer(visibleLayer, false);

            Point[] points =
            {
                new Point(ToDouble(rect.Left), -ToDouble(rect.Top)),
                new Point(ToDouble(rect.Right), -ToDouble(rect.Bottom))
            };
            transform.Transform(points);

            //transform back into rect
            var size = new System.Drawing.SizeF(Math.Abs((float)(points[1].X - points[0].X)), Math.Abs((float)(points[1].Y - points[0].Y)));
            var p = points[0].ToPointF();

            return new System.Drawing.RectangleF(p, size);
        }

        /// <summary>
        /// Inverse of the no-rotation layer transform: maps a pixel back to layer space in
        /// micrometers, with y negated so it points up again.
        /// </summary>
        public LengthPoint ViewToLayerNoRotation(IVisibleLayer visibleLayer, PointF point)
        {
            var transform = TransformForLayer(visibleLayer, false);

            var newMatrix = transform.Clone();
            newMatrix.Invert();
            Point[] _point = { new Point(point.X, point.Y) };
            newMatrix.Transform(_point);
            //inverted y
            return new LengthPoint(_point[0].X, -_point[0].Y, ScaledUnit);
        }

        /// <summary>
        /// Maps two opposite corners back and rebuilds the rectangle from their midpoint and
        /// absolute extents. Corners mapped to (10, -20) and (30, -50) give w 20, h -30, center
        /// (20, 35) and size 20 by 30.
        /// </summary>
        public FovRectangle ViewToLayerNoRotation(IVisibleLayer visibleLayer, RectangleF rect)
        {
            var transform = TransformForLayer(visibleLayer, false);

            var newMatrix = transform.Clone();
            newMatrix.Invert();
            Point[] points = { new Point(rect.Left, rect.Top), new Point(rect.Right, rect.Bottom) };
            newMatrix.Transform(points);

            //inverted y
            var w = points[1].X - points[0].X;
            var h = points[1].Y - points[0].Y;
            var p = new LengthPoint((points[0].X + points[1].X) / 2, -(points[0].Y + points[1].Y) / 2, ScaledUnit);
            // The rectangle keeps its own width and height; the y flip may make h negative.
            var size = new SizeLength(Math.Abs(w), Math.Abs(h), ScaledUnit);
            return new FovRectangle(p, size);
        }

        /// <summary>
        /// Same corner order as the FovRectangle overload. The bottom edge is -Top + Height in
        /// flipped space, which is Top minus Height with y up.
        /// </summary>
        public Point[] LayerToView(IVisibleLayer visibleLayer, RectangleLength rect)
        {
            var transform = TransformForLayer(visibleLayer);

            Point[] points =
            {
                new Point(ToDouble(rect.Left), ToDouble(-rect.Top)),
                new Point(ToDouble(rect.Right), ToDouble(-rect.Top)),
                new Point(ToDouble(rect.Right), ToDouble(-rect.Top+rect.Height)),
                new Point(ToDouble(rect.Left), ToDouble(-rect.Top+rect.Height))
            };
            transform.Transform(points);

            return points;
        }

        public static double ToDouble(Rendario.Applications.Perseus.Base.Types.Length l)
        {
            return l.Meters*ScaleUpFactor;
        }

        public static double ToDouble(Rendario.Types.Length l)
        {
            return l.GetValue(ScaledUnit);
        }

        /// <summary>
        /// Returns three corners in the order upper-left, upper-right, lower-left, in micrometers
        /// with y negated. Three points in that order are enough to fix a parallelogram.
        /// </summary>
        public System.Windows.Point[] GetDestPoints(FovRectangle fovRect)
        {
            return new Point[]
            {
                new Point(fovRect.Left.Meters*ScaleUpFactor, -fovRect.Top.Meters*ScaleUpFactor),
                new Point(fovRect.Right.Meters*ScaleUpFactor, -fovRect.Top.Meters*ScaleUpFactor),
                new Point(fovRect.Left.Meters*ScaleUpFactor, -fovRect.Bottom.Meters*ScaleUpFactor),
            };
        }

        /// <summary>
        /// Rectangle anchored at Left and the negated Top, in micrometers, with the width and
        /// height unsigned; all values are narrowed to float.
        /// </summary>
        public System.Drawing.RectangleF GetDestRect(FovRectangle fovRect)
        {
            return new System.Drawing.RectangleF(new System.Drawing.PointF(Convert.ToSingle(fovRect.Left.Meters*ScaleUpFactor), -Convert.ToSingle(fovRect.Top.Meters*ScaleUpFactor)),
                new System.Drawing.SizeF(
                    Convert.ToSingle(fovRect.Width.Meters*ScaleUpFactor), Convert.ToSingle(fovRect.Height.Meters*ScaleUpFactor)));
        }

        /// <summary>
        /// Does not account for rotation
        /// </summary>
        public System.Windows.Media.Matrix TransformForLayerNoRotation(IVisibleLayer visibleLayer)
        {
            return TransformForLayer(visibleLayer, false);
        }


        public Matrix TransformForLayer(IVisibleLayer visibleLayer)
        {
            return TransformForLayer(visibleLayer, true);
        }

        /// <summary>
        /// Builds the full layer-to-view matrix. In WPF, Scale, RotateAt, Append and Rotate each
        /// add a step applied after the earlier ones, while Prepend adds a step applied first. A
        /// point goes from micrometers to meters, is rotated by minus the layer Rotation about the
        /// layer's flipped stage position, then passes through the transform history, an optional
        /// rotation by StageR minus the layer Angle, and finally the view matrix.
        /// </summary>
        public Matrix TransformForLayer(IVisibleLayer visibleLayer, bool withRotation)
        {

            var layerTransform = Matrix.Identity;
            //scale down for view
            layerTransform.Scale(1 / ScaleUpFactor, 1 / ScaleUpFactor);
            //rotate relative to layer center 
            layerTransform.RotateAt(-visibleLayer.Rotation.GetValue(AngleUnit.Degrees), visibleLayer.StagePosition.ToBase().X.Value.Meters, -visibleLayer.StagePosition.ToBase().Y.Value.Meters);

            // The history is stored with y up. Negating M12, M21 and OffsetY conjugates it by the
            // y flip, so a y shift of +5 becomes -5 in flipped view space.
            var aggregate = visibleLayer.TransformHistory.Aggregate();
            var translation = new Matrix(aggregate.M11, -aggregate.M12, -aggregate.M21, aggregate.M22,
                    aggregate.OffsetX, -aggregate.OffsetY);

            layerTransform.Append(translation);


            if (withRotation)
            {
                layerTransform.Rotate((StageR - visibleLayer.Angle).GetValue(AngleUnit.Degrees));
            }

            // The view matrix is copied, so prepending steps never alters ImageTransform. Without
            // rotation, a turn by minus the viewer angle is placed before the view matrix, and the
            // layer steps are prepended ahead of that.
            var r = ImageTransform.Clone();
            if (!withRotation)
            {
                r.RotatePrepend(-GetViewerRotation().GetValue(AngleUnit.Degrees));
            }
            r.Prepend(layerTransform);


            return r;
        }

        /// <summary>
        /// Rotates a view pixel about the on-screen stage origin by minus the sum of StageR minus
        /// the layer Angle and the viewer rotation, then rounds to whole pixels. StageR 30°, layer
        /// 10° and viewer 5° turn the point by -25°.
        /// </summary>
        public System.Drawing.Point RotatePointToLayer(IVisibleLayer layer, System.Drawing.Point point)
        {
            var transform = Matrix.Identity;

            var center = GetStageCenterInView();
            var relativeAngle = (StageR - layer.Angle) + GetViewerRotation();
            transform.RotateAt(-relativeAngle.GetValue(AngleUnit.Degrees), center.X, center.Y);

            var p = new[] { new Point(point.X, point.Y) };
            transform.Transform(p);

            var ret = new System.Drawing.Point((int)Math.Round(p[0].X), (int)Math.Round(p[0].Y));
            return ret;
        }

        /// <summary>
        /// Uses the same pivot and rounding as RotatePointToLayer, but the angle leaves out the
        /// viewer rotation.
        /// </summary>
        public System.Drawing.Point RotatePointToLayerNoViewerRotation(IVisibleLayer layer, System.Drawing.Point point)
        {
            var transform = Matrix.Identity;

            var center = GetStageCenterInView();
            var relativeAngle = (StageR - layer.Angle);
            transform.RotateAt(-relativeAngle.GetValue(AngleUnit.Degrees), center.X, center.Y);

            var p = new[] { new Point(point.X, point.Y) };
            transform.Transform(p);

            var ret = new System.Drawing.Point((int)Math.Round(p[0].X), (int)Math.Round(p[0].Y));
            return ret;
        }

        /// <summary>
        /// Returns zero when no pan-and-zoom layer was given, which is always the case after the
        /// fixed-transform constructor.
        /// </summary>
        public Angle GetViewerRotation()
        {
            return this.PanAndZoomLayer != null ? this.PanAndZoomLayer.RotationAngle : new Angle(0, AngleUnit.Degrees);
        }

        /// <summary>
        /// Uses the pan-and-zoom layer's scale when there is one; otherwise reads the scale of the
        /// current view matrix.
        /// </summary>
        public double GetCurrentScale()
        {
            return PanAndZoomLayer != null ? PanAndZoomLayer.GetScale() : GetScale(ImageTransform);
        }

        public static double GetScale(Matrix matrix)
        {
            return matrix.GetScale();
        }

        /// <summary>
        /// Builds rectangle corners in micrometers with y negated but does not transform them; the
        /// lower edge is -Y + Height.
        /// </summary>
        public Point[] ToWindowsPoints(RectangleLength rectLength)
        {
            var points = new Point[]
            {
                new Point(rectLength.X.GetValue(ScaledUnit), -rectLength.Y.GetValue(ScaledUnit)),
                new Point(rectLength.X.GetValue(ScaledUnit) + rectLength.Width.GetValue(ScaledUnit),
                    -rectLength.Y.GetValue(ScaledUnit)),
                new Point(rectLength.X.GetValue(ScaledUnit) + rectLength.Width.GetValue(ScaledUnit),
                    -rectLength.Y.GetValue(ScaledUnit) + rectLength.Height.GetValue(ScaledUnit)),
                new Point(rectLength.X.GetValue(ScaledUnit),
                    -rectLength.Y.GetValue(ScaledUnit) + rectLength.Height.GetValue(ScaledUnit))
            };
            return points;
        }

        private System.Drawing.PointF GetPointFFromPoint(Point point)
        {
            return new System.Drawing.PointF(Convert.ToSingle(point.X), Convert.ToSingle(point.Y));
        }
    }
}
