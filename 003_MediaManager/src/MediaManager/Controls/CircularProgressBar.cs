/*
 * Draws ten dots on a circle once, in the constructor, and turns the whole canvas with one shared
 * RotateTransform, so no per-dot animation is needed. The rotation is started when the control
 * becomes visible and removed when it is hidden.
 */
namespace ThreadingComponent
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;

    /// <summary>
    /// A ring of dots that turns while the control is visible, shown while work goes on in the
    /// background (a server rescan).
    /// </summary>
    public class CircularProgressBar : UserControl
    {
        const int DotCount = 10;
        const double Radius = 12;
        const double DotSize = 5;

        readonly RotateTransform m_rotation = new RotateTransform();

        public CircularProgressBar()
        {
            Canvas canvas = new Canvas();
            // The canvas is 2 × 12 + 5 = 29 units square, wide enough for a dot whose top-left
            // corner sits at up to 24.
            canvas.Width = canvas.Height = 2 * Radius + DotSize;
            for (int i = 0; i < DotCount; i++)
            {
                // The dots are 36 degrees apart.
                double angle = 2 * Math.PI * i / DotCount;
                Ellipse dot = new Ellipse();
                dot.Width = dot.Height = DotSize;
                dot.Fill = Brushes.Gray;
                // Dot i gets opacity (i + 1) / 10, from 0.1 up to 1.0, which gives a fading tail
                // as the ring turns.
                dot.Opacity = (double)(i + 1) / DotCount;
                // These calls place each dot's top-left corner, so the dot centres lie on a circle
                // of radius 12 around (14.5, 14.5).
                Canvas.SetLeft(dot, Radius + Radius * Math.Cos(angle));
                Canvas.SetTop(dot, Radius + Radius * Math.Sin(angle));
                canvas.Children.Add(dot);
            }
            // Rotating about 29 / 2 = 14.5 matches that centre, so the ring turns in place instead
            // of wobbling.
            m_rotation.CenterX = m_rotation.CenterY = canvas.Width / 2;
            canvas.RenderTransform = m_rotation;
            Content = canvas;

            IsVisibleChanged += CircularProgressBar_IsVisibleChanged;
        }

        void CircularProgressBar_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Each show starts a new animation from 0 degrees, one full turn per second,
                // repeated forever.
                DoubleAnimation turn = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)));
                turn.RepeatBehavior = RepeatBehavior.Forever;
                m_rotation.BeginAnimation(RotateTransform.AngleProperty, turn);
            }
            else
            {
                // Passing null removes the animation, so a hidden control does not keep its clock
                // running.
                m_rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            }
        }
    }
}
