/*
 * Prompt window with a bindable PromptText that defaults to empty; it closes with a true result
 * when its button is clicked, and it focuses and selects the input text on load so that typing
 * replaces it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Rendario.Applications.Perseus.Views
{
	/// <summary>
	/// Interaction logic for SimplePromptDialog.xaml
	/// </summary>
	public partial class SimplePromptDialog : Rendario.Applications.Perseus.Common.Views.WindowBase
	{
		public static readonly DependencyProperty PromptTextProperty =
			DependencyProperty.Register("PromptText", typeof(string), typeof(SimplePromptDialog),
				new UIPropertyMetadata(string.Empty));

		public string PromptText
		{
			get { return (string)GetValue(PromptTextProperty); }
			set { SetValue(PromptTextProperty, value); }
		}

		public SimplePromptDialog()
		{
			InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult on a window opened with ShowDialog closes it and makes
			// ShowDialog return true.
			DialogResult = true;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Dispatcher.Invoke(new System.Action(() =>
			{
				Keyboard.Focus(InputTextBox);
				InputTextBox.SelectAll();
			}), DispatcherPriority.Input);
		}
	}
}
