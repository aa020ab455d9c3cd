/*
 * Gives the annotation's text inputs two editing behaviours: Return commits what has been typed,
 * and focusing a text box selects all of its content.
 */
namespace Rendario.Applications.Perseus.Views
{
	#region Using Directives

	using System;
	using System.Drawing.Drawing2D;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;
	using System.Windows.Input;
	using System.Windows.Media.Animation;
	using System.Windows.Media.Effects;

	using Rendario.Imaging.DisplayClient;
	using Rendario.Applications.Perseus.ViewModels;
	using Rendario.Applications.SAL.SharedDataTypes;
	
	#endregion
	
	/// <summary>
	/// Interaction logic for AnnotationControl.xaml
	/// </summary>
	public partial class AnnotationControl : UserControl
	{
		#region Construction and Initialization

		public AnnotationControl()
		{
			this.InitializeComponent();
		}

		#endregion

		#region Methods

		/// <summary>
		/// On Return, pushes the current Text of a TextBox or ComboBox through its binding to the
		/// source at once, instead of waiting for the binding's own update trigger; other keys pass
		/// untouched.
		/// </summary>
		private void textBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				BindingExpression be = null;
				if (sender is TextBox)
				{
					TextBox txt = (TextBox)sender;
					be = txt.GetBindingExpression(TextBox.TextProperty);
				}
				else if (sender is ComboBox)
				{
					ComboBox cb = (ComboBox)sender;
					be = cb.GetBindingExpression(ComboBox.TextProperty);
				}
				else
				{
					throw new ArgumentException("Unknown control type linked to textBox_KeyDown");
				}

				// A control whose Text has no binding yields null here, so Return then does
				// nothing.
				if (be != null)
				{
					be.UpdateSource();
				}
			}
		}

		/// <summary>
		/// Selecting everything on focus lets the first keystroke replace the old text; any sender
		/// other than a TextBox throws.
		/// </summary>
		private void textBox_GotFocus(object sender, RoutedEventArgs e)
		{
			TextBox txt;

			if (sender is TextBox)
			{
				txt = (TextBox)sender;
			}
			else
			{
				throw new ArgumentException("Unknown control type linked to textBox_GotFocus");
			}

			txt.SelectAll();
		}
		#endregion
	}
}
