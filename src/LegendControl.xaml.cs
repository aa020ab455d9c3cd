/*
 * Code-behind for a legend user control. The constructor loads the XAML-defined content, and the
 * class holds no other code.
 */
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for LegendControl.xaml
    /// </summary>
    public partial class LegendControl : UserControl
    {
        #region Constructor

         public LegendControl()
        {
            InitializeComponent();
        }
        #endregion
    }
}
