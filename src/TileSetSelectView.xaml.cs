/*
 * Code-behind for a view whose constructor only loads its XAML, plus a selector that renders
 * TileSetTemplate items with NormalTemplate and anything else with EmptyTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for TileSetSelectView.xaml: the tile set templates to choose from.
    /// </summary>
    public partial class TileSetSelectView : UserControl
    {
        public TileSetSelectView()
        {
            InitializeComponent();
        }
    }

    public class TileSetTemplate_TemplateSelector : DataTemplateSelector
    {
 
        /// <summary>
        /// Both templates are looked up by key with FindResource, from the container up through its
        /// resource scopes. Null items and other types get EmptyTemplate, and a missing key throws.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var frameworkElement = container as FrameworkElement;
            if(frameworkElement != null && item != null && item is TileSetTemplate)
            {
                return frameworkElement.FindResource("NormalTemplate") as DataTemplate;
               
            }

            return frameworkElement.FindResource("EmptyTemplate") as DataTemplate;
       }
    }
}
