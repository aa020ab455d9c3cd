namespace Rendario.Applications.Perseus.Views {
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media.Animation;
	using Rendario.Applications.Perseus.ViewModels;
	
	/// <summary>
	/// Interaction logic for MessageBoxView.xaml
	/// </summary>
	public partial class MessageBoxView : UserControl {
		/// <summary>
		/// Loads the XAML: five overlaid icon images and a right-aligned row of buttons generated
		/// from the item source.
		/// </summary>
		public MessageBoxView() {
			this.InitializeComponent();
		}

		/// <summary>
		/// Occurs when our view has completed displaying itself
		/// </summary>
		public event EventHandler ViewDone;

	}

}
