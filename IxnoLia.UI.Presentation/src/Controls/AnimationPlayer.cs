/*
 * Draws a 24-pixel dashed ring and spins it by animating the angle of the one RotateTransform it
 * holds. StartAnimation attaches an endless animation of one turn per second, and StopAnimation
 * detaches it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace IxnoLia.UI.Presentation.Controls
{
    /// <summary>
    /// A busy spinner: an open ring that turns while the animation plays. Its colour is the UI
    /// resource SpinnerBrush.
    /// </summary>
    public class AnimationPlayer : UserControl
    {
        private readonly RotateTransform _rotation = new RotateTransform();

        public AnimationPlayer()
        {
            var ring = new Ellipse
            {
                Width = 24,
                Height = 24,
                StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection { 5, 2.5 },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = _rotation
            };
            // A resource reference, not a copy, so the ring takes the SpinnerBrush defined in the
            // application's resources and follows it if it changes.
            ring.SetResourceReference(Shape.StrokeProperty, UiResources.SpinnerBrushKey);
            Content = ring;
        }

        public void StartAnimation()
        {
            // Calling this again replaces the running animation, so the turn restarts from 0
            // degrees.
            _rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever });
        }

        public void StopAnimation()
        {
            // Removing the animation puts the angle back to its base value of 0, so the ring rests
            // upright.
            _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
