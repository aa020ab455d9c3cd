using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.SAL;
using Rendario.Types;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Types.Length;
using Media = System.Windows.Media;

namespace Rendario.Applications.Perseus.Project
{
    public enum ProjectionTechnique
    {
        Mip,
        Aip
    }

    /// <summary>
    /// An image placed on the stage at its centre with its size; it is drawn once aligned.
    /// </summary>
    public class ImageLayer : VisibleLayerBase
    {
        public ImageLayer(string name, Position stagePosition, SizeLength size, Image image)
            : base(name, stagePosition)
        {
            this.Size = size;
            this.Image = image;
        }

        public Image Image { get; private set; }

        public SizeLength Size { get; private set; }

        public bool IsAligned { get; set; }

        protected override SizeLength Extent
        {
            get { return this.Size; }
        }
    }

    /// <summary>
    /// A marked point (a cross with the name) or, as an area, a filled rectangle.
    /// </summary>
    public class AnnotationLayer : VisibleLayerBase, IDragLayer
    {
        public AnnotationLayer(string name, Position stagePosition, SizeLength size, Color color, bool isArea)
            : base(name, stagePosition)
        {
            this.Size = size;
            this.Color = color;
            this.IsArea = isArea;
            this.FillOpacity = 0.3;
            this.CanMove = true;
        }

        public SizeLength Size { get; set; }

        public Color Color { get; set; }

        public bool IsArea { get; private set; }

        public double FillOpacity { get; set; }

        public bool CanMove { get; set; }

        /// <summary>
        /// Only an area has edges to drag.
        /// </summary>
        public bool CanResize
        {
            get { return this.IsArea; }
        }

        public Length TotalHfw
        {
            get { return this.Size.Width; }
        }

        public Length TotalVfw
        {
            get { return this.Size.Height; }
        }

        protected override SizeLength Extent
        {
            get { return this.Size; }
        }

        public object Copy()
        {
            AnnotationLayer copy = (AnnotationLayer)this.MemberwiseClone();
            copy.Size = new SizeLength(this.Size.Width, this.Size.Height);
            return copy;
        }

        public void Resize(IDragLayer resizedCopy, bool left, bool top, bool keepTiles, PerseusProject project)
        {
            this.Size = new SizeLength(resizedCopy.TotalHfw, resizedCopy.TotalVfw);
            this.StagePosition = resizedCopy.StagePosition;
        }
    }

    /// <summary>
    /// A holder on the stage: its outline and fiducials, in stage coordinates about its centre.
    /// </summary>
    public class HolderOutlineLayer : VisibleLayerBase
    {
        public HolderOutlineLayer(string name, Position stagePosition, Holder holder)
            : base(name, stagePosition)
        {
            this.Holder = holder;
        }

        public Holder Holder { get; private set; }

        /// <summary>
        /// The fiducial whose expected position is shown; null for none.
        /// </summary>
        public Fiducial SelectedFiducial { get; set; }

        protected override SizeLength Extent
        {
            get { return this.Holder.HolderDefinition.GetBounds().GetAsSizeLength(); }
        }

        /// <summary>
        /// The fiducials' places in the holder's own coordinates.
        /// </summary>
        public IEnumerable<PointLength> FiducialLocations()
        {
            return this.Holder.HolderDefinition.FiducialDefinitions.Select(f => f.Location);
        }

        /// <summary>
        /// Where the fiducials lie on the stage when the stage is turned by stageRotation about
        /// the holder's centre.
        /// </summary>
        public IEnumerable<PointLength> FiducialTargets(Angle stageRotation)
        {
            return this.Holder.Fiducials.Select(f => this.ToStage(f.Definition.Location, stageRotation));
        }

        public PointLength GetSelectedExpectedFiducialPosition(Angle stageRotation)
        {
            return this.SelectedFiducial == null ? null : this.ToStage(this.SelectedFiducial.Definition.Location, stageRotation);
        }

        private PointLength ToStage(PointLength location, Angle stageRotation)
        {
            double angle = stageRotation.GetValue(AngleUnit.Radians);
            double x = location.X.RawValue, y = location.Y.RawValue;
            return new PointLength(
                (double)this.StagePosition.X + x * Math.Cos(angle) - y * Math.Sin(angle),
                (double)this.StagePosition.Y + x * Math.Sin(angle) + y * Math.Cos(angle), LinearUnit.Meters);
        }
    }

    /// <summary>
    /// The layers made while finding a holder's fiducials: the images taken at the targets.
    /// </summary>
    public class HolderFiducialLayer : LayerBase
    {
        public HolderFiducialLayer(string name)
            : base(name)
        {
            this.Layers = new List<ILayer>();
        }

        public IList<ILayer> Layers { get; private set; }

        public IEnumerable<ImageLayer> TargetImages()
        {
            return this.Layers.OfType<ImageLayer>();
        }
    }

    /// <summary>
    /// A channel's colour map: grey values from UserMinPixelIntensity to UserMaxPixelIntensity
    /// are shown in Color; a solid map shows the whole range in one colour.
    /// </summary>
    public class ColorMap
    {
        public ColorMap(Media.Color color, int userMinPixelIntensity, int userMaxPixelIntensity, bool isSolid)
        {
            this.Color = color;
            this.UserMinPixelIntensity = userMinPixelIntensity;
            this.UserMaxPixelIntensity = userMaxPixelIntensity;
            this.IsSolid = isSolid;
        }

        public Media.Color Color { get; private set; }

        public int UserMinPixelIntensity { get; private set; }

        public int UserMaxPixelIntensity { get; private set; }

        public bool IsSolid { get; private set; }
    }

    /// <summary>
    /// Pixel counts per bin of an image's grey values.
    /// </summary>
    public class Histogram
    {
        private readonly long[] bins;

        public Histogram(long[] bins)
        {
            this.bins = bins;
        }

        public int NumBins
        {
            get { return this.bins.Length; }
        }

        /// <summary>
        /// The bin's count as a fraction of the largest bin's.
        /// </summary>
        public double GetNormalizedBin(int index)
        {
            long max = this.bins.Max();
            return max == 0 ? 0 : (double)this.bins[index] / max;
        }
    }

    /// <summary>
    /// A tile set's grid and tile size kept for making new tile sets.
    /// </summary>
    public class TileSetTemplate
    {
        public string Name { get; set; }

        public int Rows { get; set; }

        public int Columns { get; set; }
    }
}
