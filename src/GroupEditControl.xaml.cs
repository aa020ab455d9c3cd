namespace Rendario.Applications.Perseus.Views {
    using System.Windows;
    using Rendario.Applications.Perseus.ViewModels;

    /// <summary>
    /// Interaction logic for GroupEditControl.xaml
    /// </summary>
    public partial class GroupEditControl {

        /// <summary>
        /// Constructs a <see cref="GroupEditControl"/>.
        /// </summary>
        public GroupEditControl() {
            // Builds the named elements declared in the XAML, so this call must come before any
            // code that uses textBoxDisplayName or slider1.
            InitializeComponent();
        }
    }
}
