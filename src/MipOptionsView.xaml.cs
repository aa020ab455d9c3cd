/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content. The class
 * itself adds no members, state or event handling beyond that call.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Utils;
using System.Windows;
using System.Windows.Controls;
using XForm = Rendario.Applications.Perseus.Base.XAMLForm.XAMLForm;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for MipOptionsView.xaml
    /// </summary>
    public partial class MipOptionsView : UserControl
    {
        public MipOptionsView()
        {
            InitializeComponent();
        }
    }
}
