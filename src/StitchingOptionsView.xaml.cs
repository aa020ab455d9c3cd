/*
 * User control with no code-behind logic beyond loading its markup.
 */
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
  public partial class StitchingOptionsView : UserControl
  {
    public StitchingOptionsView()
    {
      this.InitializeComponent();
    }
  }
}
