using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Types;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Types.Length;
using Media = System.Windows.Media;

namespace Rendario.Applications.Perseus.Project
{
    public interface ILayer
    {
        bool Visible { get; }

        double Opacity { get; }

        bool IsSelected { get; }

        Guid Guid { get; }
    }

    public interface IVisibleLayer : ILayer
    {
        string DisplayName { get; }

        /// <summary>
        /// The stage angle the layer was made at.
        /// </summary>
        Angle Angle { get; }

        /// <summary>
        /// The layer's own rotation about its centre.
        /// </summary>
        Angle Rotation { get; set; }

        /// <summary>
        /// The stage position of the layer's centre.
        /// </summary>
        Position StagePosition { get; set; }

        TransformHistory TransformHistory { get; }

        FovRectangle GetVisibleBounds();
    }

    /// <summary>
    /// A layer with a rotation handle (the lollipop) drawn at LollipopCenter.
    /// </summary>
    public interface IRotatableLayer
    {
        System.Windows.Point LollipopCenter { get; set; }

        int LollipopRadius { get; set; }
    }

    /// <summary>
    /// A layer that can be moved or resized with the mouse; a resize is previewed on a Copy and
    /// applied with Resize.
    /// </summary>
    public interface IDragLayer : IVisibleLayer
    {
        bool CanResize { get; }

        bool CanMove { get; }

        Length TotalHfw { get; }

        Length TotalVfw { get; }

        object Copy();

        void Resize(IDragLayer resizedCopy, bool left, bool top, bool keepTiles, PerseusProject project);
    }

    /// <summary>
    /// The alignment transforms applied to a layer, in stage metres with y up. Nothing in this
    /// program records one, so a layer keeps its place.
    /// </summary>
    public class TransformHistory
    {
        /// <summary>
        /// All transforms applied one after the other: the identity, as there are none.
        /// </summary>
        public Media.Matrix Aggregate()
        {
            return Media.Matrix.Identity;
        }
    }

    public abstract class LayerBase : ILayer
    {
        protected LayerBase(string name)
        {
            this.Guid = Guid.NewGuid();
            this.DisplayName = name;
            this.Visible = true;
            this.Opacity = 1;
        }

        public Guid Guid { get; private set; }

        public string DisplayName { get; set; }

        public bool Visible { get; set; }

        public double Opacity { get; set; }

        public bool IsSelected { get; set; }
    }

    public class LayerGroup : LayerBase
    {
        public LayerGroup(string name)
            : base(name)
        {
            this.Layers = new List<ILayer>();
        }

        public IList<ILayer> Layers { get; private set; }
    }

    /// <summary>
    /// A layer placed on the stage: its centre, rotation and alignment history.
    /// </summary>
    public abstract class VisibleLayerBase : LayerBase, IVisibleLayer, IRotatableLayer
    {
        protected VisibleLayerBase(string name, Position stagePosition)
            : base(name)
        {
            this.StagePosition = stagePosition;
            this.Angle = stagePosition.HasR ? (Angle)stagePosition.R : Angle.Empty;
            this.Rotation = new Angle(0, AngleUnit.Degrees);
            this.TransformHistory = new TransformHistory();
        }

        public Angle Angle { get; private set; }

        public Angle Rotation { get; set; }

        public virtual Position StagePosition { get; set; }

        public TransformHistory TransformHistory { get; private set; }

        public System.Windows.Point LollipopCenter { get; set; }

        public int LollipopRadius { get; set; }

        /// <summary>
        /// The layer's width and height on the stage.
        /// </summary>
        protected abstract SizeLength Extent { get; }

        public FovRectangle GetVisibleBounds()
        {
            return new FovRectangle(new PointLength(new Length((double)this.StagePosition.X), new Length((double)this.StagePosition.Y)), this.Extent);
        }
    }

    /// <summary>
    /// A project's layer tree.
    /// </summary>
    public class PerseusProject
    {
        public PerseusProject()
        {
            this.Layers = new List<ILayer>();
        }

        public IList<ILayer> Layers { get; private set; }

        /// <summary>
        /// The layers of type T anywhere in the tree, groups included, in tree order; with
        /// visibleOnly, only those whose groups and selves are visible.
        /// </summary>
        public IEnumerable<T> AllLayers<T>(bool visibleOnly)
        {
            return Walk(this.Layers, visibleOnly).OfType<T>();
        }

        private static IEnumerable<ILayer> Walk(IEnumerable<ILayer> layers, bool visibleOnly)
        {
            foreach (ILayer layer in layers)
            {
                if (visibleOnly && !layer.Visible)
                {
                    continue;
                }
                yield return layer;
                LayerGroup group = layer as LayerGroup;
                if (group != null)
                {
                    foreach (ILayer child in Walk(group.Layers, visibleOnly))
                    {
                        yield return child;
                    }
                }
            }
        }
    }
}
