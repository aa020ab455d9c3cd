using System;
using System.Windows;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
	/// <summary>
	/// Interaction logic for ProjectHistoryView.xaml
	/// This control displays the project history with choices for opening or creating a new project
	/// </summary>
	public partial class ProjectHistoryView : UserControl
	{
		public ProjectHistoryView()
		{
			this.InitializeComponent();                        
		}

		/// <summary>
		/// All four buttons raise the same ViewDone with empty arguments, and nothing says which
		/// one was clicked.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if (this.ViewDone != null)
			{
				this.ViewDone(this, EventArgs.Empty);
			}      
		}

		private void ListBox_MouseDoubleClick(object sender, RoutedEventArgs e)
		{
			// Only double clicks on a TextBlock with a project selected count; the Open command
			// runs with a null parameter before ViewDone is raised.
			if ((e.OriginalSource is TextBlock) && (litBoxProjects.SelectedItem != null))
			{
				buttonOpen.Command.Execute(null);
				if (this.ViewDone != null)
				{
					this.ViewDone(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler ViewDone;
	}
}
