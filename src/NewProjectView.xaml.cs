/*
 * Puts keyboard focus on the project name box once loaded and raises ViewDone when the button is
 * clicked, letting the host react.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Rendario.Applications.Perseus.Views
{
	/// <summary>
	/// Interaction logic for NewProjectView.xaml
	/// </summary>
	public partial class NewProjectView : UserControl
	{
		public NewProjectView()
		{
			this.InitializeComponent();            
		}
 
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			this.OnViewDone();
		}
		public event EventHandler ViewDone;
		private void OnViewDone()
		{
			// Raising is skipped when no handler is attached, since invoking a null event would
			// throw.
			if (this.ViewDone != null)
			{
				this.ViewDone(this, EventArgs.Empty);
			}    
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			Keyboard.Focus(ProjectNameTextBox);
		}

	}
}
