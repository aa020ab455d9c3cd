/*
 * Code-behind for the z-plane selection view; apart from building the XAML-defined content, it
 * adds no logic of its own.
 */
namespace Rendario.Applications.Perseus.Views
{
	#region Using Directives

	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Interop;

	using Rendario.Imaging.DisplayClient;
	using Rendario.Imaging.RawImage;
	using Rendario.Applications.Common;
	using Rendario.Applications.Perseus.Common.Views;
	using Rendario.Applications.Perseus.ViewModels;
	using Rendario.Imaging.RawImage.Operations;

	#endregion

	public partial class ZPlaneSelectView : UserControl
	{
		#region Construction and Initialization

		public ZPlaneSelectView()
		{
			InitializeComponent();
		}
		#endregion

	}
}
