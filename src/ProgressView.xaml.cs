using System.Windows;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Views
{
	/// <summary>
	/// Interaction logic for ProgressView.xaml
	/// </summary>
	public partial class ProgressView : UserControl
	{
		/// <summary>
		/// Logo and progress bar come from the XAML alone; this class has no behavior of its own.
		/// </summary>
		public ProgressView()
		{
			this.InitializeComponent();
		}
	}
}
