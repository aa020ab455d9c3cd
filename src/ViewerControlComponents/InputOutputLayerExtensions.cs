/*
 * Supplies rotate and grab-hand cursors as extension methods on InputOutputLayer. Each .cur file
 * is loaded from the assembly's resources on first request, and the same Cursor object is returned
 * on every later call, whatever layer asks.
 */
namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
	#region Using Directives
	using System;
	using System.Windows.Forms;
	using System.Windows.Resources;

	using Rendario.Imaging.DisplayClient;

	#endregion

	public static class InputOutputLayerExtensions
	{
		#region Instance Fields

		/// <summary>
		/// Shared by all layers; null until GetRotateCursor first runs, and likewise _dragCursor
		/// until GetDragCursor first runs.
		/// </summary>
		private static Cursor _rotateCursor;

		private static Cursor _dragCursor;

		#endregion

		#region Instance Methods

		public static Cursor GetRotateCursor(this InputOutputLayer layer)
		{
			if (_rotateCursor == null)
			{
				Uri uri = new Uri("/Rendario.Applications.Perseus.Views;component/Cursors/Rotate.cur", UriKind.Relative);
				StreamResourceInfo sri = System.Windows.Application.GetResourceStream(uri);
				_rotateCursor = new Cursor(sri.Stream);
				// The stream is needed only while the Cursor is built, so it is disposed right
				// after.
				sri.Stream.Dispose();
			}

			return _rotateCursor;
		}

		public static Cursor GetDragCursor(this InputOutputLayer layer)
		{
			if (_dragCursor == null)
			{
				Uri uri = new Uri("/Rendario.Applications.Perseus.Views;component/Cursors/HandGrab.cur", UriKind.Relative);
				StreamResourceInfo sri = System.Windows.Application.GetResourceStream(uri);
				_dragCursor = new Cursor(sri.Stream);
				sri.Stream.Dispose();
			}

			return _dragCursor;
		}

		#endregion

	}
}
