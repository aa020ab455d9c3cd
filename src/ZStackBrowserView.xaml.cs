/*
 * Lays out nine image stacks from a ZStackBrowserViewModel as a three-by-three grid, scaled to fit
 * the main view and centred on it. It keeps two labels beside the plane slider level with its
 * thumb, and turns wheel turns over the main view into step-up or step-down commands. Size changes
 * drive the layout: mainView_SizeChanged picks up or drops the view model, stores the size and
 * calls RefreshImages, which the view model can also trigger through ImageStacksRefreshed.
 */
namespace Rendario.Applications.Perseus.Views
{
	#region Using Directives

	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Interop;
	using System.Drawing;

	using Rendario.Imaging;
	using Rendario.Imaging.DisplayClient;
	using Rendario.Imaging.RawImage;
	using Rendario.Applications.Common;
	using Rendario.Applications.Perseus.Common.Views;
	using Rendario.Applications.Common.Pyramid;
	using Rendario.Applications.Perseus.ViewModels;
	using Rendario.Imaging.RawImage.Operations;
	using Rendario.Applications.Perseus.Views.Utilities;

	using Size = System.Windows.Size;
	using Point = System.Windows.Point;

	#endregion

	public partial class ZStackBrowserView : UserControl
	{
		/// <summary>
		/// Cached view model that holds this view's ImageStacksRefreshed subscription; it is set
		/// and cleared only in mainView_SizeChanged.
		/// </summary>
		private ZStackBrowserViewModel viewModel;
		/// <summary>
		/// Size.Empty has negative-infinite width and height, so RefreshImages does nothing until
		/// the first real size arrives.
		/// </summary>
		private Size viewSize = Size.Empty;

		#region Construction and Initialization

		public ZStackBrowserView()
		{
			InitializeComponent();
			mainView.SizeChanged += new SizeChangedEventHandler(mainView_SizeChanged);
			// The wheel comes from a global mouse hook, not WPF routed events, so it reports wheel
			// turns anywhere on screen. The handler filters them by position. The view listens
			// only while it is loaded, so the hook does not keep a closed view alive.
			Loaded += delegate { MouseHookSingleton.MouseHook.MouseWheel += new EventHandler<MouseHook.MouseWheelEventArgs>(MouseHook_MouseWheel); };
			Unloaded += delegate { MouseHookSingleton.MouseHook.MouseWheel -= new EventHandler<MouseHook.MouseWheelEventArgs>(MouseHook_MouseWheel); };
		}

		#endregion

		#region Methods

		private void MouseHook_MouseWheel(object sender, MouseHook.MouseWheelEventArgs e)
		{
			// Hook events may arrive on another thread; the handler re-queues itself on the UI
			// dispatcher and returns, so the code below runs only on the UI thread.
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.BeginInvoke(new Action<object, Rendario.Applications.Perseus.Views.Utilities.MouseHook.MouseWheelEventArgs>(MouseHook_MouseWheel), sender, e);
				return;
			}


			// IsVisible also needs the view to be shown on screen, which PointToScreen needs.
			if (this.IsVisible)
			{
				// Both corners are in screen coordinates, matching the hook's point, so the test
				// below checks whether the pointer lies inside mainView, edges included.
				Point tl = mainView.PointToScreen(new Point(0, 0));
				Point br = mainView.PointToScreen(new Point(mainView.ActualWidth, mainView.ActualHeight));

				if (e.Point.X >= tl.X && e.Point.Y >= tl.Y && e.Point.X <= br.X && e.Point.Y <= br.Y)
				{
					// A positive delta steps up and zero or negative steps down; an unset command
					// makes the turn a no-op.
					if (e.Delta > 0)
					{
						if (StepPlaneUpCommand != null)
						{
							StepPlaneUpCommand.Execute(null);
						}
					}
					else
					{
						if (StepPlaneDownCommand != null)
						{
							StepPlaneDownCommand.Execute(null);
						}
					}
				}
			}
		}

		/// <summary>
		/// The view model is attached on the first size change that finds a DataContext, and
		/// detached once DataContext has become null, so its handler is removed with it.
		/// </summary>
		private void mainView_SizeChanged(object sender, SizeChangedEventArgs args)
		{
			if (viewModel == null)
			{
				if (this.DataContext != null)
				{
					viewModel = this.DataContext as ZStackBrowserViewModel;
					viewModel.ImageStacksRefreshed += new EventHandler(viewModel_ImageStacksRefreshed);
				}
			}
			else 
			{
				if (this.DataContext == null)
				{
					viewModel.ImageStacksRefreshed -= new EventHandler(viewModel_ImageStacksRefreshed);
					viewModel = null;
				}
			}

			UpdateSize(args.NewSize);

			UpdateCurrentFocusPlaneTextBlock();
		}

		private void viewModel_ImageStacksRefreshed(object sender, EventArgs args)
		{
			RefreshImages();
		}

