using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Rendario.Applications.Perseus.Views
{
	/// <summary>
	/// Interaction logic for SplashScreen.xaml
	/// </summary>
	public partial class SplashScreen : Window
	{
		public static readonly DependencyProperty ScaleProperty =
			DependencyProperty.Register("Scale", typeof(double), typeof(SplashScreen));

		public double Scale
		{
			get { return (double)GetValue(ScaleProperty); }
			set { SetValue(ScaleProperty, value); }
		}

		public SplashScreen()
			: base()
		{
			// Scale is set before InitializeComponent so XAML bindings start from 1.0 rather than
			// the default 0.
			Scale = 1.0;
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The presentation source exists once Loaded fires. A unit vector is mapped through the
			// inverse device transform, so at a 1.5 scale factor Scale becomes 1 / 1.5 and the
			// splash keeps its size in device pixels.
			PresentationSource ps = PresentationSource.FromVisual(this);
			Matrix m = ps.CompositionTarget.TransformToDevice;
			m.Invert();
			Size s = (Size)m.Transform(new Vector(1, 1));
			this.Scale = s.Width;
		}
	}
}
