using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for JobTasksView.xaml
    /// </summary>
    public partial class JobTasksView : UserControl
    {

        /// <summary>
        /// InitializeComponent also creates the cbHideCompleted field.
        /// </summary>
        public JobTasksView()
        {
            InitializeComponent();
        }
    }
}
