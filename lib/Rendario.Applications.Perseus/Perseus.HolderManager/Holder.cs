/*
 * Holder geometry in stage metres. A definition holds drawing items, sample areas and fiducial
 * definitions, and GetBounds folds the drawing into one axis-aligned rectangle. A Holder wraps one
 * definition, makes a numbered Fiducial for each fiducial definition, and reports through each
 * fiducial's UserLocation whether the user has located them all.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Types;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Rendario.Applications.Perseus.HolderManager
{
    public enum ShapeTypeEnum
    {
        Box,
        Circle
    }

    /// <summary>
    /// A point of a holder drawing, in metres with y up.
    /// </summary>
    public struct HolderPoint
    {
        /// <summary>
        /// The call to this() clears the backing fields so the auto-property setters may be called.
        /// </summary>
        public HolderPoint(Length x, Length y)
            : this()
        {
            this.X = x;
            this.Y = y;
        }

        public Length X { get; private set; }

        public Length Y { get; private set; }
    }

    public class PolyLine
    {
        public PolyLine(IEnumerable<HolderPoint> points)
        {
            // ToList enumerates the source once and keeps its own list, so later changes to the
            // source sequence do not reach Points.
            this.Points = points.ToList();
        }

        public List<HolderPoint> Points { get; private set; }
    }

    public class Curve
    {
        public Curve(IEnumerable<HolderPoint> points)
        {
            this.Points = points.ToList();
        }

        public List<HolderPoint> Points { get; private set; }
    }

    /// <summary>
    /// An ellipse in its bounds, or an arc of it when StartAngle is not Angle.Empty.
    /// </summary>
    public class Ellipse
    {
        /// <summary>
        /// A whole ellipse, with both angles set to Angle.Empty.
        /// </summary>
        public Ellipse(FovRectangle fovRectangle)
            : this(fovRectangle, Angle.Empty, Angle.Empty)
        {
        }

        public Ellipse(FovRectangle fovRectangle, Angle startAngle, Angle sweepAngle)
        {
            this.FovRectangle = fovRectangle;
            this.StartAngle = startAngle;
            this.SweepAngle = sweepAngle;
        }

        public FovRectangle FovRectangle { get; private set; }

        public Angle StartAngle { get; private set; }

        public Angle SweepAngle { get; private set; }
    }

    /// <summary>
    /// The size of a sample area: Width and Height of a box, Radius of a circle.
    /// </summary>
    public class SampleAreaShape
    {
        public Length Width { get; set; }

        public Length Height { get; set; }

        public Length Radius { get; set; }
    }

    public class SampleAreaDefinition
    {
        /// <summary>
        /// Kept in a field and returned only through GetCenter.
        /// </summary>
        private readonly PointLength center;

        public SampleAreaDefinition(string name, PointLength center, ShapeTypeEnum shapeType, SampleAreaShape shape)
        {
            this.Name = name;
            this.center = center;
            this.ShapeType = shapeType;
            this.Shape = shape;
        }

        public string Name { get; private set; }

        public ShapeTypeEnum ShapeType { get; private set; }

        public SampleAreaShape Shape { get; private set; }

        public PointLength GetCenter()
        {
            return this.center;
        }
    }

    public class FiducialDefinition
    {
        public FiducialDefinition(PointLength location)
        {
            this.Location = location;
        }

        public PointLength Location { get; private set; }
    }

    /// <summary>
    /// A holder's drawing (PolyLine, Curve and Ellipse items), sample areas and fiducial places.
    /// </summary>
    public class HolderDefinition
    {
        public HolderDefinition(IEnumerable<object> vectorGraphics, IEnumerable<SampleAreaDefinition> sampleAreaDefinitions,
            IEnumerable<FiducialDefinition> fiducialDefinitions)
        {
            // Each sequence is copied into a list once here; a null argument makes ToList throw
            // ArgumentNullException.
            this.VectorGraphics = vectorGraphics.ToList();
            this.SampleAreaDefinitons = sampleAreaDefinitions.ToList();
            this.FiducialDefinitions = fiducialDefinitions.ToList();
        }

        public IEnumerable<object> VectorGraphics { get; private set; }

        public IEnumerable<SampleAreaDefinition> SampleAreaDefinitons { get; private set; }

        public IEnumerable<FiducialDefinition> FiducialDefinitions { get; private set; }

        /// <summary>
        /// The bounds of the drawing.
        /// </summary>
        public FovRectangle GetBounds()
        {
            List<System.Windows.Point> points = new List<System.Windows.Point>();
            foreach (object item in this.VectorGraphics)
            {
                // PolyLine and Curve items both add every listed point; items that are neither add
                // no line points here.
                IEnumerable<HolderPoint> line = item is PolyLine ? ((PolyLine)item).Points : item is Curve ? ((Curve)item).Points : null;
                if (line != null)
                {
                    points.AddRange(line.Select(p => new System.Windows.Point(p.X.Meters, p.Y.Meters)));
                }
                Ellipse ellipse = item as Ellipse;
                if (ellipse != null)
                {
                    // An ellipse adds only two opposite corners of its rectangle, which is enough
                    // because the bounds take each axis's minimum and maximum; its rotation is not
                    // considered. For example, a polyline (0,0)-(1,1) plus an ellipse centred at
                    // (3,0) of size 2 x 2 adds (2,1) and (4,-1), so the bounds span x 0 to 4 and y
                    // -1 to 1, giving centre (2,0) and size 4 x 2.
                    points.Add(new System.Windows.Point(ellipse.FovRectangle.Left.Meters, ellipse.FovRectangle.Top.Meters));
                    points.Add(new System.Windows.Point(ellipse.FovRectangle.Right.Meters, ellipse.FovRectangle.Bottom.Meters));
                }
            }
            // With no points it returns Empty, because FromPointMeters would throw on an empty
            // array.
            return points.Count == 0 ? FovRectangle.Empty : FovRectangle.FromPointMeters(points.ToArray());
        }
    }

    /// <summary>
    /// One of a holder's fiducials: its definition and where the user found it on the stage.
    /// </summary>
    public class Fiducial
    {
        public Fiducial(string name, FiducialDefinition definition)
        {
            this.Name = name;
            this.Definition = definition;
        }

        public string Name { get; private set; }

        public FiducialDefinition Definition { get; private set; }

        /// <summary>
        /// Null until a location is set.
        /// </summary>
        public Position? UserLocation { get; set; }
    }

    /// <summary>
    /// A holder put on the stage: its definition and fiducials.
    /// </summary>
    public class Holder
    {
        public Holder(HolderDefinition holderDefinition)
        {
            this.HolderDefinition = holderDefinition;
            // Names count from 1 in definition order, so three definitions give Fiducial 1 to
            // Fiducial 3. ToList makes the Fiducial objects only once; without it, each
            // enumeration would build new ones and lose any UserLocation already set.
            this.Fiducials = holderDefinition.FiducialDefinitions.Select((d, i) => new Fiducial("Fiducial " + (i + 1), d)).ToList();
        }

        public HolderDefinition HolderDefinition { get; private set; }

        public IEnumerable<Fiducial> Fiducials { get; private set; }

        public bool HasFiducials
        {
            get { return this.Fiducials.Any(); }
        }

        /// <summary>
        /// True once the user has found every fiducial.
        /// </summary>
        public bool FiducialInitialized
        {
            // All is true on an empty sequence, so a holder with no fiducials counts as
            // initialized.
            get { return this.Fiducials.All(f => f.UserLocation.HasValue); }
        }
    }
}
