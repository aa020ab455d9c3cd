namespace Rendario.Applications.Perseus.Views {
	using System.Windows;

	public partial class MessageBoxView {
		/// <summary>
		/// The button the user pressed: the item its button was made from.
		/// </summary>
		public object PressedButton { get; private set; }

		private void button_Click(object sender, RoutedEventArgs e) {
			this.PressedButton = ((FrameworkElement)sender).DataContext;
			if (this.ViewDone != null) {
				this.ViewDone(this, System.EventArgs.Empty);
			}
		}
	}

}