		private void UpdateSize(Size size)
		{
			viewSize = size;
			RefreshImages();
		}

		/// <summary>
		/// Nothing happens before a positive size is known; with no view model, only the layout
		/// pass runs.
		/// </summary>
		private void RefreshImages()
		{
			if (viewSize.Height <= 0 || viewSize.Width <= 0)
				return;

			if (viewModel != null)
			{
				ZStackBrowserViewModel vm = viewModel;

				// xLeftMax and yTopMax grow only for negative coordinates, and xRightMax and
				// yBottomMax only for far edges past zero. Each axis then takes twice the larger
				// side, a box symmetric about the origin, so the grid stays centred. Example: X
				// from -150 to 100 gives width 300.
				float xLeftMax = 0;
				float yTopMax = 0;
				float xRightMax = 0;
				float yBottomMax = 0;
				foreach (TileImageStack ims in vm.ImageStacks)
				{
					PointF pt = ims.Position;
					PointF br = ims.Position + ims.Size;

					if (pt.X < -xLeftMax)
						xLeftMax = -pt.X;
					if (pt.Y < -yTopMax)
						yTopMax = -pt.Y;
					if (br.X > xRightMax)
						xRightMax = br.X;
					if (br.Y > yBottomMax)
						yBottomMax = br.Y;
				}
				
				SizeF maxSize = new SizeF();
				if (xLeftMax > xRightMax)
					maxSize.Width = 2 * xLeftMax;
				else
					maxSize.Width = 2 * xRightMax;

				if (yTopMax > yBottomMax)
					maxSize.Height = 2 * yTopMax;
				else
					maxSize.Height = 2 * yBottomMax;

                /* target */
				Size targetSize = new Size(viewSize.Width, viewSize.Height);
				// An empty extent uses ratio 1. The zoom is the smaller ratio, so both axes fit:
				// an extent of 300 by 200 in a 600 by 300 view gives ratios 2 and 1.5, so zoom is
				// 1.5.
				float whRatio = maxSize.Width > 0 ? (float)targetSize.Width / maxSize.Width : 1.0f;
				float hwRatio = maxSize.Height > 0 ? (float)targetSize.Height / maxSize.Height : 1.0f;
                
				float zoom = whRatio < hwRatio ? whRatio : hwRatio;
				
				/* pos */
				SizeF half = new SizeF((float)(viewSize.Width / 2), (float)(viewSize.Height / 2));

				/* native */
				PointF[] positions = new PointF [vm.ImageStacks.Count];
				SizeF[] sizes = new SizeF [vm.ImageStacks.Count];
				// Each stack's position and size are scaled by zoom; adding half the view size
				// below moves the origin to the view centre, so a stack at (-150, -100) lands at
				// (75, 0) in that example.
				for (int i = 0; i < vm.ImageStacks.Count; ++i)
				{
					TileImageStack ims = vm.ImageStacks[i];
					PointF pt = ims.Position;
					PointF xpt = new PointF(pt.X * zoom, ims.Position.Y * zoom);
					SizeF sz = ims.Size;
					SizeF xsz = new SizeF(sz.Width * zoom, ims.Size.Height * zoom);
					positions[i] = xpt;
					sizes[i] = xsz;
				}

				// ImageStacks is read as a row-major three-by-three grid, with index 0 top-left, 4
				// centre and 8 bottom-right, so it must hold at least nine stacks. Only the centre
				// image is truncated to whole units.
				imageCenter.Width = (int)sizes[4].Width;
				imageCenter.Height = (int)sizes[4].Height;
				Canvas.SetLeft(imageCenter, (int)(positions[4].X + half.Width));
				Canvas.SetTop(imageCenter, (int)(positions[4].Y + half.Height));

				imageTL.Width = sizes[0].Width;
				imageTL.Height = sizes[0].Height;
				Canvas.SetLeft(imageTL, (positions[0].X + half.Width));
				Canvas.SetTop(imageTL, (positions[0].Y + half.Height));

				imageTR.Width = sizes[2].Width;
				imageTR.Height = sizes[2].Height;
				Canvas.SetLeft(imageTR, (positions[2].X + half.Width));
				Canvas.SetTop(imageTR, (positions[2].Y + half.Height));

				imageBR.Width = sizes[8].Width;
				imageBR.Height = sizes[8].Height;
				Canvas.SetLeft(imageBR, (positions[8].X + half.Width));
				Canvas.SetTop(imageBR, (positions[8].Y + half.Height));

				imageBL.Width = sizes[6].Width;
				imageBL.Height = sizes[6].Height;
				Canvas.SetLeft(imageBL, (positions[6].X + half.Width));
				Canvas.SetTop(imageBL, (positions[6].Y + half.Height));

				imageL.Width = sizes[3].Width;
				imageL.Height = sizes[3].Height;
				Canvas.SetLeft(imageL, (positions[3].X + half.Width));
				Canvas.SetTop(imageL, (positions[3].Y + half.Height));

				imageT.Width = sizes[1].Width;
				imageT.Height = sizes[1].Height;
				Canvas.SetLeft(imageT, (positions[1].X + half.Width));
				Canvas.SetTop(imageT, (positions[1].Y + half.Height));

				imageR.Width = sizes[5].Width;
				imageR.Height = sizes[5].Height;
				Canvas.SetLeft(imageR, (positions[5].X + half.Width));
				Canvas.SetTop(imageR, (positions[5].Y + half.Height));

				imageB.Width = sizes[7].Width;
				imageB.Height = sizes[7].Height;
				Canvas.SetLeft(imageB, (positions[7].X + half.Width));
				Canvas.SetTop(imageB, (positions[7].Y + half.Height));
			}

		    this.UpdateLayout();
		}

