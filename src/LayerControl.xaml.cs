/*
 * Code-behind for the layer tree, handling drag-and-drop reordering, hover tracking, a job-tasks
 * popup and cursor feedback. A left press records the pressed layer and the press point. Mouse
 * moves beyond the system drag distance start a drag, scroll near the tree edges, and set the
 * hovered layer's top, middle or bottom flags. On release, those flags become a move call on the
 * layer view models. The flags are the only record of where a drop lands, so they are cleared on
 * leave and after release. Dependency properties expose the hovered layer, the popup state and its
 * view model, and an outside command.
 */
namespace Rendario.Applications.Perseus.Views {
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Rendario.Applications.Perseus.ViewModels;
    using System;

    using Rendario.Applications.Perseus.ViewModels.LayerControlViewModels;
    using Rendario.Applications.Common.Pyramid;
    using System.Windows.Input.StylusPlugIns;
    using System.Windows.Threading;

    using System.Windows.Media.Animation;

    /// <summary>
    /// Interaction logic for LayerControl.xaml
    /// </summary>
    public partial class LayerControl {
        /// <summary>
        /// Either the grab cursor loaded in the constructor or Arrow if loading failed; it is shown
        /// while a permitted drag is in progress.
        /// </summary>
        readonly Cursor dragCursor;

        /// <summary>
        /// Whether the last evaluated hover position allows a drop; the release handler only moves
        /// layers when this is true.
        /// </summary>
        bool validDropAction;
        /// <summary>
        /// Press location relative to the root element, compared on each move to detect when the
        /// drag threshold is crossed.
        /// </summary>
        Point startPoint;
        /// <summary>
        /// Registered without metadata, so its default is null.
        /// </summary>
        public static DependencyProperty HitLayerProperty = DependencyProperty.Register("HitLayer", typeof(ViewModelBase), typeof(LayerControl));
        /// <summary>
        /// View model of the pressed layer, or null when nothing is pressed or the pressed layer is
        /// not a valid drag source.
        /// </summary>
        LayerViewModelBase draggedItem;
        /// <summary>
        /// Becomes true only after movement passes the drag threshold; until then the override
        /// cursor is left alone.
        /// </summary>
        bool dragging;

