/*
 * Code-behind for a user control with editable fields. Enter writes a field's text through its
 * binding, and focusing a text box selects all of it. Both handlers reject senders of unexpected
 * types with an exception.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using Rendario.Applications.Perseus.Views;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for StagePositionControl.xaml
    /// </summary>
    public partial class StagePositionControl : UserControl
    {
        public StagePositionControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only the Return key acts: the Text binding of the sending TextBox or ComboBox is updated
        /// to its source immediately. No binding means no action, and any other sender type throws
        /// ArgumentException.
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
        /// Selecting everything on focus lets a new entry overwrite the old value; only TextBox
        /// senders are accepted.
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
