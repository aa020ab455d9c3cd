using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    /// <summary>
    /// A layer in the layer tree: the drop markers the tree sets while a layer is dragged over
    /// it, and the moves that a drop makes in the project's tree.
    /// </summary>
    public class LayerViewModelBase : ViewModelBase
    {
        protected readonly PerseusProject project;
        protected readonly ILayerLockService layerLockService;
        private bool mouseOverTopHalf;
        private bool mouseOverBottomHalf;
        private bool mouseOverMiddle;

        public LayerViewModelBase(ILayer layer, PerseusProject project, ILayerLockService layerLockService)
        {
            this.Layer = layer;
            this.project = project;
            this.layerLockService = layerLockService;
            this.JobTasksViewModel = new JobTasksViewModel();
        }

        public ILayer Layer { get; private set; }

        public JobTasksViewModel JobTasksViewModel { get; private set; }

        public bool MouseOverTopHalf
        {
            get { return this.mouseOverTopHalf; }
            set { this.SetProperty(ref this.mouseOverTopHalf, value, "MouseOverTopHalf"); }
        }

        public bool MouseOverBottomHalf
        {
            get { return this.mouseOverBottomHalf; }
            set { this.SetProperty(ref this.mouseOverBottomHalf, value, "MouseOverBottomHalf"); }
        }

        public bool MouseOverMiddle
        {
            get { return this.mouseOverMiddle; }
            set { this.SetProperty(ref this.mouseOverMiddle, value, "MouseOverMiddle"); }
        }

        /// <summary>
        /// A layer that a job has locked stays where it is.
        /// </summary>
        public bool ValidDragSource
        {
            get { return !this.IsLocked; }
        }

        public bool ValidDropTarget
        {
            get { return !this.IsLocked; }
        }

        private bool IsLocked
        {
            get { return this.layerLockService != null && this.layerLockService[this.Layer.Guid].IsLocked; }
        }

        public void Refresh()
        {
            this.OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Puts the layer into this group, at its top.
        /// </summary>
        public void MoveLayer(LayerViewModelBase layer)
        {
            LayerGroup group = this.Layer as LayerGroup;
            if (group == null || layer.Layer == this.Layer)
            {
                return;
            }
            this.ListOf(layer.Layer).Remove(layer.Layer);
            group.Layers.Insert(0, layer.Layer);
        }

        /// <summary>
        /// Puts this layer just above the other, in the other's list.
        /// </summary>
        public void MoveToAboveLayer(LayerViewModelBase layer)
        {
            this.MoveNextTo(layer, 0);
        }

        public void MoveToBelowLayer(LayerViewModelBase layer)
        {
            this.MoveNextTo(layer, 1);
        }

        private void MoveNextTo(LayerViewModelBase layer, int offset)
        {
            if (layer.Layer == this.Layer)
            {
                return;
            }
            this.ListOf(this.Layer).Remove(this.Layer);
            IList<ILayer> target = this.ListOf(layer.Layer);
            target.Insert(target.IndexOf(layer.Layer) + offset, this.Layer);
        }

        /// <summary>
        /// The list that holds the layer: the project's, or a group's.
        /// </summary>
        private IList<ILayer> ListOf(ILayer layer)
        {
            if (this.project.Layers.Contains(layer))
            {
                return this.project.Layers;
            }
            foreach (LayerGroup group in this.project.AllLayers<LayerGroup>(false))
            {
                if (group.Layers.Contains(layer))
                {
                    return group.Layers;
                }
            }
            return new List<ILayer>();
        }
    }

    public class LayerGroupViewModel : LayerViewModelBase
    {
        public LayerGroupViewModel(LayerGroup layerGroup, PerseusProject project, ILayerLockService layerLockService)
            : base(layerGroup, project, layerLockService)
        {
        }

        public LayerGroup LayerGroup
        {
            get { return (LayerGroup)this.Layer; }
        }

        /// <summary>
        /// The view models of the group's own layers, in the group's order: a group inside it as a
        /// group.
        /// </summary>
        public IEnumerable<LayerViewModelBase> Layers
        {
            get
            {
                return this.LayerGroup.Layers.Select(layer => layer is LayerGroup
                    ? new LayerGroupViewModel((LayerGroup)layer, this.project, this.layerLockService)
                    : new LayerViewModelBase(layer, this.project, this.layerLockService)).ToList();
            }
        }
    }
}
