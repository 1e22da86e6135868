/*
 * A ListBox that takes over left-button handling in the preview phase to manage selection itself,
 * capture the mouse and start a copy drag of the selected media items. Mouse-down records the drag
 * origin, updates selection by modifier keys and, if capture succeeds, keeps the clicked container
 * in Tag. Mouse-up reads Tag back to settle a plain click and focus the item. While captured,
 * mouse-move starts a drag once the pointer passes the system drag distance. GetListOfItems
 * returns loaded items from the selected index onward.
 */
namespace MediaManager.Controls
{
    using System;
    using System.Collections;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using PVControlPointManagedLibrary;
    using Util;

    class ThumbnailListBox : ListBox, IMediaListProvider
    {
        /// <summary>
        /// Window-relative position of the last press; (-1, -1) until the first one.
        /// </summary>
        Point m_dragStartPoint = new Point(-1, -1);
        /// <summary>
        /// Anchor for Shift range selection, set only by a plain click on an unselected item; -1
        /// means no anchor and is treated as index 0.
        /// </summary>
        int m_baseSelectionIndex = -1;

        public ThumbnailListBox()
        {
        }

        // Must handle events PreviewLeftMouse... so that we can get the events (including captured)
        // before the child ListBoxItem.
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Recorded before any early return, so every press resets the drag origin.
            m_dragStartPoint = e.GetPosition(null);

            ListBoxItem lbi = (e.OriginalSource as UIElement).FindAncestor<ListBoxItem>();
            if (lbi == null)
            {
                return;
            }
            // Cleared so mouse-up cannot act on a container from an earlier press when this press
            // ends early or capture fails.
            this.Tag = null;
            // Double-clicks return unhandled, so the item still receives them.
            if (e.ClickCount > 1)
            {
                return;
            }
            PVMediaItemM item = lbi.DataContext as PVMediaItemM;
            // The loading placeholder is swallowed, so it can never be selected or dragged.
            if (item == PVMediaServerM.LoadingItem)
            {
                e.Handled = true;
                return;
            }

            if (SelectionMode == SelectionMode.Single)
            {
                lbi.IsSelected = true;
            }
            else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                int newIndex = ItemContainerGenerator.IndexFromContainer(lbi);
                int baseIndex = m_baseSelectionIndex;
                double oldScrollOffset = -1;

                if (baseIndex < 0)
                {
                    baseIndex = 0;
                }

                SelectedItems.Clear();
                // The loop walks from the anchor toward the clicked index in either direction;
                // anchor 5, click 2 gives delta -1 and visits 5, 4, 3, 2.
                int delta = ((baseIndex <= newIndex) ? 1 : -1);
                for (int i = baseIndex; ((delta == 1 && (i <= newIndex)) || (delta == -1 && i >= newIndex)); i += delta)
                {
                    ListBoxItem lbiSearch = (ListBoxItem)ItemContainerGenerator.ContainerFromIndex(i);
                    if (lbiSearch == null)
                    {
                        ScrollViewer sv = this.FindChild<ScrollViewer>();
                        if (sv != null)
                        {
                            if (oldScrollOffset == -1)
                            {
                                oldScrollOffset = sv.VerticalOffset;
                            }
                            // Items per row come from viewport width over the clicked item's
                            // width, treating the vertical offset as a row count; width 600 and
                            // item width 150 give 4 per row, so index 9 scrolls to row 2.
                            // UpdateLayout makes the container exist before it is looked up again.
                            int NumItemsPerRow = (int)(sv.ViewportWidth / lbi.ActualWidth);
                            sv.ScrollToVerticalOffset(i / NumItemsPerRow);
                            UpdateLayout();
                            lbiSearch = (ListBoxItem)ItemContainerGenerator.ContainerFromIndex(i);
                        }
                    }

                    // An item that still has no container is selected through the list.
                    if (lbiSearch != null)
                        lbiSearch.IsSelected = true;
                    else
                        SelectedItems.Add(Items[i]);
                }

