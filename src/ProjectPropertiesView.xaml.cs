/*
 * User control that raises ViewDone when its button is clicked, letting a host close or replace
 * it; raising is skipped when no handler is attached.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
	/// <summary>
	/// Interaction logic for ProjectPropertiesView.xaml
	/// </summary>
	public partial class ProjectPropertiesView : UserControl
	{
		public ProjectPropertiesView()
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
			if (this.ViewDone != null)
			{
				this.ViewDone(this, EventArgs.Empty);
			}     
		}

		
	}
}
