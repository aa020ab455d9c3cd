// Stand-in for the outside library's animated image: an Image that turns its source about its
// centre while animating (the notification views' "working" indicator).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Rendario.Applications.Common.WpfAnimatedControl
{
    public class AnimatedImage : Image
    {
        private readonly RotateTransform rotation = new RotateTransform();

        public AnimatedImage()
        {
            this.RenderTransformOrigin = new Point(0.5, 0.5);
            this.RenderTransform = this.rotation;
        }

        public bool IsAnimating { get; private set; }

        public void StartAnimate()
        {
            if (this.IsAnimating)
            {
                return;
            }
            DoubleAnimation turn = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)));
            turn.RepeatBehavior = RepeatBehavior.Forever;
            this.rotation.BeginAnimation(RotateTransform.AngleProperty, turn);
            this.IsAnimating = true;
        }

        public void StopAnimate()
        {
            this.rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            this.IsAnimating = false;
        }

        public void RestartAnimate()
        {
            this.StopAnimate();
            this.StartAnimate();
        }
    }
}
