/*
 * Code-behind for a colour-map control that only builds its element tree from markup in the
 * constructor and has no behaviour of its own.
 */
using System.Windows.Controls;
using System.Windows;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.Views;
using Rendario.Applications.Perseus.Views.Converters;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for ColorMapControl.xaml
    /// </summary>
    public partial class ColorMapControl : UserControl
    {
        public ColorMapControl()
        {
            InitializeComponent();
        }
    }
}
