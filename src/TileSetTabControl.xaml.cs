/*
 * Keeps the tab strip's selection on a visible tab that has content, and lets bound XAML switch
 * tabs by name. On Loaded the control creates RequestTasksTabCommand, a RelayCommand held in a
 * dependency property, whose parameter is a tab's Name; RequestTasksTab passes it to RequestTab,
 * which selects the TabItem with that name. Loaded also moves the selection to the first visible
 * tab when the current tab is hidden or empty. Selection changes raised by a TabControl set or
 * clear IsSelected on the view model's MultiChannelCorrelationViewModel as the tab named
 * "CorrelationTab" is entered or left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for TileSetTabControl.xaml
    /// </summary>
    public partial class TileSetTabControl : UserControl
    {
        /// <summary>
        /// The default value is null, and the command is assigned only in TabControl_Loaded, so
        /// bindings see null until the tab control has loaded.
        /// </summary>
        public static readonly DependencyProperty RequestTasksTabCommandProperty = DependencyProperty.Register("RequestTasksTabCommand", typeof(RelayCommand),
            typeof(TileSetTabControl), new UIPropertyMetadata(null));

        public TileSetTabControl()
        {
            InitializeComponent();
        }

        private void TabControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A new command instance is created on every Loaded event, so a control that is
            // unloaded and loaded again hands its bindings a fresh command.
            this.RequestTasksTabCommand = new RelayCommand(delegate(object item) { RequestTasksTab(item); });

            List<TabItem> tabItemList = this.SelectedLayerTabControl.Items.Cast<TabItem>().ToList();
            TabItem visibleTab = tabItemList.FirstOrDefault(t => t.Visibility == Visibility.Visible);

            bool isCurrentTabVisible = tabItemList[this.SelectedLayerTabControl.SelectedIndex].Visibility == Visibility.Visible;
            bool isCurrentTabWithoutContent = tabItemList[this.SelectedLayerTabControl.SelectedIndex].Content == null;

            // If no tab is visible, the selection is left alone. For example, with tabs [hidden,
            // visible, visible] and index 0 selected, the selection moves to index 1.
            if (visibleTab != null)
            {
                if (!isCurrentTabVisible || isCurrentTabWithoutContent)
                {
                    this.SelectedLayerTabControl.SelectedIndex = tabItemList.IndexOf(visibleTab);
                }
            }
        }

        public RelayCommand RequestTasksTabCommand
        {
            get { return (RelayCommand)GetValue(RequestTasksTabCommandProperty); }
            set { SetValue(RequestTasksTabCommandProperty, value); }
        }

        private void RequestTasksTab(object item)
        {
            // A parameter that is not a string becomes null here, and RequestTab then ignores it.
            RequestTab(item as string);
        }

        private void RequestTab(string tabName)
        {
            if (!string.IsNullOrEmpty(tabName))
            {
                List<TabItem> tabItemList = this.SelectedLayerTabControl.Items.Cast<TabItem>().ToList();
                // Tabs are matched on their Name and the first match wins; a name that matches no
                // tab leaves the selection unchanged.
                TabItem requestedTab = tabItemList.Find(tab => tab.Name == tabName);

                if (requestedTab != null)
                {
                    this.SelectedLayerTabControl.SelectedIndex = tabItemList.IndexOf(requestedTab);
                }
            }
        }

        private void SelectedLayerTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tab content, such as lists, so
            // only events whose source is a TabControl are handled.
            if (e.Source is TabControl)
            {
                if (e.AddedItems.Count > 0)
                {
                    TabItem newItem = e.AddedItems[0] as TabItem;

                    // AddedItems holds the tab that has just been selected.
                    if (newItem.Name == "CorrelationTab")
                    {
                        TileSetControlViewModel viewModel = this.DataContext as TileSetControlViewModel;

                        viewModel.MultiChannelCorrelationViewModel.IsSelected = true;
                    }
                }

                // RemovedItems holds the tab that was selected before, so leaving the correlation
                // tab clears the flag again.
                if (e.RemovedItems.Count > 0)
                {
                    TabItem newItem = e.RemovedItems[0] as TabItem;

                    if (newItem.Name == "CorrelationTab")
                    {
                        TileSetControlViewModel viewModel = this.DataContext as TileSetControlViewModel;

                        viewModel.MultiChannelCorrelationViewModel.IsSelected = false;
                    }
                }
            }
        }
    }
}
