/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content through
 * InitializeComponent. It adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

using Rendario.Common;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.SAL.SharedDataTypes;

namespace Rendario.Applications.Perseus.Views
{    
    /// <summary>
    /// Interaction logic for FineAlignmentControl.xaml
    /// </summary>
    public partial class FineAlignmentControl : UserControl
    {
        public FineAlignmentControl()
        {
            InitializeComponent();
        }
    }
}