                // Restores the original scroll position, but only if the loop had to scroll.
                if (oldScrollOffset != -1)
                {
                    ScrollViewer sv = this.FindChild<ScrollViewer>();
                    if (sv != null)
                    {
                        sv.ScrollToVerticalOffset(oldScrollOffset);
                    }
                }
                e.Handled = true;
            }
            else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                lbi.IsSelected = true;
                e.Handled = true;
            }
            else
            {
                // A plain click on an already selected item keeps the whole selection so it can be
                // dragged; mouse-up narrows it to that item if no drag starts.
                if (!lbi.IsSelected)
                {
                    SelectedItems.Clear();
                    m_baseSelectionIndex = ItemContainerGenerator.IndexFromContainer(lbi);
                    lbi.IsSelected = true;
                }
            }

            // Capture sends later moves and the release to this control; Tag carries the clicked
            // container to OnPreviewMouseLeftButtonUp.
            if (CaptureMouse())
            {
                e.Handled = true;
                Tag = lbi;
            }
        }

        /// <summary>
        /// Expects the template's first child to hold the ScrollViewer, with offsets in item units.
        /// If index is off screen it is brought to the top when above, or to the last visible line
        /// when below: offset 10, viewport 5 and index 17 scroll to 13.
        /// </summary>
        void ScrollIndexIntoView(int index)
        {
            DependencyObject border = VisualTreeHelper.GetChild(this, 0);
            ScrollViewer sv = VisualTreeHelper.GetChild(border, 0) as ScrollViewer;
            if (index >= sv.VerticalOffset && index < (sv.VerticalOffset + sv.ViewportHeight))
            {
                // It's still in view, scroll into view as a whole and return...
                ScrollIntoView(SelectedItem);
                return;
            }

            bool bScrollUp = ((sv.VerticalOffset - index) > 0);
            if (bScrollUp)
            {
                sv.ScrollToVerticalOffset(Math.Min(sv.ScrollableHeight, index));
            }
            else
            {
                sv.ScrollToVerticalOffset(Math.Min(sv.ScrollableHeight, index - sv.ViewportHeight + 1));
            }
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Tag is non-null only when the matching press captured the mouse.
            ListBoxItem lbi = (ListBoxItem)Tag;
            Tag = null;
            if (lbi == null || !IsMouseCaptured)
            {
                return;
            }
            e.Handled = true;
            ReleaseMouseCapture();
            // Without modifiers, the deferred single selection from mouse-down is applied here.
            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift) &&
                !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
            {
                SelectedItems.Clear();
                lbi.IsSelected = true;
                SelectedIndex = ItemContainerGenerator.IndexFromContainer(lbi);
            }
            if (!lbi.IsKeyboardFocused)
            {
                lbi.Focus();
            }
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            if (!IsMouseCaptured)
            {
                return;
            }
            e.Handled = true;
            // Possibly drag...
            Point mousePos = e.GetPosition(null);
            Vector diff = m_dragStartPoint - mousePos;

            // A drag starts only while the button is still held and the pointer has passed the
            // system threshold on either axis.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    if (SelectedItems.Count > 0)
                    {
                        InitializeDragAndDrop(SelectedItems);
                    }
                }
            }
        }

        void InitializeDragAndDrop(IList iList)
        {
            PVMediaItemListM itemList = new PVMediaItemListM();
            foreach (PVMediaItemM item in iList)
            {
                itemList.Add(item);
            }
            
            // Drop targets read the items under this format name.
            DataObject data = new DataObject("PVMediaItemList", itemList);

            DragDrop.DoDragDrop(this, data, DragDropEffects.Copy);
        }

        #region IMediaListProvider Members

        /// <summary>
        /// Returns at most maxNumItems items starting at SelectedIndex, stopping early at the first
        /// loading placeholder; with SelectedIndex 3 and max 2 it yields items 3 and 4. Returns
        /// null when nothing is selected or ItemsSource is not a lazy list.
        /// </summary>
        public PVMediaItemListM GetListOfItems(uint maxNumItems)
        {
            if (SelectedIndex == -1)
            {
                return null;
            }
            PVLazyLoadedMediaItemListM lazyList = ItemsSource as PVLazyLoadedMediaItemListM;
            if (lazyList == null)
            {
                return null;
            }
            PVMediaItemListM list = new PVMediaItemListM();
            for (int i = SelectedIndex; i < lazyList.Count && list.Count < maxNumItems; ++i)
            {
                if (lazyList.GetItem(i) == PVMediaServerM.LoadingItem)
                {
                    break;
                }
                list.Add(lazyList[i]);
            }
            return list;
        }

        #endregion
    }
}
