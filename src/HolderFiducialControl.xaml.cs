using System.Windows;
using System.Windows.Controls;

using Rendario.Common;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// A user control that display list of holders
    /// </summary>
    public partial class HolderFiducialControl : UserControl
    {
        /// <summary>
        /// All content is declared in the XAML, so the constructor only builds the tree.
        /// </summary>
        public HolderFiducialControl()
        {
            InitializeComponent();
        }
    }
}
