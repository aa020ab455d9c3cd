namespace Rendario.Applications.Perseus.Views {
 using System.Windows;
 using System.Windows.Controls;
 using Rendario.Applications.Common.WpfAnimatedControl;

/// <summary>
 /// The NotificationViewBase control is a display element that is used to display the current state of a requested notification
 /// with an animated image named "aimg".
 /// </summary>
 /// <remarks>
 /// Inherits from <see cref="UserControl"/>
 /// </remarks>
 public class NotificationViewBase : UserControl {

  #region Constructor
  /// <summary>
  /// Creates a new instance of this class
  /// </summary>
  public NotificationViewBase()
    : base() {
   // Ties the animation to visibility, so hidden notifications do not keep animating.
   this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(WorkingView_IsVisibleChanged);
  }
  #endregion

  /// <summary>
  /// Starts the GIF animation when the control is visible and stops the GIF animation when the control is collapsed.
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void WorkingView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {

   // Derived views must declare an AnimatedImage named aimg; the lookup uses FindName on this
   // control's namescope.
   AnimatedImage animatedImage = this.FindName("aimg") as AnimatedImage;

   if ((bool)e.NewValue) { // if the working view control is visible re-start the gif animation
    // Restarts from the beginning each time the view becomes visible, then starts playback if the
    // restart left it idle.
    animatedImage.RestartAnimate();
    if (animatedImage.IsAnimating == false) {
     animatedImage.StartAnimate();  // do nothing if the animation is already running
    }
   } else { // otherwise stop the animation
    animatedImage.StopAnimate();
   }
  }

  /// <summary>
  /// Calls the Stop animation on the source object of this routed event
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  protected void aimg_Unloaded(object sender, RoutedEventArgs e) {
   // Meant to be wired from XAML as the image's Unloaded handler, so OriginalSource is expected to
   // be the AnimatedImage.
   AnimatedImage img = e.OriginalSource as AnimatedImage;
   img.StopAnimate();
  }
 }
}
