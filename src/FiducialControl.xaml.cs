using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for FiducialControl.xaml: a fiducial's cross and name.
    /// </summary>
    public partial class FiducialControl : UserControl
    {
        public FiducialControl()
        {
            InitializeComponent();
        }
    }
}
