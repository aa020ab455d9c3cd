using System.Windows;
using System.Windows.Controls;

using Rendario.Common;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Job Control -- UI used to monitor jobs, activities, and tasks.
    /// </summary>
    public partial class JobControl : UserControl
    {
        /// <summary>
        /// All content is declared in the XAML, so the constructor only builds the tree.
        /// </summary>
        public JobControl()
        {
            InitializeComponent();
        }
    }
}
