using System.Windows;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for WorkingView.xaml
    /// </summary>
    public partial class WorkingView
    {
        /// <summary>
        /// Only loads the XAML, which holds the logo and message elements.
        /// </summary>
        public WorkingView()
        {
            InitializeComponent();
        }

    }
}
