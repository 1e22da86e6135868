/*
 * Lays out a horizontal carousel of item containers in which only the items near the selection get
 * containers. The selected item sits at a fixed center slot at full size, and its neighbors are
 * skewed and shrunk toward it. SelectedIndex drives everything: keyboard, wheel, page and
 * scroll-bar calls all end by setting it. Its change handler copies the index into the horizontal
 * offset and invalidates measure. MeasureOverride then realizes containers for the range around
 * that offset and drops the rest. ArrangeOverride places each container at a fixed slot and slides
 * the whole panel with a translate animation so the selected slot lands at center, with one scroll
 * unit per item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using PVControlPointManagedLibrary;

namespace MediaManager.Controls
{
    /// <summary>
    /// This panel implements IScrollInfo to provide a virtualized horizontal list of items.
    /// </summary>
    internal class VirtualizingFlowPanel : VirtualizingPanel, IScrollInfo
    {
        #region Statics
        public static readonly DependencyProperty ElementHeightProperty;
        public static readonly DependencyProperty ElementWidthProperty;
        public static readonly DependencyProperty FrontItemGapProperty;
        public static readonly DependencyProperty ItemGapProperty;
        public static readonly DependencyProperty PopoutDistanceProperty;
        public static readonly DependencyProperty SelectedIndexProperty;
        public static readonly DependencyProperty SelectedItemProperty;
        public static readonly DependencyProperty TiltAngleProperty;
        #endregion

        #region Constructor
        static VirtualizingFlowPanel()
        {
            // Sizes are in device-independent pixels, and every container is measured at
            // ElementWidth by ElementHeight.
            ElementHeightProperty = DependencyProperty.Register("ElementHeight", typeof(double), typeof(VirtualizingFlowPanel), new FrameworkPropertyMetadata(320.0, new PropertyChangedCallback(OnElementHeightChanged)));
            ElementWidthProperty = DependencyProperty.Register("ElementWidth", typeof(double), typeof(VirtualizingFlowPanel), new FrameworkPropertyMetadata(160.0, new PropertyChangedCallback(OnElementWidthChanged)));
            FrontItemGapProperty = DependencyProperty.Register("FrontItemGap", typeof(double), typeof(VirtualizingFlowPanel), new PropertyMetadata(0.25, new PropertyChangedCallback(OnFrontItemGapChanged)));
            // ItemGap is a fraction of ElementWidth. With the defaults, neighboring items start
            // 160 × 0.5 = 80 pixels apart, so each overlaps the next by half.
            ItemGapProperty = DependencyProperty.Register("ItemGap", typeof(double), typeof(VirtualizingFlowPanel), new PropertyMetadata(0.5, new PropertyChangedCallback(OnItemGapChanged)));
            PopoutDistanceProperty = DependencyProperty.Register("PopoutDistance", typeof(double), typeof(VirtualizingFlowPanel), new PropertyMetadata(1.0, new PropertyChangedCallback(OnPopoutDistanceChanged)));
            // SelectedIndex starts at 0, and changing it is what moves the carousel.
            SelectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int), typeof(VirtualizingFlowPanel), new UIPropertyMetadata(0, new PropertyChangedCallback(OnSelectedIndexChanged)));
            SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(PVMediaItemM), typeof(VirtualizingFlowPanel), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnSelectedItemChanged)));
            // TiltAngle is the skew in degrees given to unselected items: negative left of the
            // selection, positive right of it.
            TiltAngleProperty = DependencyProperty.Register("TiltAngle", typeof(double), typeof(VirtualizingFlowPanel), new PropertyMetadata(20.0, new PropertyChangedCallback(OnTiltAngleChanged)));
        }
        #endregion

        #region Fields

        /// <summary>
        /// _extent and _viewport are in item units horizontally and pixels vertically.
        /// UpdateScrollInfo refreshes both on every measure and arrange.
        /// </summary>
        Size _extent = new Size(0, 0);
        /// <summary>
        /// _offset.X holds the selected index as a double and is written only on the selection
        /// path. Y stays 0.
        /// </summary>
        Point _offset = new Point(0, 0);
        Size _viewport = new Size(0, 0);
        /// <summary>
        /// The last size given to measure or arrange. CenterPoint and the viewport height derive
        /// from it.
        /// </summary>
        Size _availableSize = new Size(0, 0);
        /// <summary>
        /// True only while OnSelectedIndexChanged calls SetHorizontalOffset. It tells that method
        /// to store the offset instead of setting SelectedIndex again.
        /// </summary>
        bool selectedIndexChanging;
        int selectedIndexDelta;
        /// <summary>
        /// Set to -1 or 1 by a selection change and reset to 0 by ArrangeOverride. It picks the
        /// side the slide animation starts from.
        /// </summary>
        int selectedIndexChangeDirection;
        /// <summary>
        /// One 500 ms duration is shared by the slide, skew and scale animations.
        /// </summary>
        Duration _animDuration = new Duration(new TimeSpan(0, 0, 0, 0, 500));
        bool _firstArrange = true;


        #endregion

        #region Properties
        /// <summary>
        /// Top-left corner of the slot where the selected item shows: centered horizontally and 24
        /// pixels down. With an 800 pixel width and ElementWidth 160 it is (320, 24).
        /// </summary>
        private Point CenterPoint
        {
            get
            {
                var x = (_availableSize.Width / 2.0) - (ElementWidth / 2.0);
                var y = 24;
                return new Point(x, y);
            }
        }
        #endregion

        // control properties

        #region [ElementHeight]
        public double ElementHeight
        {
            get { return (double)GetValue(ElementHeightProperty); }
            set { SetValue(ElementHeightProperty, value); }
        }
        #endregion

        #region [ElementWidth]
        public double ElementWidth
        {
            get { return (double)GetValue(ElementWidthProperty); }
            set { SetValue(ElementWidthProperty, value); }
        }
        #endregion

        #region [FrontItemGap]
        public double FrontItemGap
        {
            get { return (double)GetValue(FrontItemGapProperty); }
            set { SetValue(FrontItemGapProperty, value); }
        }
        #endregion

        #region [ItemGap]
        public double ItemGap
        {
            get { return (double)GetValue(ItemGapProperty); }
            set { SetValue(ItemGapProperty, value); }
        }
        #endregion

        #region [PopoutDistance]
        public double PopoutDistance
        {
            get { return (double)GetValue(PopoutDistanceProperty); }
            set { SetValue(PopoutDistanceProperty, value); }
        }
        #endregion

        #region [SelectedIndex]
        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }
        #endregion

        #region [SelectedItem]
        public PVMediaItemM SelectedItem
        {
            get { return (PVMediaItemM)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }
        #endregion

        #region [TiltAngle]
        public double TiltAngle
        {
            get { return (double)GetValue(TiltAngleProperty); }
            set { SetValue(TiltAngleProperty, value); }
        }
        #endregion

        /// <summary>
        /// The total number of items we are managing
        /// </summary>
        /// <returns></returns>
        private int ItemCount
        {
            get
            {
                // Relies on GetItemsOwner returning the ItemsControl that hosts this panel, since
                // the result is used without a null check.
                ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
                if (!itemsControl.HasItems)
                    return 0;
                return itemsControl.Items.Count;
            }
        }

        private bool HasItems
        {
            get
            {
                ItemsControl itemsControl = ItemsControl.GetItemsOwner(this);
                return itemsControl.HasItems;
            }
        }

        private ItemsControl ItemsOwner
        {
            get { return ItemsControl.GetItemsOwner(this); }
        }

        #region Event Handling
        private static void OnElementHeightChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void OnElementWidthChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void OnFrontItemGapChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void OnItemGapChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void OnPopoutDistanceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void OnSelectedIndexChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as VirtualizingFlowPanel).OnSelectedIndexChanged(e);
        }
        private void OnSelectedIndexChanged(DependencyPropertyChangedEventArgs e)
        {
            var newIndex = (int)e.NewValue;
            var oldIndex = (int)e.OldValue;

            // Navigate on an empty list computes Min(-1, ...) and sets -1, and a later step left
            // sets 0. Returning here keeps either value from indexing an empty Items.
            if (newIndex == -1 || newIndex >= ItemCount)
                return;
            
            // correlate the item to the new selected index (useful for external binding)
            var selItem = ItemsOwner.Items[newIndex];
            // Keeps SelectedItem in step with the index. The as-cast leaves it null when the item
            // is not a PVMediaItemM. The sync runs one way only, because OnSelectedItemChanged
            // does nothing.
            if (SelectedItem != selItem)
                SelectedItem = selItem as PVMediaItemM;

            // Only the sign of the delta is used. Going from 5 to 3 gives -1, and a rise or no
            // change gives 1.
            selectedIndexDelta = newIndex - oldIndex;
            selectedIndexChangeDirection = selectedIndexDelta < 0 ? -1 : 1;

            // With the flag set, SetHorizontalOffset records newIndex as _offset.X. Without it the
            // offset would never move, because the other branch only sets SelectedIndex, which
            // already holds this value, so no change fires.
            selectedIndexChanging = true;
            SetHorizontalOffset(newIndex);
            selectedIndexChanging = false;

            // Measure realizes containers around the new offset, and the arrange pass that follows
            // starts the slide and tilt animations.
            this.InvalidateMeasure();
        }

        private static void OnSelectedItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void OnTiltAngleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void OnItemClick(object sender, MouseButtonEventArgs e)
        {
            // Each realized container carries an ItemModel in its Tag, so a mouse press selects
            // the item index the container was realized for.
            SelectedIndex = ((sender as FrameworkElement).Tag as ItemModel).ItemIndex;
        }
        #endregion

        #region Layout

        /// <summary>
        /// Realizes containers only for GetVisibleRange's indices and removes the others, so the
        /// children stay a contiguous run in item order. Returns availableSize unchanged, so the
        /// panel takes all the space offered.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            UpdateScrollInfo(availableSize);

            int firstVisibleItemIndex, lastVisibleItemIndex;
            GetVisibleRange(out firstVisibleItemIndex, out lastVisibleItemIndex);

            UIElementCollection children = this.InternalChildren;
            var generator = this.ItemContainerGenerator;
            var gp = generator.GeneratorPositionFromIndex(firstVisibleItemIndex);
            // An Offset of zero means the first visible item already has a container at gp.Index.
            // Otherwise the new container belongs after the realized child at gp.Index.
            var childIndex = (gp.Offset == 0) ? gp.Index : gp.Index + 1;

            // Passing true lets the walk begin at the first visible item even when it is already
            // realized. Realized items come back with newlyRealized false and are only
            // re-measured, which keeps itemIndex and childIndex in step.
            using (generator.StartAt(gp, GeneratorDirection.Forward, true))
            {
                for (var itemIndex = firstVisibleItemIndex; itemIndex <= lastVisibleItemIndex; ++itemIndex, ++childIndex)
                {
                    bool newlyRealized;
                    var child = generator.GenerateNext(out newlyRealized) as UIElement;

                    if (newlyRealized)
                    {
                        // Figure out if we need to insert the child at the end or somewhere in the middle
                        if (childIndex >= children.Count)
                        {
                            AddInternalChild(child);
                        }
                        else
                        {
                            InsertInternalChild(childIndex, child);
                        }
                        generator.PrepareItemContainer(child);
                        // VisualIndex records the child position at realization and ItemIndex the
                        // item index. OnItemClick reads ItemIndex.
                        var info = new ItemModel(childIndex, itemIndex);

                        (child as FrameworkElement).Tag = info;

                        (child as ListBoxItem).PreviewMouseDown += OnItemClick;
                    }

                    // Every visible child, new or old, gets the fixed element size, whatever
                    // availableSize is.
                    child.Measure(new Size(ElementWidth, ElementHeight));
                }
            }

            // Runs after generation so that containers just realized inside the range are kept.
            CleanUpItems(firstVisibleItemIndex, lastVisibleItemIndex);

            return availableSize;
        }

        /// <summary>
        /// ArrangeChild places each child at a slot that depends only on its item index. Scrolling
        /// comes from the translate on the panel itself, which moves all children together.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            UpdateScrollInfo(finalSize);

            int firstVisibleItemIndex, lastVisibleItemIndex;
            GetVisibleRange(out firstVisibleItemIndex, out lastVisibleItemIndex);

            var generator = this.ItemContainerGenerator;
            for (int childIndex = 0; childIndex < this.Children.Count; childIndex++)
            {
                var child = this.Children[childIndex];
                // Children are in item order, so the generator maps a child position to the item
                // index that sets its slot and tilt.
                var itemIndex = generator.IndexFromGeneratorPosition(new GeneratorPosition(childIndex, 0));
                ArrangeChild(itemIndex, child, finalSize);
                this.RenderTransform = new TranslateTransform(0, 0);

                // Item i is arranged at CenterPoint.X + i × spacing, so shifting the panel by
                // -offset × spacing brings item offset back to CenterPoint.X.
                var to = -_offset.X * ElementWidth * ItemGap;
                // After a selection change the slide starts exactly one spacing away, on the side
                // the selection came from, whatever selectedIndexDelta was. Moving right to offset
                // 3 animates from -160 to -240. Other arrange passes, such as a resize, hold the
                // strip where it is, because the direction is cleared after each arrange.
                var from = to + (selectedIndexChangeDirection * ElementWidth * ItemGap);
                var slide = new DoubleAnimation(from, to, _animDuration);
                // Quick start and a long ease-out: 20% of the 500 ms accelerates and 80%
                // decelerates.
                slide.AccelerationRatio = 0.2;
                slide.DecelerationRatio = 0.8;
                this.RenderTransform.BeginAnimation(TranslateTransform.XProperty, slide);

            }
            _firstArrange = this.Children.Count == 0;
            selectedIndexChangeDirection = 0;
            return finalSize;
        }

        /// <summary>
        /// Places one container, sets its stacking order and starts skew and scale animations
        /// toward the pose for its side of the selection.
        /// </summary>
        private void ArrangeChild(int itemIndex, UIElement child, Size finalSize)
        {
            // The offset term is subtracted here and added back below, so x ends as CenterPoint.X
            // + itemIndex × ElementWidth × ItemGap. With CenterPoint.X 320 and spacing 80, item 2
            // sits at 480 whatever the selection.
            double x = CenterPoint.X - (_offset.X * ElementWidth * ItemGap) + (itemIndex * (ElementWidth * ItemGap));
            // subtract offset            
            x += _offset.X * ElementWidth * ItemGap;
            // Every item shares the top edge y = 24. Its height fills the viewport less 6 pixels
            // and never drops below 0.
            double y = CenterPoint.Y;
            double width = ElementWidth;
            // account for elevation
            double height = Math.Max(0, ViewportHeight - 6);
            DoubleAnimation skewAnim = null;
            DoubleAnimation scaleXAnim = null;
            DoubleAnimation scaleYAnim = null;

            // Stacking rises toward the selection from both sides, with the selected item on top.
            // With 5 items and SelectedIndex 2 the z-indexes are 0, 1, 5, 2, 1.
            var zIndex = itemIndex;

            // update item skew
            if (itemIndex < SelectedIndex)
            {
                // Left of the selection, items lean by -TiltAngle at 65% width and 80% height.
                // Right of it they lean by +TiltAngle at the same scale. The selected item returns
                // to no skew and full size.
                skewAnim = new DoubleAnimation(-TiltAngle, _animDuration);
                scaleXAnim = new DoubleAnimation(0.65, _animDuration);
                scaleYAnim = new DoubleAnimation(0.8, _animDuration);
            }
            else if (itemIndex == SelectedIndex)
            {
                zIndex = ItemCount;
                skewAnim = new DoubleAnimation(0, _animDuration);
                scaleXAnim = new DoubleAnimation(1.0, _animDuration);
                scaleYAnim = new DoubleAnimation(1.0, _animDuration);
            }
            else
            {
                zIndex = ItemCount - itemIndex;
                skewAnim = new DoubleAnimation(TiltAngle, _animDuration);
                scaleXAnim = new DoubleAnimation(0.65, _animDuration);
                scaleYAnim = new DoubleAnimation(0.8, _animDuration);
            }

            // Arranged in the panel's own coordinates, since the panel's translate supplies the
            // scroll.
            child.Arrange(new Rect(x, y, width, height));

            Panel.SetZIndex(child, zIndex);
            // PrepareTransform rebuilds the group at the item's current pose, so the animations
            // below start from where the item is now.
            var tg = PrepareTransform(itemIndex, child);
            if (tg != null)
            {
                // Skew is child 0 and scale is child 1, the order PrepareTransform builds them in.
                var skewTransform = tg.Children[0] as SkewTransform;
                var scaleTransform = tg.Children[1] as ScaleTransform;

                if (skewTransform != null)
                {
                    // An animation starts only when the pose differs from its target. The
                    // animations set only To, so they run from the current value, and an item
                    // already in pose stays still.
                    if (skewTransform.AngleY != skewAnim.To)
                        skewTransform.BeginAnimation(SkewTransform.AngleYProperty, skewAnim);
                }

                if (scaleTransform != null)
                {
                    if (scaleTransform.ScaleX != scaleXAnim.To)
                        scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);

                    if (scaleTransform.ScaleY != scaleYAnim.To)
                        scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);
                }
            }
        }

        /// <summary>
        /// Replaces the element's RenderTransform with a new skew-then-scale group and returns it.
        /// When a group already exists, its skew and scale values are copied, including any value
        /// an animation is producing at that moment, so a tilt in progress carries on from its
        /// current angle. A newly realized element has no group yet, so it gets the final pose for
        /// its side at once and needs no animation.
        /// </summary>
        private TransformGroup PrepareTransform(int itemIndex, UIElement elt)
        {
            double angleX = 0;
            double angleY = 0;
            double sx = 1;
            double sy = 1;

            
            var existingTransform = elt.RenderTransform as TransformGroup;

            if (existingTransform != null)
            {
                var skewTransform = existingTransform.Children[0] as SkewTransform;
                angleX = skewTransform.AngleX;
                angleY = skewTransform.AngleY;

                var scaleTransform = existingTransform.Children[1] as ScaleTransform;
                sx = scaleTransform.ScaleX;
                sy = scaleTransform.ScaleY;
            }
            else
            {   
                angleX = 0;
                angleY = (itemIndex != SelectedIndex) ? ((itemIndex < SelectedIndex) ? -TiltAngle : TiltAngle) : 0;
                sx = (itemIndex != SelectedIndex) ? 0.65 : 1;
                sy = (itemIndex != SelectedIndex) ? 0.8 : 1;
            }

            var skew = new SkewTransform(angleX, angleY);
            var scale = new ScaleTransform(sx, sy);
            // Skew and scale pivot on the element's center.
            elt.RenderTransformOrigin = new Point(.5, .5);

            // setting the SkewTransform each time. A better way would be to check its # of children and add if needed.
            var tg = new TransformGroup();
            tg.Children.Add(skew);
            tg.Children.Add(scale);
            elt.RenderTransform = tg;
            return tg;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Up and Left select the previous item, Down and Right the next, and the key is marked
            // handled. Other keys pass to the base panel.
            switch (e.Key)
            {
                case Key.Down:
                    LineRight();
                    e.Handled = true;
                    break;
                case Key.Left:
                    LineLeft();
                    e.Handled = true;
                    break;
                case Key.Right:
                    LineRight();
                    e.Handled = true;
                    break;
                case Key.Up:
                    LineLeft();
                    e.Handled = true;
                    break;
                default:
                    base.OnKeyDown(e);
                    break;
            }
        }

        internal enum Direction { Left = -1, Right = 1 }

        /// <summary>
        /// Moves the selection by one item, clamped to 0 and ItemCount - 1. At either end the value
        /// stays the same, so no change callback runs and nothing moves.
        /// </summary>
        void Navigate(Direction direction)
        {
            switch(direction)
            {
                case Direction.Left:
                    SelectedIndex = Math.Max(0, SelectedIndex - 1);
                    break;
                case Direction.Right:
                    SelectedIndex = Math.Min(ItemCount - 1, SelectedIndex + 1);
                    break;
            }
        }

        /// <summary>
        /// Stored in each container's Tag when it is realized and not updated afterwards.
        /// </summary>
        class ItemModel
        {
            public ItemModel(int visualIndex, int itemIndex)
            {
                _visualIndex = visualIndex;
                _itemIndex = itemIndex;
            }

            private int _visualIndex;

            public int VisualIndex
            {
                get { return _visualIndex; }
            }

            private int _itemIndex;

            public int ItemIndex
            {
                get { return _itemIndex; }
            }

        }

        /// <summary>
        /// Gets the range of items that should be in view
        /// </summary>
        private void GetVisibleRange(out int firstVisibleItemIndex, out int lastVisibleItemIndex)
        {
            // With spacing = ElementWidth × ItemGap, the range reaches CenterPoint.X / spacing
            // slots each side of the offset, plus one. With CenterPoint.X 320, spacing 80 and
            // offset 10, first = 10 - 4 - 1 = 5 and last = 10 + 4 + 1 = 15, clamped to 0 and
            // ItemCount - 1. On an empty list last is -1, so measure generates nothing.
            firstVisibleItemIndex = Math.Max(0, (int)Math.Floor((_offset.X - (int)Math.Ceiling(CenterPoint.X/(ElementWidth * ItemGap))) - 1));
            lastVisibleItemIndex = Math.Min(ItemCount - 1, (int)Math.Ceiling(_offset.X + (CenterPoint.X / (ElementWidth * ItemGap)) + 1));
        }

        /// <summary>
        /// Updates the extent and viewport, and fires a ScrollOwner.InvalidateScrollInfo notification
        /// </summary>
        private void UpdateScrollInfo(Size availableSize)
        {
            // Called at the start of both measure and arrange, because extent and viewport depend
            // on the item count and on this size.
            _availableSize = availableSize;
            _extent = CalculateExtent();
            _viewport = CalculateViewport();

            if (this.ScrollOwner != null)
                this.ScrollOwner.InvalidateScrollInfo();
        }

        /// <summary>
        /// Calculate the extent of the horizontal scrolling area
        /// </summary>
        /// <returns></returns>
        private Size CalculateExtent()
        {
            // You only need horizontal scrolling upon extent behind panel width
            var width = (double)ItemCount;
            // The horizontal extent is one unit per item, matching the viewport width of 1 and
            // _offset.X as an item index. Ten items give a scroll range of 0 to 9.
            var height = ElementHeight;
            return new Size(width, height);
        }

        /// <summary>
        /// Calculate the viewport size for the horizontal scrolling area
        /// </summary>
        /// <returns></returns>
        private Size CalculateViewport()
        {
            // One item is in view per scroll unit. The height is the full height given to the
            // panel, which ArrangeChild uses for item height.
            var width = 1.0;
            var height = _availableSize.Height;
            
            return new Size(width, height);
        }

        /// <summary>
        /// Discards all items that are no longer visible or required
        /// </summary>
        /// <param name="minDesiredGenerated"></param>
        /// <param name="maxDesiredGenerated"></param>
        private void CleanUpItems(int minDesiredGenerated, int maxDesiredGenerated)
        {
            UIElementCollection children = this.InternalChildren;
            IItemContainerGenerator generator = this.ItemContainerGenerator;

            if  (children != null && generator != null)
            {
                // Walks from the end so that removing a child does not shift the positions still
                // to be checked. The generator entry and the child are removed together to keep
                // both in step.
                for (var childIndex = children.Count - 1; childIndex >= 0; childIndex--)
                {
                    var position = new GeneratorPosition(childIndex, 0);
                    int itemIndex = generator.IndexFromGeneratorPosition(position);
                    if (itemIndex < minDesiredGenerated || itemIndex > maxDesiredGenerated)
                    {
                        generator.Remove(position, 1);
                        RemoveInternalChildRange(childIndex, 1);
                    }
                }
            }             
        }

        #endregion

        #region IScrollInfo Members

        bool _canHScroll = false;
        public bool CanHorizontallyScroll
        {
            get { return _canHScroll; }
            set { _canHScroll = value; }
        }

        /// <summary>
        /// Vertical scrolling is always off, and the setter ignores requests.
        /// </summary>
        public bool CanVerticallyScroll
        {
            get { return false; }
            set { }
        }

        public double ExtentHeight
        {
            get { return _extent.Height; }
        }

        public double ExtentWidth
        {
            get { return _extent.Width; }
        }

        public double HorizontalOffset
        {
            get { return _offset.X; }
        }

        /// <summary>
        /// Every line, page and wheel call steps exactly one item. Down and right go forward; up
        /// and left go back.
        /// </summary>
        public void LineDown()
        {
            // On keyboard up/down arrow key next item
            Navigate(Direction.Right);
        }

        public void LineLeft()
        {
            // On keyboard left arrow key previous item
           Navigate(Direction.Left);
        }

        public void LineRight()
        {
            // On keyboard right arrow key next item
            Navigate(Direction.Right);
        }

        public void LineUp()
        {
            // On keyboard up/down arrow key previous item
            Navigate(Direction.Left);
        }

        /// <summary>
        /// Returns an empty rectangle and leaves the selection alone, so focus moving to a
        /// container does not scroll the panel.
        /// </summary>
        public Rect MakeVisible(System.Windows.Media.Visual visual, Rect rectangle)
        {
            // On keyboard focus change
            return new Rect();
        }

        public void MouseWheelDown()
        {
            // on mouse scroll wheel change to next item
            Navigate(Direction.Right);
        }

        public void MouseWheelLeft()
        {
            // on mouse scroll wheel left change to previous item
            Navigate(Direction.Left);
        }

        public void MouseWheelRight()
        {
            // on mouse scroll wheel right change to next item
            Navigate(Direction.Right);
        }

        public void MouseWheelUp()
        {
            // on mouse scroll wheel up change to previous item
            Navigate(Direction.Left);
        }

        public void PageDown()
        {
            // page down is to next item
            Navigate(Direction.Right);
        }

        public void PageLeft()
        {
            // page left is to previous item
            Navigate(Direction.Left);
        }

        public void PageRight()
        {
            // page right is to next item
            Navigate(Direction.Right);
        }

        public void PageUp()
        {
            // page up is to previous item
            Navigate(Direction.Left);
        }

        ScrollViewer _scrollOwner;
        public ScrollViewer ScrollOwner
        {
            get { return _scrollOwner; }
            set { _scrollOwner = value; }
        }

        /// <summary>
        /// Turns scroll-viewer requests into a selection: the offset is floored and clamped, then
        /// SelectedIndex is set. Its change handler calls back here with the flag set, and that
        /// call stores the offset.
        /// </summary>
        public void SetHorizontalOffset(double offset)
        {
            // controlled by selected index
            if (selectedIndexChanging)
            {
                _offset.X = offset;
                return;
            }

            // otherwise determine which item is closest to center

            // this value is a representation of the render position of the first item index, not the index property
            var nextOffset = (int)Math.Floor(offset);

            // For example, 3.7 becomes 3 and -0.5 becomes 0. On an empty list the bound is 0, and
            // the change handler ignores index 0.
            var nextMax = HasItems ? ItemCount - 1 : 0;

            // force boundaries
            if (nextOffset < 0)
                nextOffset = 0;

            if (nextOffset > nextMax)
                nextOffset = nextMax;

            SelectedIndex = nextOffset;
        }

        public void SetVerticalOffset(double offset)
        {
            // not allowing vertical scrolling
        }

        /// <summary>
        /// Stays 0, since only _offset.X is ever written.
        /// </summary>
        public double VerticalOffset
        {
            get { return _offset.Y; }
        }

        public double ViewportHeight
        {
            get { return _viewport.Height; }
        }

        public double ViewportWidth
        {
            get { return _viewport.Width; }
        }

        #endregion

    }
}
