/*
 * Window base whose SetVisible shows or hides the window, forcing a render pass after showing.
 */
using System;

namespace Rendario.Applications.Perseus.Views
{
	public class NotificationWindowBase : Rendario.Applications.Perseus.Common.Views.WindowBase
	{
		static Action EmptyDelegate = delegate() { };

		public void Refresh()
		{
			// Invoking an empty action at Render priority returns once queued work at that
			// priority has run, so the window is drawn.
			this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, EmptyDelegate);
		}
		public void SetVisible(bool visible)
		{
			if (visible)
			{
				if (!this.IsVisible)
					this.Show();
				Refresh();
			}
			else
			{
				if (this.IsVisible)
					this.Hide();
			}
		}
	}
}
