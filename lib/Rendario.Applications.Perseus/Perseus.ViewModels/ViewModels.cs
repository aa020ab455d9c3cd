using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using Media = System.Windows.Media;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// What the viewer's left button does: navigate and move layers, or draw a rectangular or oval
    /// tile set, a ruler or an annotation.
    /// </summary>
    public enum ViewerTool
    {
        MouseNavigation,
        SelectionTool,
        OvalSelectionTool,
        RulerTool,
        AnnotationTool
    }

    /// <summary>
    /// The viewer's alignment of layers: off, or not possible now.
    /// </summary>
    public enum AlignmentMode
    {
        None,
        Disabled
    }

    public enum AlignmentQuestionResult
    {
        Cancel,
        Align3Point,
        Align2Point
    }

    /// <summary>
    /// The answer to "align with three points, two points, or not at all".
    /// </summary>
    public class AlignmentQuestionViewModel : ViewModelBase
    {
        private AlignmentQuestionResult result;

        public AlignmentQuestionResult Result
        {
            get { return this.result; }
            set { this.SetProperty(ref this.result, value, "Result"); }
        }
    }

    /// <summary>
    /// A tile shown in the tile alignment view: its image, where it lies and its outline colour.
    /// </summary>
    public class AlignmentTile : ViewModelBase
    {
        private PointF position;
        private RawImage image;
        private Media.Color borderColor;
        private bool available;

        public PointF Position
        {
            get { return this.position; }
            set { this.SetProperty(ref this.position, value, "Position"); }
        }

        public RawImage Image
        {
            get { return this.image; }
            set { this.SetProperty(ref this.image, value, "Image"); }
        }

        public Media.Color BorderColor
        {
            get { return this.borderColor; }
            set { this.SetProperty(ref this.borderColor, value, "BorderColor"); }
        }

        public bool Available
        {
            get { return this.available; }
            set { this.SetProperty(ref this.available, value, "Available"); }
        }
    }

    /// <summary>
    /// How many tiles and imported images a project holds.
    /// </summary>
    public class ImageCountContainer
    {
        public ImageCountContainer(int tileCount, int imageCount)
        {
            this.TileCount = tileCount;
            this.ImageCount = imageCount;
        }

        public int TileCount { get; private set; }

        public int ImageCount { get; private set; }
    }

    /// <summary>
    /// The jobs that work on a layer, shown in the layer tree's popup.
    /// </summary>
    public class JobTasksViewModel : ViewModelBase
    {
    }

    /// <summary>
    /// A layer group offered for choice.
    /// </summary>
    public class LayerGroupsViewModelItem : ViewModelBase
    {
        public LayerGroupsViewModelItem(LayerGroup layerGroup)
        {
            this.LayerGroup = layerGroup;
        }

        public LayerGroup LayerGroup { get; private set; }

        public string Name
        {
            get { return this.LayerGroup.DisplayName; }
        }
    }

    /// <summary>
    /// The layer groups of a project, and the one the user picks.
    /// </summary>
    public class LayerGroupsViewModel : ViewModelBase
    {
        private LayerGroupsViewModelItem selectedItem;

        public LayerGroupsViewModel(PerseusProject project)
        {
            this.Items = new List<LayerGroupsViewModelItem>();
            foreach (LayerGroup group in project.AllLayers<LayerGroup>(false))
            {
                this.Items.Add(new LayerGroupsViewModelItem(group));
            }
        }

        public IList<LayerGroupsViewModelItem> Items { get; private set; }

        public LayerGroupsViewModelItem SelectedItem
        {
            get { return this.selectedItem; }
            set { this.SetProperty(ref this.selectedItem, value, "SelectedItem"); }
        }
    }

    /// <summary>
    /// The correlation of a tile set's channels; IsSelected while its tab is shown.
    /// </summary>
    public class MultiChannelCorrelationViewModel : ViewModelBase
    {
        private bool isSelected;

        public bool IsSelected
        {
            get { return this.isSelected; }
            set { this.SetProperty(ref this.isSelected, value, "IsSelected"); }
        }
    }

    /// <summary>
    /// The tabs of a tile set.
    /// </summary>
    public class TileSetControlViewModel : ViewModelBase
    {
        public TileSetControlViewModel()
        {
            this.MultiChannelCorrelationViewModel = new MultiChannelCorrelationViewModel();
        }

        public MultiChannelCorrelationViewModel MultiChannelCorrelationViewModel { get; private set; }
    }

    /// <summary>
    /// The z-stack of one tile: where it lies around the centre tile, its size and its image at
    /// each plane.
    /// </summary>
    public class TileImageStack
    {
        public TileImageStack(PointF position, SizeF size, IList<object> planes)
        {
            this.Position = position;
            this.Size = size;
            this.Planes = planes;
        }

        public PointF Position { get; private set; }

        public SizeF Size { get; private set; }

        public IList<object> Planes { get; private set; }
    }

    /// <summary>
    /// The z-stacks of a tile and its eight neighbours (row by row, the centre fifth), and the
    /// plane shown.
    /// </summary>
    public class ZStackBrowserViewModel : ViewModelBase
    {
        private int currentPlane;

        public ZStackBrowserViewModel()
        {
            this.ImageStacks = new List<TileImageStack>();
            this.StepPlaneUpCommand = new RelayCommand(p => this.CurrentPlane++);
            this.StepPlaneDownCommand = new RelayCommand(p => this.CurrentPlane--);
        }

        public event EventHandler ImageStacksRefreshed;

        public IList<TileImageStack> ImageStacks { get; private set; }

        public RelayCommand StepPlaneUpCommand { get; private set; }

        public RelayCommand StepPlaneDownCommand { get; private set; }

        /// <summary>
        /// The index of the centre stack's last plane.
        /// </summary>
        public int LastPlane
        {
            get { return this.ImageStacks.Count == 0 ? 0 : this.ImageStacks[4 < this.ImageStacks.Count ? 4 : 0].Planes.Count - 1; }
        }

        /// <summary>
        /// The plane shown, kept within the stacks' planes.
        /// </summary>
        public int CurrentPlane
        {
            get { return this.currentPlane; }
            set
            {
                int plane = Math.Max(0, Math.Min(value, this.LastPlane));
                if (this.SetProperty(ref this.currentPlane, plane, "CurrentPlane"))
                {
                    this.OnPropertyChanged("CurrentImages");
                }
            }
        }

        /// <summary>
        /// Each stack's image at the current plane.
        /// </summary>
        public IList<object> CurrentImages
        {
            get
            {
                List<object> images = new List<object>();
                foreach (TileImageStack stack in this.ImageStacks)
                {
                    images.Add(this.currentPlane < stack.Planes.Count ? stack.Planes[this.currentPlane] : null);
                }
                return images;
            }
        }

        /// <summary>
        /// Shows new stacks from their middle plane.
        /// </summary>
        public void SetImageStacks(IEnumerable<TileImageStack> stacks)
        {
            this.ImageStacks = new List<TileImageStack>(stacks);
            this.currentPlane = -1;
            this.CurrentPlane = (this.LastPlane + 1) / 2;
            this.OnPropertyChanged("LastPlane");
            EventHandler handler = this.ImageStacksRefreshed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