		private void planeIndex_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			UpdateCurrentFocusPlaneTextBlock();
		}
		
		/// <summary>
		/// Places the current-plane labels beside the slider thumb. The thumb centre sits at the
		/// value's fraction of the track travel (track height less thumb height), plus half a
		/// thumb: Min 0, Max 10, Value 5, track 200 and thumb 20 give 100, so a 16-high label gets
		/// bottom margin 93.
		/// </summary>
		private void UpdateCurrentFocusPlaneTextBlock()
		{
			Slider planeIndexSlider = (Slider)this.FindName("planeIndex");
			if (planeIndexSlider != null && !double.IsNaN(planeIndexSlider.ActualHeight) && planeIndexSlider.Template != null)
			{
				System.Windows.Controls.Primitives.Track sliderTrack = planeIndexSlider.Template.FindName("PART_Track", planeIndexSlider) as System.Windows.Controls.Primitives.Track;
				if (sliderTrack != null)
				{
					double invertedStartIndex = ((planeIndexSlider.Value - planeIndexSlider.Minimum) / (planeIndexSlider.Maximum - planeIndexSlider.Minimum)) * (sliderTrack.ActualHeight - sliderTrack.Thumb.ActualHeight) + (sliderTrack.Thumb.ActualHeight / 2.0);
					// A NaN result, as from 0/0 when Maximum, Minimum and Value are equal, leaves
					// the labels where they are.
					if (!double.IsNaN(invertedStartIndex))
					{
						double textBlockHeight = CurrentFocusPlaneTextBlock.ActualHeight;
						double sliderHeight = SliderGrid.RowDefinitions[2].ActualHeight;
						Thickness canvasMargin = CurrentFocusCanvas.Margin;
						canvasMargin.Bottom = (invertedStartIndex - (textBlockHeight / 2.0)) + 1;
						// The margin is clamped so the label stays within slider row 2: no lower
						// than 0, and no higher than the row height minus the label's height.
						if (canvasMargin.Bottom < 0)
							canvasMargin.Bottom = 0;
						else if (canvasMargin.Bottom > (sliderHeight - textBlockHeight))
							canvasMargin.Bottom = sliderHeight - textBlockHeight;
						CurrentFocusCanvas.Margin = canvasMargin;

						// The z-index label is placed by the same rule from its own height, level
						// with the first label.
						textBlockHeight = CurrentFocusZIndexTextBlock.ActualHeight;
						canvasMargin = CurrentFocusIndexCanvas.Margin;
						canvasMargin.Bottom = (invertedStartIndex - (textBlockHeight / 2.0)) + 1;
						if (canvasMargin.Bottom < 0)
							canvasMargin.Bottom = 0;
						else if (canvasMargin.Bottom > (sliderHeight - textBlockHeight))
							canvasMargin.Bottom = sliderHeight - textBlockHeight;
						CurrentFocusIndexCanvas.Margin = canvasMargin;
					}
				}
			}
		}

		#endregion
		#region Properties

		/// <summary>
		/// Executed with a null parameter when the wheel turns up over the main view; the null
		/// default makes that a no-op until a host binds a command.
		/// </summary>
		public static readonly DependencyProperty StepPlaneUpCommandProperty = DependencyProperty.Register("StepPlaneUpCommand", typeof(ICommand), typeof(ZStackBrowserView), new UIPropertyMetadata(null));

		public ICommand StepPlaneUpCommand
		{
			get
			{
				return (ICommand)GetValue(StepPlaneUpCommandProperty);
			}

			set { SetValue(StepPlaneUpCommandProperty, value); }
		}

		/// <summary>
		/// Counterpart run for downward wheel turns.
		/// </summary>
		public static readonly DependencyProperty StepPlaneDownCommandProperty = DependencyProperty.Register("StepPlaneDownCommand", typeof(ICommand), typeof(ZStackBrowserView), new UIPropertyMetadata(null));

		public ICommand StepPlaneDownCommand
		{
			get
			{
				return (ICommand)GetValue(StepPlaneDownCommandProperty);
			}

			set { SetValue(StepPlaneDownCommandProperty, value); }
		}

		#endregion
	}
}
