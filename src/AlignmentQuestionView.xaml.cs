/*
 * Turns a click on one of three buttons into an AlignmentQuestionResult stored on the data
 * context's AlignmentQuestionViewModel. It then raises ViewDone so the host can read that result
 * and close or replace the view. Each specific handler sets Result first and only then calls the
 * shared Button_Click, so the value is in place when ViewDone listeners run.
 */
namespace Rendario.Applications.Perseus.Views
{
	#region Using Directives

	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media.Animation;

	using Rendario.Imaging.DisplayClient;
	using Rendario.Imaging.RawImage;
	using Rendario.Applications.Common;
	using Rendario.Applications.Perseus.Common.Views;
	using Rendario.Applications.Common.Pyramid;
	using Rendario.Applications.Perseus.ViewModels;
	using Rendario.Imaging.RawImage.Operations;
	
	#endregion

	public partial class AlignmentQuestionView : UserControl
	{
		#region Construction and Initialization

		public AlignmentQuestionView()
		{
			InitializeComponent();
		}

		#endregion

		#region Methods

		private void Button_3Point_Click(object sender, RoutedEventArgs e)
		{
			AlignmentQuestionViewModel vm = this.DataContext as AlignmentQuestionViewModel;
			vm.Result = AlignmentQuestionResult.Align3Point;

			Button_Click(sender, e);
		}

		private void Button_2Point_Click(object sender, RoutedEventArgs e)
		{
			AlignmentQuestionViewModel vm = this.DataContext as AlignmentQuestionViewModel;
			vm.Result = AlignmentQuestionResult.Align2Point;

			Button_Click(sender, e);
		}

		private void Button_Cancel_Click(object sender, RoutedEventArgs e)
		{
			AlignmentQuestionViewModel vm = this.DataContext as AlignmentQuestionViewModel;
			vm.Result = AlignmentQuestionResult.Cancel;

			Button_Click(sender, e);
		}

		/// <summary>
		/// Shared tail of the three button handlers; with no ViewDone subscriber, a click changes
		/// only Result.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if (ViewDone != null)
				ViewDone(this, EventArgs.Empty);
		}
		#endregion

		#region Events

		public event EventHandler ViewDone;

		#endregion
	}
}
