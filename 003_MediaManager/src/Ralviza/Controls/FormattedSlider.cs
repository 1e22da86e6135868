/*
 * Slider that shows the caller's AutoToolTipContent string in its built-in drag tooltip instead of
 * the default value text. On drag start and on each drag step, base handling runs first and then
 * the tooltip content is overwritten.
 */
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Windows.Controls.Primitives;

namespace Ralviza.Controls
{
    public class FormattedSlider : Slider
    {
        public static readonly DependencyProperty AutoToolTipContentProperty = DependencyProperty.Register("AutoToolTipContent", typeof(string), typeof(FormattedSlider));

        public string AutoToolTipContent
        {
            get { return (string)GetValue(AutoToolTipContentProperty); }
            set { SetValue(AutoToolTipContentProperty, value); }
        }

        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            // Base runs first so its own tooltip text is replaced afterwards rather than
            // overwriting ours.
            base.OnThumbDragStarted(e);
            SetTooltipContent();
        }

        protected override void OnThumbDragDelta(DragDeltaEventArgs e)
        {
            base.OnThumbDragDelta(e);
            SetTooltipContent();
        }

        private void SetTooltipContent()
        {
            // When no tooltip exists, nothing is changed.
            if (this.AutoToolTip != null)
            {
                this.AutoToolTip.Content = this.AutoToolTipContent;
            }
        }

        ToolTip _autoToolTip;
        private ToolTip AutoToolTip
        {
            get
            {
                if (_autoToolTip == null)
                {
                    // Reads Slider's private tooltip field by reflection; the result is cached
                    // once non-null, and re-read on later calls while it is null.
                    FieldInfo field = typeof(Slider).GetField("_autoToolTip", BindingFlags.Instance | BindingFlags.NonPublic);
                    _autoToolTip = field.GetValue(this) as ToolTip;
                }
                return _autoToolTip;
            }
        }
    }
}
