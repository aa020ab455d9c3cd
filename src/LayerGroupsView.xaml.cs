/*
 * Code-behind that passes the tree view's selected item to its LayerGroupsViewModel and raises
 * ViewDone when the button is clicked, so the host can react.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Rendario.Common;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.Utilities;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// UI of the LayerGroupsView in Resources
    /// </summary>
    public partial class LayerGroupsView : UserControl
    {
        public LayerGroupsView()
        {
            InitializeComponent();
        }

        private void treeViewLayers_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            LayerGroupsViewModel viewModel = DataContext as LayerGroupsViewModel;
            // Requires DataContext to be a LayerGroupsViewModel. A newly selected node of any
            // other type sets SelectedItem to null.
            viewModel.SelectedItem = e.NewValue as LayerGroupsViewModelItem;
        }

        private void button_Click( object sender, RoutedEventArgs e )
        {
            // The event is null when nothing is subscribed.
            if( ViewDone != null )
            {
                ViewDone( this, EventArgs.Empty );
            }
        }

        public event EventHandler ViewDone;
    }
}
