/*
 * A label that, whenever its own size changes, checks whether it is wider than its parent. If so,
 * it scrolls itself sideways without end; otherwise it sits still and, in a Canvas, centered. The
 * result is exposed as IsTextTrimmed, and a bubbling TextTrimmed routed event is registered with
 * add and remove accessors.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Ralviza.Controls
{
    public class MarqueeControl : Label
    {
        public static readonly DependencyProperty IsTextTrimmedProperty;
        public static readonly RoutedEvent TextTrimmedEvent;

        static MarqueeControl()
        {
            // Registered with no metadata, so IsTextTrimmed defaults to false.
            IsTextTrimmedProperty = DependencyProperty.Register("IsTextTrimmed", typeof(bool), typeof(MarqueeControl), null);

            TextTrimmedEvent = EventManager.RegisterRoutedEvent("TextTrimmed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MarqueeControl));
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            this.SizeChanged += new SizeChangedEventHandler(MarqueeControl_SizeChanged);
        }

        private void MarqueeControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!(this.Parent is FrameworkElement))
                return;

            // Only the label's own size change runs this check, and it compares against the
            // parent's width at that moment.
            IsTextTrimmed = this.ActualWidth > (this.Parent as FrameworkElement).ActualWidth;

            if (IsTextTrimmed)
            {
                // Pinned to the canvas's left edge so the scroll always starts from the same
                // place.
                if (this.Parent is Canvas)
                    Canvas.SetLeft(this, 0);

                var tt = new TranslateTransform();
                this.RenderTransform = tt;

                var da = new DoubleAnimation();
                // Each 10 second cycle moves the text from one label width right of its place to
                // one width left. A 300 pixel label travels 600 pixels at 60 pixels a second, then
                // jumps back.
                da.From = this.ActualWidth;
                da.To = -this.ActualWidth;
                da.RepeatBehavior = RepeatBehavior.Forever;
                da.Duration = TimeSpan.FromSeconds(10.0);

                tt.BeginAnimation(TranslateTransform.XProperty, da);
            }
            else
            {
                // Clearing the transform also drops any running scroll.
                this.RenderTransform = null;

                // In a Canvas the label is centered: a 300 pixel label in a 400 pixel canvas gets
                // Left 50.
                if (this.Parent is Canvas)
                    Canvas.SetLeft(this, ((this.Parent as Canvas).ActualWidth - this.ActualWidth) / 2);
            }
        }

        public bool IsTextTrimmed
        {
            get { return (bool)GetValue(IsTextTrimmedProperty); }
            set { SetValue(IsTextTrimmedProperty, value); }
        }

        public event RoutedEventHandler TextTrimmed
        {
            add { AddHandler(TextTrimmedEvent, value); }
            remove { RemoveHandler(TextTrimmedEvent, value); }
        }
    }
}
