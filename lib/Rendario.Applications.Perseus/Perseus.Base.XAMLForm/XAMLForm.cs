using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace Rendario.Applications.Perseus.Base.XAMLForm
{
    /// <summary>
    /// A WinForms form that shows a WPF view as its whole content.
    /// </summary>
    public class XAMLForm : Form
    {
        public XAMLForm(UIElement view)
        {
            this.Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = view });
        }
    }
}
