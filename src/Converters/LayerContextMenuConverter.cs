using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ViewModels.LayerControlViewModels;

namespace Rendario.Applications.Perseus.Views.Converters
{
    /// <summary>
    /// Gives an item of the layer tree the context menu of its layer's kind, found by key in the
    /// resources above the item: groups, tile sets, images and annotations have their own, and
    /// every other layer takes LayerContextMenu.
    /// </summary>
    public class LayerContextMenuConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// The value is the tree item itself, whose DataContext is its layer view model.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            FrameworkElement item = (FrameworkElement)value;
            LayerViewModelBase viewModel = item.DataContext as LayerViewModelBase;
            ILayer layer = viewModel != null ? viewModel.Layer : null;
            string key = "LayerContextMenu";
            if (layer is LayerGroup)
            {
                key = "GroupContextMenu";
            }
            else if (layer is TileLayer)
            {
                key = "TileSetContextMenu";
            }
            else if (layer is ImageLayer)
            {
                key = "ImageContextMenu";
            }
            else if (layer is AnnotationLayer)
            {
                key = "AnnotationContextMenu";
            }
            return item.TryFindResource(key);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert a context menu back to a layer!");
        }

        #endregion
    }
}
