/*
 * View whose OK button closes its hosting window. That is its only behaviour besides loading its
 * markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for DuplicateProjectView.xaml
    /// </summary>
    public partial class DuplicateProjectView : UserControl
    {
        public DuplicateProjectView()
        {
            InitializeComponent();
        }

        private void Button_Click_OK(object sender, RoutedEventArgs e)
        {
            // GetWindow gives null if the view is not inside a Window, and the Close call then
            // throws.
            Window window = Window.GetWindow(this);
            window.Close();
        }
    }
}
