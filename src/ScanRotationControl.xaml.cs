/*
 * Code-behind for a user control whose text inputs commit on Enter and select their contents on
 * focus. The two handlers are attached by name and accept only the control types they check.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Perseus.Views;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for ScanRotationControl.xaml
    /// </summary>
    public partial class ScanRotationControl : UserControl
    {
        public ScanRotationControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// On Return, pushes the control's Text binding to its source at once instead of waiting
        /// for the binding's own trigger. A TextBox or ComboBox without a Text binding is left as
        /// is, and any other sender throws ArgumentException.
        /// </summary>
        private void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                System.Windows.Data.BindingExpression bindingExpression;
                if (sender is TextBox)
                {
                    TextBox tb = (TextBox)sender;
                    bindingExpression = tb.GetBindingExpression(TextBox.TextProperty);
                }
                else if (sender is ComboBox)
                {
                    ComboBox cb = (ComboBox)sender;
                    bindingExpression = cb.GetBindingExpression(ComboBox.TextProperty);
                }
                else
                {
                    throw new System.ArgumentException("Unknown control type linked to textBox_KeyDown");
                }
                if (bindingExpression != null)
                {
                    bindingExpression.UpdateSource();
                }
            }
        }

        /// <summary>
        /// Selects all text on focus so that typing replaces it; a sender that is not a TextBox
        /// throws ArgumentException.
        /// </summary>
        private void textBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb;
            if (sender is TextBox)
            {
                tb = (TextBox)sender;
            }
            else
            {
                throw new System.ArgumentException("Unknown control type linked to textBox_GotFocus");
            }
            tb.SelectAll();
        }
    }
}