        public LayerControl() {
            this.InitializeComponent();
            // The cursor comes from an embedded resource. Any failure is logged and Arrow is used,
            // so the control still constructs.
            try {
                //Note: doing this at the application level would probably be best
                dragCursor = new Cursor(Application.GetResourceStream(new Uri("/Rendario.Applications.Perseus.Views;component/Cursors/HandGrab.cur", UriKind.Relative)).Stream);
            } catch (Exception e) {
                Logging.Log.Write("Error initializing Hand Grab cursor for layers control: " + e, Logging.LogSeverity.Error);
                dragCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// MouseEnter is raised directly on the item, so OriginalSource is the TreeViewItem whose
        /// data context becomes HitLayer.
        /// </summary>
        void TreeViewItem_MouseEnter(object sender, MouseEventArgs e) {
            this.HitLayer = (ViewModelBase)((TreeViewItem)e.OriginalSource).DataContext;
        }

        /// <summary>
        /// Clears HitLayer and all three drop-position flags, so leaving an item removes any
        /// pending drop highlight on it.
        /// </summary>
        void TreeViewItem_MouseLeave(object sender, MouseEventArgs e) {
            this.HitLayer = null;
            TreeViewItem item = sender as TreeViewItem;
            if (item != null) {
                LayerViewModelBase itemViewModel = item.DataContext as LayerViewModelBase;
                if (itemViewModel != null) {
                    itemViewModel.MouseOverTopHalf = false;
                    itemViewModel.MouseOverBottomHalf = false;
                    itemViewModel.MouseOverMiddle = false;
                }
            }
        }

        /// <summary>
        /// Gets or sets the hit layer.
        /// </summary>
        public ViewModelBase HitLayer {
            get { return (ViewModelBase)GetValue(HitLayerProperty); }
            set { SetValue(HitLayerProperty, value); }
        }
        /// <summary>
        /// Runs the ICommand stored in the item's Tag with a null parameter; if Tag holds anything
        /// else, the double-click does nothing.
        /// </summary>
        void TreeViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            ICommand command = ((Control)sender).Tag as ICommand;
            if (command != null)
                command.Execute(null);
        }

        void ContextMenu_Opened(object sender, RoutedEventArgs e) {
            //Refresh the content of the context menu during the Opened event so we don't have to constantly update the ContextMenu binding
            if (((ContextMenu)e.Source).DataContext is LayerViewModelBase) {
                ((LayerViewModelBase)((ContextMenu)e.Source).DataContext).Refresh();
            }
        }

        /// <summary>
        /// Flag to determine if the JobTasks popup is open or not.
        /// </summary>
        public bool PopupOpen {
            get { return (bool)GetValue(PopupOpenProperty); }
            set { SetValue(PopupOpenProperty, value); }
        }
        /// <summary>
        /// Defaults to false; it is set by the tasks mouse enter and leave handlers below.
        /// </summary>
        public static readonly DependencyProperty PopupOpenProperty =
            DependencyProperty.Register("PopupOpen", typeof(bool), typeof(LayerControl), new UIPropertyMetadata(false));

        /// <summary>
        /// Holds on to the underlying JobTasksViewModel for the LayerViewModel that the mouse is resting over.
        /// </summary>
        JobTasksViewModel PopupJobTasksViewModel {
            get { return this.GetValue(PopupJobTasksViewModelProperty) as JobTasksViewModel; }
            set { this.SetValue(PopupJobTasksViewModelProperty, value); }
        }
        /// <summary>
        /// The wrapper property is private, but the registered dependency property is public and
        /// readable through the property system.
        /// </summary>
        public static readonly DependencyProperty PopupJobTasksViewModelProperty =
            DependencyProperty.Register("PopupJobTasksViewModel", typeof(JobTasksViewModel), typeof(LayerControl), new UIPropertyMetadata(null));

        /// <summary>
        /// Supplied from outside. CanExecute is checked with the clicked item's data context, but
        /// Execute receives the string "TasksTab".
        /// </summary>
        public RelayCommand RequestTasksTabCommand {
            get { return (RelayCommand)GetValue(RequestTasksTabCommandProperty); }
            set { SetValue(RequestTasksTabCommandProperty, value); }
        }
        public static readonly DependencyProperty RequestTasksTabCommandProperty =
            DependencyProperty.Register("RequestTasksTabCommand", typeof(RelayCommand), typeof(LayerControl), new UIPropertyMetadata(null));

        #region Tree View and Drag Drop code
        /// <summary>
        /// The preview event tunnels from outer to inner items, so the innermost item under the
        /// pointer is the one left in draggedItem.
        /// </summary>
        private void TreeViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            this.startPoint = e.GetPosition(null);
            TreeViewItem item = (TreeViewItem)sender;
            this.draggedItem = item.DataContext as LayerViewModelBase;
            if (draggedItem != null && !draggedItem.ValidDragSource) {
                draggedItem = null;
            }
        }

        /// <summary>
        /// Completes a drag. The source's flags are always cleared, and a move happens only if the
        /// last hover was a permitted target other than the source itself.
        /// </summary>
        private void TreeViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (draggedItem != null) {
                ClearMouseOver(draggedItem);
                if (this.validDropAction) {
                    TreeViewItem item = (TreeViewItem)sender;
                    LayerViewModelBase droppedItem = item.DataContext as LayerViewModelBase;
                    if (droppedItem != null && droppedItem != draggedItem) {
                        // The flags set during the last move decide the action. For example,
                        // MouseOverTopHalf gives InsertAbove, so the dragged layer moves above the
                        // target. If no flag is set, None is returned and nothing moves.
                        DropAction doDrop = this.DetermineDropAction(droppedItem);
                        switch (doDrop) {
                            case DropAction.Insert:
                                droppedItem.MoveLayer(draggedItem);
                                break;
                            case DropAction.InsertAbove:
                                draggedItem.MoveToAboveLayer(droppedItem);
                                break;
                            case DropAction.InsertBelow:
                                draggedItem.MoveToBelowLayer(droppedItem);
                                break;
                        }
                        ClearMouseOver(droppedItem);
                        // Stops this release from bubbling further once a drop has been attempted.
                        e.Handled = true;
                    }
                }
            }
            // Drag state is reset whether or not a drop happened, so the next press starts fresh.
            draggedItem = null;
            dragging = false;
            ResetMouseToDefault();
        }

