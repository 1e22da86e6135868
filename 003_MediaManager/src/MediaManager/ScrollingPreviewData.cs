/*
 * Tracks the scroll position of an items control and which items are visible, raising
 * PropertyChanged so bindings can show a scrolling preview. UpdateScrollingValues copies a scroll
 * bar's value, viewport size and range into Offset, Viewport and Extent. UpdateItem then reads
 * Offset and Viewport, so it has to be called after UpdateScrollingValues. When the panel
 * virtualizes, the visible range is worked out from those two values as item indices. Otherwise
 * each generated container is mapped into the enclosing ScrollContentPresenter and tested against
 * its bounds.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MediaManager
{
    /// <summary>
    /// ScrollingPreviewData
    /// </summary>
    public class ScrollingPreviewData : INotifyPropertyChanged
    {
        #region Public Properties
        /// <summary>
        /// Offset
        /// </summary>
        public double Offset { get { return _offset; } internal set { _offset = value; OnPropertyChanged("Offset"); } }
        /// <summary>
        /// Viewport
        /// </summary>
        public double Viewport { get { return _viewport; } internal set { _viewport = value; OnPropertyChanged("Viewport"); } }
        /// <summary>
        /// Extent
        /// </summary>
        public double Extent { get { return _extent; } internal set { _extent = value; OnPropertyChanged("Extent"); } }
        /// <summary>
        /// The first visible item.
        /// </summary>
        public object FirstItem
        {
            get { return _firstItem; }
            // Raises PropertyChanged on every assignment, even when the same item is assigned
            // again.
            private set { _firstItem = value; OnPropertyChanged("FirstItem"); }
        }
        /// <summary>
        /// Unlike the other properties, this one raises PropertyChanged only when the reference
        /// changes. It is set only in the virtualizing path, so it keeps its last value when
        /// virtualization is off.
        /// </summary>
        public object ClosestItem
        {
            get { return _closestItem; }
            private set
            {
                if (_closestItem != value)
                {
                    _closestItem = value;
                    OnPropertyChanged("ClosestItem");
                }
            }
        }
        /// <summary>
        /// The last visible item
        /// </summary>
        public object LastItem
        {
            get { return _lastItem; }
            private set { _lastItem = value; OnPropertyChanged("LastItem"); }
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Each setter raises its own notification, so one call fires three PropertyChanged events.
        /// </summary>
        internal void UpdateScrollingValues(ScrollBar scrollBar)
        {
            Offset = scrollBar.Value;
            Viewport = scrollBar.ViewportSize;
            Extent = scrollBar.Maximum - scrollBar.Minimum;
        }

        /// <summary>
        /// Every property stays unchanged when itemsControl is null or has no items. The vertical
        /// flag picks the axis, but only in the non-virtualizing path.
        /// </summary>
        internal void UpdateItem(ItemsControl itemsControl, bool vertical)
        {
            if (itemsControl != null)
            {
                var count = itemsControl.Items.Count;
                if (count > 0)
                {
                    // Get the first and last visible item
                    if (VirtualizingStackPanel.GetIsVirtualizing(itemsControl))
                    {
                        // Example: Offset 10.7 and Viewport 5.2 truncate to sIndex 10 and eIndex
                        // 10 + 5 - 1 = 14, so items 10 to 14 count as visible.
                        int sIndex = (int)Offset;
                        int eIndex = (int)Offset + (int)Viewport - 1;
                        // ClosestItem is updated only when the source collection is this library
                        // list type. Any other source leaves ClosestItem as it was.
                        var itemList = itemsControl.Items.SourceCollection as PVControlPointManagedLibrary.PVMediaItemListM;
                        if (itemList != null)
                        {
                            // Passes the middle index. With 10 and 14, that is 10 + 4 / 2 = 12.
                            ClosestItem = itemList.FindClosestLoadedItemToIndex(sIndex + (eIndex - sIndex) / 2);
                        }

                        // An index outside 0..count-1 sets the item to null instead of indexing
                        // out of range. This happens, for example, when eIndex runs past the last
                        // item at the end of the list.
                        if (sIndex >= 0 && sIndex < count)
                        {
                            FirstItem = itemsControl.Items[sIndex];
                        }
                        else
                        {
                            FirstItem = null;
                        }
                        if (eIndex >= 0 && eIndex < count)
                        {
                            LastItem = itemsControl.Items[eIndex];
                        }
                        else
                        {
                            LastItem = null;
                        }
                    }
                    else
                    {

                        // sp is found once, from the first realized container, and then reused.
                        // visible flips to true at the first item whose leading edge lies at or
                        // past the presenter's origin.
                        ScrollContentPresenter sp = null;
                        bool visible = false;
                        int lastIndex = -1;
                        object firstObj = null;
                        object lastObj = null;
                        for (int i = 0; i < count; i++)
                        {
                            // ContainerFromIndex yields null for items that have no generated
                            // container, and those items are skipped.
                            var c = itemsControl.ItemContainerGenerator.ContainerFromIndex(i) as UIElement;
                            if (c != null)
                            {
                                if (sp == null)
                                {
                                    sp = FindParent<ScrollContentPresenter>(c);
                                    if (sp == null)
                                    {
                                        // Without an enclosing ScrollContentPresenter there is no
                                        // viewport to measure against. FirstItem and LastItem then
                                        // keep their previous values.
                                        return; // Nothing to do..
                                    }
                                }
                                var transform = c.TransformToAncestor(sp);
                                // Until a first item is found, the container's top-left corner is
                                // tested. After that, its bottom-right corner is tested, so an
                                // item counts as visible while its far edge is still inside the
                                // presenter.
                                var p = transform.Transform(!visible ? new System.Windows.Point(0, 0) : new System.Windows.Point(c.RenderSize.Width, c.RenderSize.Height));
                                if (!visible)
                                {
                                    // Example: a container at Y = -12 sticks out above the top and
                                    // is skipped. The next one, at Y = 20, becomes the first item.
                                    if ((vertical ? p.Y : p.X) >= 0)
                                    {
                                        firstObj = itemsControl.Items[i];
                                        lastIndex = i;
                                        visible = true;
                                    }
                                }
                                else
                                {
                                    // The loop does not stop at the first item past the edge.
                                    // lastIndex ends as the highest index whose far edge is less
                                    // than the presenter's height or width.
                                    if ((vertical ? p.Y : p.X) < (vertical ? sp.ActualHeight : sp.ActualWidth))
                                    {
                                        lastIndex = i;
                                    }
                                }
                            }
                        }

                        // lastIndex stays -1 only when no container was visible, and LastItem then
                        // becomes null. If just one item is visible, it is both first and last.
                        if (lastIndex >= 0)
                        {
                            lastObj = itemsControl.Items[lastIndex];
                        }

                        FirstItem = firstObj;
                        LastItem = lastObj;

                    }
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Starts from v's parent, so v itself is never returned. Returns null when no ancestor is
        /// of type T.
        /// </summary>
        private static T FindParent<T>(System.Windows.Media.Visual v) where T : System.Windows.Media.Visual
        {
            v = System.Windows.Media.VisualTreeHelper.GetParent(v) as System.Windows.Media.Visual;
            while (v != null)
            {
                var parent = v as T;
                if (parent != null)
                {
                    return parent;
                }
                v = System.Windows.Media.VisualTreeHelper.GetParent(v) as System.Windows.Media.Visual;
            }
            return null;
        }
        #endregion

        #region INPC

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copies the handler to a local first, so a handler removed between the null check and
            // the call can't cause a null invocation.
            var pc = PropertyChanged;
            if (pc != null)
            {
                pc(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        private double _offset;
        private double _viewport;
        private double _extent;

        private object _firstItem;
        private object _lastItem;
        private object _closestItem;
    }
}
