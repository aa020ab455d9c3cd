/*
 * Extends TreeView with its own multi-selection, kept as a list of data items. Clicks and arrow
 * keys all go through SelectItem. SelectItem builds the list (one item, or with Shift a range from
 * an anchor to the target over the rows currently shown), stores it in SelectedItems and passes it
 * to ItemSelectedCommand. Plain selections and outside changes to CurrentSelectedItem move the
 * shared anchor; range selections leave it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    class MultiSelectTreeView : TreeView
    {
        /// <summary>
        /// SelectItem stores a new List here on each selection rather than changing the old one. It
        /// is null until the first selection.
        /// </summary>
        public static readonly DependencyProperty SelectedItems_Property =
            DependencyProperty.Register("SelectedItems", typeof(List<object>),
            typeof(MultiSelectTreeView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None));

        /// <summary>
        /// Executed after each selection, but only when CanExecute(null) is true; SelectedItems is
        /// updated either way.
        /// </summary>
        public static readonly DependencyProperty ItemSelectedCommandProperty
            = DependencyProperty.Register("ItemSelectedCommand",
            typeof(RelayCommand),
            typeof(MultiSelectTreeView),
            new UIPropertyMetadata(null));

        /// <summary>
        /// Range anchor. Plain selections set it and range selections keep it, so repeated Shift
        /// clicks all measure from one item.
        /// </summary>
        private object shiftSelectioRoot;

        #region ctor
        public MultiSelectTreeView()
        {
            PreviewMouseRightButtonUp += MultiSelectTreeView_PreviewMouseRightButtonUp;
            MouseLeftButtonUp += MultiSelectTreeView_MouseLeftButtonUp;
            PreviewKeyDown += MultiSelectTreeView_PreviewKeyDown;
        }
        #endregion

        #region Properties
        public List<object> SelectedItems
        {
            get { return (List<object>)GetValue(SelectedItems_Property); }
            set { SetValue(SelectedItems_Property, value); }
        }

        public RelayCommand ItemSelectedCommand
        {
            get { return (RelayCommand)GetValue(ItemSelectedCommandProperty); }
            set
            {
                SetValue(ItemSelectedCommandProperty, value);
            }
        }

        /// <summary>
        /// Arrow keys navigate from this item. Nothing in this class writes it; its change callback
        /// resets the range anchor to the new value.
        /// </summary>
        public static readonly DependencyProperty CurrentSelectedItem_Property =
            DependencyProperty.Register("CurrentSelectedItem", typeof(object),
            typeof(MultiSelectTreeView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None, CurrentSelectedItemCallBack));

        public object CurrentSelectedItem
        {
            get { return GetValue(CurrentSelectedItem_Property); }
            set { SetValue(CurrentSelectedItem_Property, value); }
        }

        public static void CurrentSelectedItemCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MultiSelectTreeView)
                .shiftSelectioRoot = e.NewValue;
        }
        #endregion
        #region Event Handlers
        /// <summary>
        /// Unless Ctrl is held, a right-click selects the row under the pointer as a single item
        /// and new anchor, passing true for ifNeeded. It runs in the Preview phase.
        /// </summary>
        private void MultiSelectTreeView_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (CtrlPressed)
                return;
            // Walks up from the clicked visual to the enclosing TreeViewItem; clicks on empty
            // space give null and are ignored.
            DependencyObject obj = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;
            if (obj != null)
            {
                SelectItem((obj as TreeViewItem).DataContext, false, false, false, true);
            }
        }

        /// <summary>
        /// Ctrl and Shift are read at release time. Shift builds a range from the anchor; Ctrl
        /// alone keeps one item but sets the add flag.
        /// </summary>
        private void MultiSelectTreeView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

            DependencyObject obj = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;
            if (obj != null)
            {
                SelectItem((obj as TreeViewItem).DataContext, CtrlPressed, ShiftPressed,false);
            }
        }

        /// <summary>
        /// Up/Down select the neighbour of CurrentSelectedItem among the rows shown. For example,
        /// with rows [A, B, C] and B current, Down selects C. At the first or last row, or when the
        /// item is not shown, nothing changes, yet the key is still consumed.
        /// </summary>
        private void MultiSelectTreeView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Up || e.Key == Key.Down)
             {
                var items = GetAllVisualItems(this);
                for (int i = 0; i < items.Count; i++)
                {
                    if(items[i] == CurrentSelectedItem)
                    {
                        if(e.Key == Key.Up && i > 0 )
                        {
                            SelectItem(items[i - 1], CtrlPressed, ShiftPressed, false);
                            break;
                        }
                        else if(e.Key == Key.Down && i < items.Count -1)
                        {
                            SelectItem(items[i + 1], CtrlPressed, ShiftPressed, false);
                            break;
                        }
                        break;
                    }
                }

                e.Handled = true;
             }

            // Left/Right are consumed even when no container is found, so TreeView's own
            // Left/Right handling never runs.
            if(e.Key == Key.Left)
            {
                TreeViewItem curr =  FindTreeViewItem(this, this.CurrentSelectedItem);
                if (curr != null)
                    curr.IsExpanded = false;
                e.Handled = true;
            }
               

            if(e.Key == Key.Right)
            {
                TreeViewItem curr = FindTreeViewItem(this, this.CurrentSelectedItem);
                if (curr != null)
                    curr.IsExpanded = true;
                e.Handled = true;
            }
        }



      
        #endregion

        #region Utilities
        /// <summary>
        /// rangeMode wins over addMode when building the list, and both fold into one
        /// ItemSelectArgs flag, so Ctrl, Shift or both give the same value there.
        /// </summary>
        private void SelectItem(object item, bool addMode, bool rangeMode, bool removeDouble, bool ifNeeded = false)
        {
            List<object> selItemes;
            if (rangeMode)
            {
                selItemes = FindRange(shiftSelectioRoot, item);
            }
            else
            {
                selItemes = new List<object>() { item };
                shiftSelectioRoot = item;

            }

              SetValue(SelectedItems_Property, selItemes);
            
            if (ItemSelectedCommand != null && ItemSelectedCommand.CanExecute(null))
            {
                var param = new ItemSelectArgs(selItemes, true, addMode || rangeMode, removeDouble, ifNeeded);
                ItemSelectedCommand.Execute(param);
            }
        }

        // endItem included
        private List<object> FindRange(object startItem, object endItem)
        {
            // Items are compared by reference. An item that is not shown, such as an anchor
            // hidden by collapsing its parent or removed from the tree, counts as the first item,
            // as a null one does.
            var all = GetAllVisualItems(this);
            var res = new List<object>();
            var startindex = 0;
            var endIndex = 0;
            if (startItem != null)
                startindex = System.Math.Max(0, all.FindIndex(item => item == startItem));

            if(endItem != null)
                endIndex = System.Math.Max(0, all.FindIndex(item => item == endItem));

            // The range runs from the anchor toward the target. For example, with visible rows [A,
            // B, C, D], anchor D and target B, indices 3 down to 1 give [D, C, B].
            if(startindex > endIndex)
            {
                for (int i = startindex; i >= endIndex; i--)
                {
                    res.Add(all[i]);
                }
            }
            else
            {
                for (int i = startindex; i <= endIndex; i++)
                {
                    res.Add(all[i]);
                }
            }


            return res;
        }

        /// <summary>
        /// Reads the live keyboard state, not modifiers stored with an event.
        /// </summary>
        private bool CtrlPressed
        {
            get
            {
                return System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl);
            }
        }


        private bool ShiftPressed
        {
            get
            {
                return System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift);
            }
        }


        /// <summary>
        /// Returns the nearest ancestor (or root itself when inclusive) whose type is exactly T, so
        /// subclasses of T do not match. Returns null when none is found.
        /// </summary>
        public static DependencyObject VisualUpwardSearch<T>(DependencyObject root, bool inclusive = true)
        {
            if (!inclusive && root != null)
                root = VisualTreeHelper.GetParent(root);
            while (root != null && root.GetType() != typeof(T))
            {
                root = VisualTreeHelper.GetParent(root);
            }

            return root;
        }

        /// <summary>
        /// Depth-first, pre-order walk that collects each TreeViewItem's DataContext and skips the
        /// children of collapsed items, so the list follows the shown rows from top to bottom.
        /// </summary>
        private List<object> GetAllVisualItems(DependencyObject root)
        {
            var all = new List<object>();
            var count = VisualTreeHelper.GetChildrenCount(root);
            if (root is TreeViewItem)
            {
                var tvi = (root as TreeViewItem);
                all.Add(tvi.DataContext);
                if (!tvi.IsExpanded)
                    return all;
            }

            for (int i = 0; i < count; i++)
            {
                var ch = VisualTreeHelper.GetChild(root, i);
                all.AddRange(GetAllVisualItems(ch));
            }

            return all;
        }

        /// <summary>
        /// Depth-first search for the first TreeViewItem whose DataContext is the same reference.
        /// Unlike GetAllVisualItems, it also looks inside collapsed items whose containers exist.
        /// Returns null if none is found.
        /// </summary>
        private TreeViewItem FindTreeViewItem(DependencyObject root, object itemContext)
        {
            if(root is TreeViewItem)
            {
                var item = root as TreeViewItem;
                if (item.DataContext == itemContext)
                    return item;

            }

            var count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                TreeViewItem item = FindTreeViewItem(VisualTreeHelper.GetChild(root, i), itemContext);
                if (item != null)
                    return item;
            }

            return null;
        }
        #endregion

    }
}