        /// <summary>
        /// Tracks an active drag. Without a pressed button and a valid source, it only shows the
        /// Hand cursor.
        /// </summary>
        private void TreeViewItem_MouseMove(object sender, MouseEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed && draggedItem != null) {
                FrameworkElement treeView = this.treeViewLayers;
                // The tree's ScrollViewer is found by searching its visual tree, because the
                // TreeView does not expose it directly.
                ScrollViewer scroller = LayerControl.GetFirstVisualChild<ScrollViewer>(treeView);
                if (scroller != null) {
                    // get mouse position
                    const double thirds = 10;
                    double y = e.GetPosition(treeView).Y;
                    const double move = 5;
                    // Within 10 units of the top or bottom edge, each move event shifts the view
                    // by 5 units. For example, y = 4 scrolls up by 5, so scroll speed follows how
                    // often the mouse moves.
                    if (y < thirds) {
                        // Scroll Up  
                        scroller.ScrollToVerticalOffset(scroller.VerticalOffset - move);
                    } else if (y > treeView.ActualHeight - thirds) {
                        // Scroll Down  
                        scroller.ScrollToVerticalOffset(scroller.VerticalOffset + move);
                    }
                }
                // Starts as the grab cursor and is changed to No wherever the hovered layer
                // rejects the drop.
                Cursor cursor = this.dragCursor;
                // Find the data behind the mouseOverTop item
                Point position = e.GetPosition(null);
                Vector diff = this.startPoint - position;
                // Either axis exceeding the system minimum drag distance starts the drag.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance) {
                    TreeViewItem item = sender as TreeViewItem;
                    if (item != null) {
                        this.dragging = true;
                        LayerViewModelBase itemMouseIsOver = item.DataContext as LayerViewModelBase;
                        // Check we aren't dragging the node onto itself
                        if (itemMouseIsOver != this.draggedItem) {
                            Point posm = e.GetPosition(item);
                            double itemHeight = item.ActualHeight;

                            // Positions more than 17 units below the item's top are treated as
                            // over a child, so this item's flags are cleared and the cursor is not
                            // updated for this move.
                            if (posm.Y > 17) {
                                //We're in a child, so we're definitely not hitting the top node.
                                ClearMouseOver(itemMouseIsOver);
                                return;
                            }
                            // Reset before each evaluation, so only the branches below that accept
                            // the target leave it true.
                            this.validDropAction = false;
                            // So they are mousing over the top item
                            if (this.draggedItem is LayerGroupViewModel) {
                                if (!(itemMouseIsOver is LayerGroupViewModel)) {
                                    cursor = Cursors.No;
                                }
                                //group with this as its child
                                else {
                                    LayerGroupViewModel pair = (LayerGroupViewModel)this.draggedItem;
                                    // A dragged group may only go above or below another group,
                                    // and not one whose layer it already contains, which keeps a
                                    // group from landing next to its own member.
                                    if (!pair.LayerGroup.Layers.Contains(itemMouseIsOver.Layer) && itemMouseIsOver.ValidDropTarget) {
                                        this.InsertNextToOnly(itemMouseIsOver, posm, itemHeight);
                                        this.validDropAction = true;
                                    } else {
                                        cursor = Cursors.No;
                                    }
                                }
                            } else if (!(itemMouseIsOver is LayerGroupViewModel) && itemMouseIsOver.ValidDropTarget) {
                                this.InsertNextToOnly(itemMouseIsOver, posm, itemHeight);
                                this.validDropAction = true;
                            } else if (itemMouseIsOver.ValidDropTarget) {
                                this.InsertOnly(itemMouseIsOver);
                                this.validDropAction = true;
                            } else {
                                cursor = Cursors.No;
                            }
                        }
                    }
                }
                if (dragging) {
                    // Attach dragging icon to mouse  
                    Mouse.OverrideCursor = cursor;
                }
            } else {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        /// <summary>
        /// Marks either the top or the bottom half of the target, never the middle, so the drop
        /// becomes InsertAbove or InsertBelow.
        /// </summary>
        private void InsertNextToOnly(LayerViewModelBase itemMouseIsOver, Point locationOnItem, double itemHeight) {
            // For example, with height 16 and y 5, 5 < 8 marks the top half. An expanded item's
            // ActualHeight includes its children while y stays at or below 17, so its top half can
            // cover the whole header.
            if (locationOnItem.Y < itemHeight / 2) {
                itemMouseIsOver.MouseOverTopHalf = true;
                itemMouseIsOver.MouseOverMiddle = false;
                itemMouseIsOver.MouseOverBottomHalf = false;
            } else {
                itemMouseIsOver.MouseOverTopHalf = false;
                itemMouseIsOver.MouseOverMiddle = false;
                itemMouseIsOver.MouseOverBottomHalf = true;
            }
        }

        private void InsertOnly(LayerViewModelBase itemMouseIsOver) {
            itemMouseIsOver.MouseOverTopHalf = false;
            itemMouseIsOver.MouseOverMiddle = true;
            itemMouseIsOver.MouseOverBottomHalf = false;
        }

        /// <summary>
        /// Clearing all three flags makes DetermineDropAction return None for this item.
        /// </summary>
        private void ClearMouseOver(LayerViewModelBase item) {
            item.MouseOverMiddle = false;
            item.MouseOverTopHalf = false;
            item.MouseOverBottomHalf = false;
        }

        /// <summary>
        /// Top half is checked first, then bottom, then middle; the set methods above keep at most
        /// one flag true.
        /// </summary>
        private DropAction DetermineDropAction(LayerViewModelBase item) {
            if (item.MouseOverTopHalf) {
                return DropAction.InsertAbove;
            } else if (item.MouseOverBottomHalf) {
                return DropAction.InsertBelow;
            } else if (item.MouseOverMiddle) {
                return DropAction.Insert;
            } else {
                return DropAction.None;
            }
        }
        #endregion //Tree View and Drag Drop code

        #region popup code for displaying the JobTasksControl
        /// <summary>
        /// Opens the popup only when the hovered layer has a job-tasks view model, and handles the
        /// event so outer elements do not also react.
        /// </summary>
        void TasksControlMouseEnter(object sender, MouseEventArgs e) {
            LayerViewModelBase layerVM = ((FrameworkElement)sender).DataContext as LayerViewModelBase;
            if (layerVM != null) {
                this.PopupJobTasksViewModel = layerVM.JobTasksViewModel;
                this.PopupOpen = (this.PopupJobTasksViewModel != null);
            }
            e.Handled = true;
        }

        void TasksControlMouseLeave(object sender, MouseEventArgs e) {
            this.PopupJobTasksViewModel = null;
            this.PopupOpen = false;
            e.Handled = true;
        }

        /// <summary>
        /// Forwards the click to the nearest enclosing MultiSelectTreeView by raising the same
        /// event args on it, then invokes the command if allowed.
        /// </summary>
        void TasksControlMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            MultiSelectTreeView treeView = MultiSelectTreeView.VisualUpwardSearch<MultiSelectTreeView>(sender as DependencyObject, true) as MultiSelectTreeView;
            treeView.RaiseEvent(e);

            object dataContext = ((FrameworkElement)sender).DataContext;
            if (this.RequestTasksTabCommand != null && this.RequestTasksTabCommand.CanExecute(dataContext)) {
                this.RequestTasksTabCommand.Execute("TasksTab");
            }

            e.Handled = true;
        }
        #endregion

        /// <summary>
        /// Any leave or button release over the tree drops the override cursor, so drag cursors do
        /// not stay after a drag ends outside an item.
        /// </summary>
        void TreeViewControl_MouseLeave(object sender, MouseEventArgs e) {
            ResetMouseToDefault();
        }

        void TreeViewControl_MouseUp(object sender, MouseButtonEventArgs e) {
            ResetMouseToDefault();
        }

        /// <summary>
        /// A null override gives cursor choice back to each element's own Cursor property.
        /// </summary>
        private void ResetMouseToDefault() {
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Depth-first pre-order search that returns the first matching descendant. It checks a
        /// child before searching inside it, and returns null for a null root or no match.
        /// </summary>
        public static T GetFirstVisualChild<T>(DependencyObject depObj) where T : DependencyObject {
            if (depObj != null) {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++) {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T) {
                        return (T)child;
                    }
                    T childOfChild = LayerControl.GetFirstVisualChild<T>(child);
                    if (childOfChild != null) {
                        return childOfChild;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// None covers a release with no position flag set, which the release switch ignores.
        /// </summary>
        private enum DropAction {
            InsertAbove, Insert, InsertBelow,
            None
        }

    }
}
