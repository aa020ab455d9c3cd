/*
 * Signals completion to its host through ViewDone, raised either when a closing checkbox becomes
 * checked or when a button is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for ImportProjectView.xaml
    /// </summary>
    public partial class ImportProjectView : UserControl
    {
        public event EventHandler ViewDone;

        public ImportProjectView()
        {
            InitializeComponent();
        }

        private void checkBoxClosingSignal_Checked(object sender, RoutedEventArgs e)
        {
            // ViewDone is null when nobody has subscribed, and this check avoids a
            // NullReferenceException.
            if(ViewDone != null)
                ViewDone.Invoke(this, EventArgs.Empty);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (ViewDone != null)
                ViewDone.Invoke(this, EventArgs.Empty);
        }
    }
}
