/*
 * Code-behind for an options user control. Its constructor only loads the XAML-defined content,
 * and the class declares no other members or event handlers.
 */
using System.Windows.Controls;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Base.XAMLForm;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for OptionsView.xaml
    /// </summary>
    public partial class OptionsView : UserControl
    {
        public OptionsView()
        {
            InitializeComponent();
        }
    }
}
