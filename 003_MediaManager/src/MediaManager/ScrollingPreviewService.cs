using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Util;

namespace MediaManager
{
    /// <summary>
    /// While the thumb of a list's vertical (or horizontal) scroll bar is dragged, shows a tooltip
    /// beside it drawn with the template set here, whose content is a ScrollingPreviewData for the
    /// items in view.
    /// </summary>
    public static class ScrollingPreviewService
    {
        public static readonly DependencyProperty VerticalScrollingPreviewTemplateProperty =
            DependencyProperty.RegisterAttached("VerticalScrollingPreviewTemplate", typeof(DataTemplate), typeof(ScrollingPreviewService),
                                                new FrameworkPropertyMetadata(null, OnScrollingPreviewTemplateChanged));

        public static readonly DependencyProperty HorizontalScrollingPreviewTemplateProperty =
            DependencyProperty.RegisterAttached("HorizontalScrollingPreviewTemplate", typeof(DataTemplate), typeof(ScrollingPreviewService),
                                                new FrameworkPropertyMetadata(null, OnScrollingPreviewTemplateChanged));

        /// <summary>
        /// The tooltip and its data, made once per list when a template is first set.
        /// </summary>
        private static readonly DependencyProperty PreviewProperty =
            DependencyProperty.RegisterAttached("Preview", typeof(ToolTip), typeof(ScrollingPreviewService));

        public static DataTemplate GetVerticalScrollingPreviewTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj.GetValue(VerticalScrollingPreviewTemplateProperty);
        }

        public static void SetVerticalScrollingPreviewTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(VerticalScrollingPreviewTemplateProperty, value);
        }

        public static DataTemplate GetHorizontalScrollingPreviewTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj.GetValue(HorizontalScrollingPreviewTemplateProperty);
        }

        public static void SetHorizontalScrollingPreviewTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(HorizontalScrollingPreviewTemplateProperty, value);
        }

        private static void OnScrollingPreviewTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = d as UIElement;
            if (element == null || element.GetValue(PreviewProperty) != null)
                return;

            ToolTip preview = new ToolTip();
            preview.Content = new ScrollingPreviewData();
            element.SetValue(PreviewProperty, preview);

            // The scroll bar handles the thumb's drag events itself, so handled ones are taken too.
            element.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(OnThumbDragStarted), true);
            element.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(OnThumbDragDelta), true);
            element.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(OnThumbDragCompleted), true);
        }

        private static void OnThumbDragStarted(object sender, DragStartedEventArgs e)
        {
            ScrollBar scrollBar;
            DataTemplate template = FindTemplate(sender, e, out scrollBar);
            if (template == null)
                return;

            ToolTip preview = (ToolTip)((DependencyObject)sender).GetValue(PreviewProperty);
            preview.ContentTemplate = template;
            preview.PlacementTarget = scrollBar;
            preview.Placement = scrollBar.Orientation == Orientation.Vertical ? System.Windows.Controls.Primitives.PlacementMode.Left : System.Windows.Controls.Primitives.PlacementMode.Top;
            Update(sender as ItemsControl, scrollBar, (Thumb)e.OriginalSource, preview);
            preview.IsOpen = true;
        }

        private static void OnThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            ToolTip preview = (ToolTip)((DependencyObject)sender).GetValue(PreviewProperty);
            ScrollBar scrollBar;
            if (preview.IsOpen && FindTemplate(sender, e, out scrollBar) != null)
            {
                Update(sender as ItemsControl, scrollBar, (Thumb)e.OriginalSource, preview);
            }
        }

        private static void OnThumbDragCompleted(object sender, DragCompletedEventArgs e)
        {
            ToolTip preview = (ToolTip)((DependencyObject)sender).GetValue(PreviewProperty);
            preview.IsOpen = false;
        }

        /// <summary>
        /// Returns the template for the scroll bar whose thumb raised the event, when that scroll
        /// bar belongs to the list itself and not to a control inside it.
        /// </summary>
        private static DataTemplate FindTemplate(object sender, RoutedEventArgs e, out ScrollBar scrollBar)
        {
            scrollBar = null;
            Thumb thumb = e.OriginalSource as Thumb;
            if (thumb == null)
                return null;
            scrollBar = thumb.FindAncestor<ScrollBar>();
            if (scrollBar == null || scrollBar.FindAncestor<ItemsControl>() != sender)
                return null;
            DependencyObject list = (DependencyObject)sender;
            return scrollBar.Orientation == Orientation.Vertical ? GetVerticalScrollingPreviewTemplate(list) : GetHorizontalScrollingPreviewTemplate(list);
        }

        private static void Update(ItemsControl list, ScrollBar scrollBar, Thumb thumb, ToolTip preview)
        {
            ScrollingPreviewData data = (ScrollingPreviewData)preview.Content;
            data.UpdateScrollingValues(scrollBar);
            data.UpdateItem(list, scrollBar.Orientation == Orientation.Vertical);
            // A new placement rectangle moves the tooltip along with the thumb.
            preview.PlacementRectangle = thumb.TransformToAncestor(scrollBar).TransformBounds(new Rect(thumb.RenderSize));
        }
    }
}
