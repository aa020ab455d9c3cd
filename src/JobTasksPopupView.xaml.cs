/*
 * Code-behind for a popup user control. It only loads its XAML-defined content in the constructor
 * and adds no behaviour.
 */
using System.Windows;
using System.Windows.Controls;


namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for JobTasksPopupView.xaml
    /// </summary>
    public partial class JobTasksPopupView : UserControl
    {
        public JobTasksPopupView()
        {
            InitializeComponent();
        }
    }
}
