/*
 * Shows the play queue of the renderer given as DataContext and lets the user reorder, delete,
 * clear, play and drag items in, pushing every change to the renderer rather than to the list. The
 * list is disabled between the renderer's queue-update-starting and queue-updates-processed
 * events, which arrive on other threads and are marshalled through the Dispatcher. Drag state is
 * shared across handlers: GetDropInfo computes m_dropIndex and m_targetItem on drag enter and
 * over, and queue_Drop consumes them; m_dragging tells a reorder from this list apart from items
 * dragged in from elsewhere. Copy and transfer to other renderers go through a context menu
 * rebuilt on each opening, and bubbling routed events hand saving, transfer and preview to the
 * host. The adorner draws the insertion line, and the two converters and the template selector
 * serve the item template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Data;
using System.Diagnostics;
using PVControlPointManagedLibrary;
using Util;
using System.Media;
using System.Collections;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.Collections.ObjectModel;
using MethodInvoker = System.Windows.Forms.MethodInvoker;

namespace MediaManager.Controls
{
    /// <summary>
    /// Interaction logic for RendererQueueControl.xaml
    /// </summary>
    public partial class RendererQueueControl : UserControl
    {
        /// <summary>
        /// Line drawn over m_targetItem during a drag; added in PreviewDragEnter, and RemoveAdorner
        /// takes it off through m_targetItem's adorner layer and sets it back to null.
        /// </summary>
        private ListBoxItemDropAdorner		m_adorner = null;
        /// <summary>
        /// Renderer taken from DataContext and subscribed to for queue events; null when
        /// DataContext is not a PVMediaRendererM, in which case most handlers do nothing.
        /// </summary>
        private PVMediaRendererM            m_currentRenderer;
        /// <summary>
        /// Drop target state written by GetDropInfo: the container under the pointer (or the last
        /// one), whether the pointer is over its top half, and the insertion index, which is -1
        /// when the data cannot be dropped.
        /// </summary>
        private ListBoxItem					m_targetItem;
        private bool						m_isInFirstHalfOfItem;
        private int							m_dropIndex;
        /// <summary>
        /// Position at mouse-down, compared in MouseMove against the system drag thresholds to
        /// decide when a drag begins.
        /// </summary>
        private Point						m_dragStartPoint;
        /// <summary>
        /// True only while DoDragDrop runs from this list; DoDragDrop blocks until the drop ends,
        /// so queue_Drop sees true exactly for drags that started here.
        /// </summary>
        private bool						m_dragging;
        /// <summary>
        /// When not null, begun in queue_Drop just before new items are added.
        /// </summary>
        private Storyboard					m_runningStoryboard = null;

        /// <summary>
        /// Renderers offered as targets in the copy and transfer submenus; read only when the
        /// context menu opens.
        /// </summary>
        private ObservableCollection<PVMediaRendererM> m_rendererList = new ObservableCollection<PVMediaRendererM>();

        #region Routed Events

        /// <summary>
        /// SaveQueueAsPlaylist is raised with this control as source; TransferQueue and
        /// NewQueueAtRenderer use the target renderer as source, so handlers read it from e.Source.
        /// </summary>
        public static readonly RoutedEvent SaveQueueAsPlaylistEvent = EventManager.RegisterRoutedEvent("SaveQueueAsPlaylist", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RendererQueueControl));
        public event RoutedEventHandler SaveQueueAsPlaylist
        {
            add { AddHandler(SaveQueueAsPlaylistEvent, value); }
            remove { RemoveHandler(SaveQueueAsPlaylistEvent, value); }
        }
        public static readonly RoutedEvent TransferQueueEvent = EventManager.RegisterRoutedEvent("TransferQueue", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RendererQueueControl));
        public event RoutedEventHandler TransferQueue
        {
            add { AddHandler(TransferQueueEvent, value); }
            remove { RemoveHandler(TransferQueueEvent, value); }
        }
        public static readonly RoutedEvent NewQueueAtRendererEvent = EventManager.RegisterRoutedEvent("NewQueueAtRenderer", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RendererQueueControl));
        public event RoutedEventHandler NewQueueAtRenderer
        {
            add { AddHandler(NewQueueAtRendererEvent, value); }
            remove { RemoveHandler(NewQueueAtRendererEvent, value); }
        }
        /// <summary>
        /// Raised on double click instead of playing when the PreviewOnDoubleClick setting is on.
        /// </summary>
        public static readonly RoutedEvent MediaItemDoubleClickedEvent = EventManager.RegisterRoutedEvent("MediaItemDoubleClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RendererQueueControl));
        public event RoutedEventHandler MediaItemDoubleClicked
        {
            add { AddHandler(MediaItemDoubleClickedEvent, value); }
            remove { RemoveHandler(MediaItemDoubleClickedEvent, value); }
        }
        
        #endregion
        public RendererQueueControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets a value indicating whether [copy and transfer enabled].
        /// </summary>
        /// <value><c>true</c> if [copy and transfer enabled]; otherwise, <c>false</c>.</value>
        public bool CopyAndTransferEnabled
        {
            // Needs a current renderer with a queue and at least one other renderer to copy to;
            // with a single renderer the control point lists Count() is 1 and this is false.
            get { return m_currentRenderer != null && m_currentRenderer.HasQueue && PVControlPointM.GetInstance().GetRendererList().Count() > 1; }
        }

        /// <summary>
        /// Sets the renderer list.
        /// Used to enumerate renderers to transfer/copy queue to in the rightclick
        /// context menu.
        /// </summary>
        /// <value>The renderer list.</value>
        public ObservableCollection<PVMediaRendererM> RendererList
        {
            // Replaces the whole collection; the new one takes effect the next time the context
            // menu opens.
            set { m_rendererList = value; }
        }

        /// <summary>
        /// Called when [data context changed].
        /// Here is where we create an observer to watch for queue updates
        /// coming back from the renderer.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reassigning the same renderer keeps the existing subscription, so no second handler
            // is attached.
            if (e.NewValue != m_currentRenderer)
            {
                if (m_currentRenderer != null)
                {
                    // Unsubscribing stops the old renderer's events from toggling this list;
                    // re-enabling matters because a processed event from it will no longer arrive
                    // to undo a disable.
                    m_currentRenderer.MediaRendererEvent -= new MediaRendererEventHandler(Renderer_MediaRendererEvent);
                    playQueueListbox.IsEnabled = true; // in case the user is switching renderers in the middle of loading
                }

                m_currentRenderer = e.NewValue as PVMediaRendererM;

                if (m_currentRenderer != null)
                {
                    m_currentRenderer.MediaRendererEvent += new MediaRendererEventHandler(Renderer_MediaRendererEvent);
                }
            }
        }

        /// <summary>
        /// Example: with index 3 selected, MoveItemInQueue(3, 2) puts the item before the one at 2,
        /// and the selection follows to index 2.
        /// </summary>
        private void moveQueueItemUpButton_Click(object sender, RoutedEventArgs e)
        {
            // With no selection (-1) or the first item selected there is nowhere to move up to.
            if (m_currentRenderer != null && playQueueListbox.SelectedIndex > 0)
            {
                int fromIndex = playQueueListbox.SelectedIndex;
                m_currentRenderer.MoveItemInQueue(fromIndex, fromIndex - 1);
                playQueueListbox.SelectedIndex = fromIndex - 1;
            }
        }

        private void moveQueueItemDownButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_currentRenderer != null)
            {
                int fromIndex = playQueueListbox.SelectedIndex;
                // The item is put before the one at the target index, so one place down is two on.
                m_currentRenderer.MoveItemInQueue(fromIndex, fromIndex + 2);
                // Example: from index 2, MoveItemInQueue(2, 4) places the item before the old
                // index 4, which leaves it at 3 once it is taken out of 2; the selection follows
                // to 3.
                playQueueListbox.SelectedIndex = fromIndex + 1;
            }
        }

        private void deleteQueueItemButton_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedItems();
        }

        /// <summary>
        /// Walks from the last index down so that deleting index i only shifts items already
        /// visited; with 1 and 3 selected, 3 is deleted first, then 1. Items without a generated
        /// container come back null and are skipped.
        /// </summary>
        private void DeleteSelectedItems()
        {
            if (m_currentRenderer != null && playQueueListbox.SelectedItems.Count > 0)
            {
                for (int i = playQueueListbox.Items.Count-1; i>=0; i--)
                {
                    ListBoxItem item = (ListBoxItem)playQueueListbox.ItemContainerGenerator.ContainerFromIndex(i);
                    if (item != null && item.IsSelected)
                    {
                        m_currentRenderer.DeleteItemFromQueue(i);
                    }
                }
            }

        }

        private void clearQueueButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_currentRenderer != null)
                m_currentRenderer.ClearQueue();
        }

        /// <summary>
        /// Publishes the selected media item to the application controller when the application
        /// provides one; clearing the selection leaves CurrentItem as it was.
        /// </summary>
        private void playQueueListbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (playQueueListbox.SelectedItem != null)
            {
                if (Application.Current is IMMAppController)
                {
                    (Application.Current as IMMAppController).Controller.CurrentItem = (PVMediaItemM)playQueueListbox.SelectedItem;
                }
            }
        }

        private void saveAsPlaylist_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(SaveQueueAsPlaylistEvent,this));
        }

        /// <summary>
        /// The Delete key removes the selection just as the delete button does.
        /// </summary>
        private void playQueueListbox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Delete:
                    DeleteSelectedItems();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles both a reorder from this list and items dragged in from elsewhere; m_dropIndex
        /// must already be set by GetDropInfo or queueDropTarget_Drop. Data in any other format is
        /// neither used nor marked handled.
        /// </summary>
        private void queue_Drop(object sender, DragEventArgs e)
        {
            RemoveAdorner();

            if (e.Data.GetDataPresent("PVMediaItemList"))
            {
                e.Handled = true;

                // Dropping just after the item itself leaves it in place, so that case is skipped:
                // item 2 dropped on the lower half of item 2 gives m_dropIndex 3 and no move.
                if (m_dragging)
                {
                    // This drop was a reordering operation
                    if (m_currentRenderer != null && playQueueListbox.SelectedIndex != m_dropIndex - 1)
                        m_currentRenderer.MoveItemInQueue(playQueueListbox.SelectedIndex, m_dropIndex);

                }
                else
                {
                    // This drop was for adding new items to the queue
                    PVMediaItemListM items = e.Data.GetData("PVMediaItemList") as PVMediaItemListM;
                    // Rejects the drop when the renderer does not support the controller's current
                    // media type, or when a single item cannot be played; lists of several items
                    // are not checked one by one.
                    if (items != null && items.Count > 0)
                    {
                        if (m_currentRenderer != null)
                        {
                            MMAppController controller = (Application.Current as IMMAppController).Controller;

                            if (!m_currentRenderer.IsMediaTypeSupported(controller.CurrentMediaType)
                                || (items.Count == 1 && !m_currentRenderer.CanPlayItem(items.GetItem(0))) )
                            {
                                MessageBox.Show(Locale.UIStrings.CannotPlayItem,
                                    Themes.ApplicationThemes.ProgramTitle);
                            }
                            else
                            {
                                // if there's a drop animation, there will be a storyboard that needs to be started
                                if (m_runningStoryboard != null)
                                    m_runningStoryboard.Begin();

                                m_currentRenderer.AddItemsToQueue(items, m_dropIndex, false);
                                // got async event; removed first, so a renderer already
                                // subscribed (OnDataContextChanged) keeps a single handler
                                m_currentRenderer.MediaRendererEvent
                                    -= new MediaRendererEventHandler(Renderer_MediaRendererEvent);
                                m_currentRenderer.MediaRendererEvent
                                    += new MediaRendererEventHandler(Renderer_MediaRendererEvent);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs on whatever thread the renderer raises its events on; list state is changed through
        /// the Dispatcher because WPF elements may only be touched on their own thread. BeginInvoke
        /// queues the change without waiting.
        /// </summary>
        private void Renderer_MediaRendererEvent(PVControlPointManagedLibrary.PVMediaRendererM Renderer, PVMediaRendererEventM ev)
        {
            switch (ev.EventType)
            {
                case MEDIA_RENDERER_M_EVENT.QUEUE_UPDATES_PROCESSED:
                    Dispatcher.BeginInvoke( new MethodInvoker(delegate()
                    {
                        playQueueListbox.IsEnabled = true;
                    }));
                    break;
                // The list stays disabled while the renderer rewrites its queue, so indices the
                // user acts on match the renderer's queue. QUEUE_UPDATES_PROCESSED
                // re-enables it.
                case MEDIA_RENDERER_M_EVENT.QUEUE_UPDATES_STARTING:
                    Dispatcher.BeginInvoke(new MethodInvoker(delegate()
                    {
                        playQueueListbox.IsEnabled = false;
                    }));
                    break;
                case MEDIA_RENDERER_M_EVENT.QUEUE_UPDATES_COMPLETE:
                    Dispatcher.Invoke(new MethodInvoker(delegate()
                    {
                    }));
                    break;
                case MEDIA_RENDERER_M_EVENT.CURRENT_ITEM_CHANGED:
                    Dispatcher.Invoke(new MethodInvoker(delegate()
                    {
                    }));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Drag left the list, so the insertion line is taken away; a later drop elsewhere finds
        /// m_adorner null.
        /// </summary>
        private void queue_PreviewDragLeave(object sender, DragEventArgs e)
		{
			RemoveAdorner();
			e.Handled = true;
		}

		/// <summary>
		/// Idempotent: after the first call m_adorner is null, so a drop following a drag leave
		/// does nothing here.
		/// </summary>
		private void RemoveAdorner()
		{
			if (m_adorner != null)
			{
				AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(m_targetItem);
				if (adornerLayer != null)
				{
					adornerLayer.Remove(m_adorner);
				}

				m_adorner = null;
			}
		}

		/// <summary>
		/// Expands the collapsed expander so that the list becomes visible as a drop target. No
		/// adorner is added when the list is empty or the data cannot be dropped, since
		/// m_targetItem is then null.
		/// </summary>
		private void queue_PreviewDragEnter(object sender, DragEventArgs e)
		{
            if (!queueExpander.IsExpanded)
                queueExpander.IsExpanded = true;

			GetDropInfo(e);

			if (m_targetItem != null)
			{
				AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(m_targetItem);
				if (adornerLayer != null)
				{
					m_adorner = new ListBoxItemDropAdorner(m_targetItem);
					adornerLayer.Add(m_adorner);
				}
			}

			e.Handled = true;
		}

		/// <summary>
		/// Recomputes the target on each move and redraws the line; InvalidateVisual makes OnRender
		/// run again so the line jumps between the item's top and bottom edge.
		/// </summary>
		private void queue_PreviewDragOver(object sender, DragEventArgs e)
		{
            GetDropInfo(e);

			if (m_adorner != null)
			{
				m_adorner.IsInFirstHalf = m_isInFirstHalfOfItem;
				m_adorner.InvalidateVisual();
			}

			e.Handled = true;
		}

        /// <summary>
        /// True only for a PVMediaItemListM under the "PVMediaItemList" format while a renderer is
        /// set; called by every drag handler, including Drop.
        /// </summary>
        private bool CanDraggedDataBeDropped(DragEventArgs e)
        {
            bool bCanDrop = false;

            if (e.Data.GetDataPresent("PVMediaItemList"))
            {
                PVMediaItemListM items = e.Data.GetData("PVMediaItemList") as PVMediaItemListM;

                if (items != null && m_currentRenderer != null)
                {
                    bCanDrop = true;

                    // Prevent attempts to load content into the offline local renderer
                    if (m_currentRenderer.IsLocal && m_currentRenderer.IsRalvizaRenderer && m_currentRenderer.IsOffline)
                    {
                        // The renderer process is started minimized and the drop is refused; once
                        // the renderer comes online a later drag is accepted.
                        MainWindow.LaunchRendererProc(ProcessWindowStyle.Minimized);
                        // not ready yet, user can try again
                        bCanDrop = false;
                    }
                }
            }

            return bCanDrop;
        }

		/// <summary>
		/// Example: with 5 items and the pointer at Y 30 over item 2, which is 40 tall, the pointer
		/// is in the lower half, so m_dropIndex is 3. Over empty space below the items there is no
		/// container, so the last item is targeted and m_dropIndex is 5 (append). An empty list
		/// gives 0 with no target.
		/// </summary>
		private void GetDropInfo(DragEventArgs e)
		{
			int numItems = playQueueListbox.Items.Count;

            if (CanDraggedDataBeDropped(e))
            {
                if (numItems > 0)
                {
                    m_targetItem = playQueueListbox.ContainerFromElement((DependencyObject)e.OriginalSource) as ListBoxItem;

                    if (m_targetItem != null)
                    {
                        Point itemPoint = e.GetPosition(m_targetItem);
                        m_isInFirstHalfOfItem = itemPoint.Y < (m_targetItem.ActualHeight / 2);
                        m_dropIndex = playQueueListbox.ItemContainerGenerator.IndexFromContainer(m_targetItem);

                        if (m_isInFirstHalfOfItem == false)
                        {
                            m_dropIndex++;
                        }
                    }
                    else
                    {
                        m_targetItem = playQueueListbox.ItemContainerGenerator.ContainerFromIndex(numItems - 1) as ListBoxItem;
                        m_isInFirstHalfOfItem = false;
                        m_dropIndex = numItems;
                    }
                }
                else
                {
                    m_targetItem = null;
                    m_dropIndex = 0;
                }
            }
            else
            {
                m_targetItem = null;
                m_dropIndex = -1; // People will not be able to drop the item.
                e.Effects = DragDropEffects.None;
            }
		}

        /// <summary>
        /// Double clicks pass through untouched for MouseDoubleClick. Tag is cleared so that
        /// MouseUp acts only on the item pressed in this press.
        /// </summary>
        private void playQueueListbox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount > 1)
                return;

            m_dragStartPoint = e.GetPosition(null);
            playQueueListbox.Tag = null;

            ListBoxItem item = VisualTreeHelperExtensions.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item == null)
            {
                return;
            }

            // Pressing an already selected item captures the mouse and handles the event, so the
            // ListBox does not collapse a multiple selection before a drag of all of it can start;
            // MouseUp then applies the click through Tag.
            if (item.IsSelected)
            {
                if (playQueueListbox.CaptureMouse())
                {
                    e.Handled = true;
                    playQueueListbox.Tag = item;
                }
            }
            else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
            	int index = playQueueListbox.ItemContainerGenerator.IndexFromContainer(item);
            	
            	// If I don't force an item to be selected, if someone selects multiple items and then Shift+clicks on just
            	// one other item, it would just select the Shift+clicked item before doing the multiple selection.
            	// We want to make sure that the Shift+click affects the last selected item as well.
            	int lastSelectedIndex = index;
				if (playQueueListbox.SelectedItem != null)
				{
					var lastSelectedContainer = (ListBoxItem)playQueueListbox.ItemContainerGenerator.ContainerFromItem(playQueueListbox.SelectedItem);
					lastSelectedIndex = playQueueListbox.ItemContainerGenerator.IndexFromContainer(lastSelectedContainer);
					
					// Mimic Windows explorer shift selection behavior, which only selects the range of all the items
                	// selected in the shift range.
					playQueueListbox.SelectedItems.Clear();
				}
				
				for (int i = Math.Min(index, lastSelectedIndex); i <= Math.Max(index, lastSelectedIndex); i++)
				{
            		var containerForSelection = (ListBoxItem)playQueueListbox.ItemContainerGenerator.ContainerFromIndex(i);
            		if (containerForSelection != null)
            			containerForSelection.IsSelected = true;
				}
            	
            	e.Handled = true;
            }
        }

        /// <summary>
        /// Applies the click deferred by mouse-down on a selected item: Ctrl toggles that item,
        /// otherwise the selection collapses to it. Focusing the item keeps keys such as Delete
        /// going to the list.
        /// </summary>
        private void playQueueListbox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem item = playQueueListbox.Tag as ListBoxItem;
            playQueueListbox.Tag = null;

            if (item == null || !playQueueListbox.IsMouseCaptured)
            {
                return;
            }

            e.Handled = true;
            playQueueListbox.ReleaseMouseCapture();

            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                item.IsSelected = !item.IsSelected;
            }
            else
            {
                playQueueListbox.SelectedItems.Clear();
                item.IsSelected = true;
            }

            if (!item.IsKeyboardFocused)
            {
                item.Focus();
            }
        }

        /// <summary>
        /// Acts only while the mouse-down capture is held; once the pointer moves beyond the system
        /// minimum drag distance on either axis, all selected items are dragged.
        /// </summary>
        private void playQueueListbox_MouseMove(object sender, MouseEventArgs e)
        {
            if (!playQueueListbox.IsMouseCaptured)
            {
                return;
            }
            e.Handled = true;

            Point dragPoint = e.GetPosition(null);
            Vector delta = m_dragStartPoint - dragPoint;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if ((Math.Abs(delta.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                    (Math.Abs(delta.Y) > SystemParameters.MinimumVerticalDragDistance))
                {
                    if (playQueueListbox.SelectedItems.Count > 0)
                    {
                        InitializeDragAndDrop(playQueueListbox.SelectedItems, playQueueListbox);
                    }
                }
            }
        }

        /// <summary>
        /// The container's index is used as the position in the renderer's queue, which holds as
        /// long as the list mirrors that queue in order.
        /// </summary>
        private void playQueueListbox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem item = VisualTreeHelperExtensions.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item != null)
            {
                if (Properties.Settings.Default.PreviewOnDoubleClick)
                    RaiseEvent(new RoutedEventArgs(MediaItemDoubleClickedEvent, this));
                else
                {

                    int index = playQueueListbox.ItemContainerGenerator.IndexFromContainer(item);

                    if (m_currentRenderer.CanPlayItem(m_currentRenderer.Queue.GetItem(index)))
                    {
                        m_currentRenderer.Play(index);
                    }
                    else
                    {
                        MessageBox.Show(Locale.UIStrings.CannotPlayItem,
                            Themes.ApplicationThemes.ProgramTitle);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the selection into a PVMediaItemListM under "PVMediaItemList", the format name
        /// the drop handlers check for. m_dragging brackets the blocking DoDragDrop call, so a drop
        /// back on this list is treated as a reorder.
        /// </summary>
        private void InitializeDragAndDrop(IList iList, FrameworkElement source)
        {
            PVMediaItemListM items = new PVMediaItemListM();

            foreach (PVMediaItemM item in iList)
            {
                items.Add(item);
            }

            // Setup the drag and drop operation.
            {
                DataObject dragData = new DataObject("PVMediaItemList", items);

                m_dragging = true;
                DragDrop.DoDragDrop(source, dragData, DragDropEffects.Copy | DragDropEffects.Move);
                m_dragging = false;
            }

        }

        /// <summary>
        /// A second drop target beside the list only shows by the cursor effect whether a drop is
        /// possible; the drop itself is handled in queueDropTarget_Drop.
        /// </summary>
        private void queueDropTarget_DragEnter(object sender, DragEventArgs e)
        {
            if (!CanDraggedDataBeDropped(e))
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void queueDropTarget_DragOver(object sender, DragEventArgs e)
        {
            if (!CanDraggedDataBeDropped(e))
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void queueDropTarget_DragLeave(object sender, DragEventArgs e)
        {
            if (!CanDraggedDataBeDropped(e))
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Drops here always append: m_dropIndex becomes the item count (0 when empty) before
        /// queue_Drop reuses the list's logic, so a drag started from this list moves the selected
        /// item to the end.
        /// </summary>
        private void queueDropTarget_Drop(object sender, DragEventArgs e)
        {
            if (CanDraggedDataBeDropped(e))
            {
                m_dropIndex = (playQueueListbox.HasItems) ? playQueueListbox.Items.Count : 0;
                queue_Drop(sender, e);
            }
        }

        /// <summary>
        /// Positions 3 and 4 of the context menu are taken as the copy and transfer submenus, so
        /// the menu order declared in the markup must keep them there. Both submenus are rebuilt on
        /// each opening from m_rendererList, leaving out the current renderer by UniqueId.
        /// </summary>
        private void playQueueListbox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            MenuItem copyMI = playQueueListbox.ContextMenu.Items[3] as MenuItem;
            MenuItem transferMI = playQueueListbox.ContextMenu.Items[4] as MenuItem;
            copyMI.IsEnabled = CopyAndTransferEnabled;
            transferMI.IsEnabled = CopyAndTransferEnabled;
            copyMI.Items.Clear();
            transferMI.Items.Clear();
            
            if (CopyAndTransferEnabled)
            {
                foreach (PVMediaRendererM renderer in m_rendererList)
                {
                    // don't include myself
                    if (renderer.UniqueId != m_currentRenderer.UniqueId)
                    {
                        MenuItem mi = new MenuItem();
                        mi.Header = renderer.Name;
                        // Tag carries the target renderer to copyQueue_Click and
                        // transferQueue_Click.
                        mi.Tag = renderer;
                        mi.Click += new RoutedEventHandler(copyQueue_Click);
                        copyMI.Items.Add(mi);

                        mi = new MenuItem();
                        mi.Header = renderer.Name;
                        mi.Tag = renderer;
                        mi.Click += new RoutedEventHandler(transferQueue_Click);
                        transferMI.Items.Add(mi);
                    }
                }
            }
        }

        private void copyQueue_Click(object sender, RoutedEventArgs e)
        {
            PVMediaRendererM renderer = (sender as MenuItem).Tag as PVMediaRendererM;
            if (renderer != null)
            {
                CopyQueueToRenderer(renderer);
            }
        }

        /// <summary>
        /// Snapshots the current queue into a new list, clears the target renderer's queue and adds
        /// the snapshot there; the source queue is unchanged. The host is then told through
        /// NewQueueAtRenderer, with the target as source.
        /// </summary>
        private void CopyQueueToRenderer(PVMediaRendererM renderer)
        {
            PVMediaItemListM queueCopy = new PVMediaItemListM();
            foreach (PVMediaItemM item in m_currentRenderer.Queue)
            {
                queueCopy.Add(item);
            }

            renderer.ClearQueue();
            renderer.AddItemsToQueue(queueCopy, -1, false);

            RaiseEvent(new RoutedEventArgs(NewQueueAtRendererEvent, renderer));
        }

        /// <summary>
        /// Nothing is moved here; the host handling TransferQueue does the transfer, reading the
        /// target renderer from e.Source.
        /// </summary>
        private void transferQueue_Click(object sender, RoutedEventArgs e)
        {
            PVMediaRendererM renderer = (sender as MenuItem).Tag as PVMediaRendererM;
            if (renderer != null)
            {
                RaiseEvent(new RoutedEventArgs(TransferQueueEvent, renderer));
            }
        }
    }

    /// <summary>
    /// ListBoxItemDropAdorner handles graphics for renderer queue drag/drop.
    /// </summary>
	public class ListBoxItemDropAdorner : Adorner
	{
		/// <summary>
		/// Set from drag-over before each redraw; the pen is shared by all instances and frozen,
		/// which makes it immutable and usable across threads.
		/// </summary>
		bool m_isInFirstHalf;
		static Pen s_pen;

		static ListBoxItemDropAdorner()
		{
			s_pen = new Pen
			{
				Brush = Brushes.Gray,
				Thickness = 2
			};

			s_pen.Freeze();
		}

		public ListBoxItemDropAdorner(UIElement adornedListboxItem)
			: base(adornedListboxItem)
		{
		}

		public bool IsInFirstHalf
		{
			set { m_isInFirstHalf = value; }
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			// Draws along the top edge when the pointer is in the top half, otherwise along the
			// bottom edge, across the full width: for an item 40 tall, lower half, from (0,40) to
			// (width,40).
			Point point = new Point(0, m_isInFirstHalf ? 0 : this.AdornedElement.RenderSize.Height);
			Point point2 = new Point(this.AdornedElement.RenderSize.Width, m_isInFirstHalf ? 0 : this.AdornedElement.RenderSize.Height);

			drawingContext.DrawLine(s_pen, point, point2);
		}
	}

    /// <summary>
    /// IsCurrentlyPlayingItemConverter determines whether the XAML currently being rendered is for 
    /// the item that is currently playing.
    /// </summary>
    public class IsCurrentlyPlayingItemConverter : IMultiValueConverter
    {
        /// <summary>
        /// True only when values[0] is a container inside an ItemsControl and its index equals the
        /// int in values[1]; any other input, including a container not yet in a list, gives false.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values[0] is ListBoxItem && values[1] is int)
            {
                ListBoxItem item = values[0] as ListBoxItem;

                ItemsControl ic = ItemsControl.ItemsControlFromItemContainer(item);
                if (ic != null)
                {
                    int index = ic.ItemContainerGenerator.IndexFromContainer(item);
                    return (index == (int)values[1]);
                }
            }

            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }

    /// <summary>
    /// CanPlayItemConverter determines whether a given item can be played.
    /// </summary>
    public class CanPlayItemConverter : IMultiValueConverter
    {
        /// <summary>
        /// Looks up the media item at the container's index in the renderer's Queue and returns its
        /// CanPlayItem, so the list must mirror the queue; other inputs give false.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values[0] is ListBoxItem && values[1] is PVMediaRendererM)
            {
                ListBoxItem item = values[0] as ListBoxItem;
                ItemsControl ic = ItemsControl.ItemsControlFromItemContainer(item);
                PVMediaRendererM renderer = values[1] as PVMediaRendererM;
                if (ic != null && renderer != null)
                {
                    int index = ic.ItemContainerGenerator.IndexFromContainer(item);
                    PVMediaItemM mediaItem = renderer.Queue.GetItem(index);
                    return mediaItem.CanPlayItem;
                }
            }

            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Selects the appropriate DataTemplate for the item being rendered based on its type.
    /// </summary>
    public class MediaItemTypeTemplateSelector : DataTemplateSelector
    {
        DataTemplate m_musicTemplate;
        DataTemplate m_photoTemplate;
        DataTemplate m_videoTemplate;

        public DataTemplate MusicTemplate
        {
            get { return m_musicTemplate; }
            set { m_musicTemplate = value; }
        }

        public DataTemplate PhotoTemplate
        {
            get { return m_photoTemplate; }
            set { m_photoTemplate = value; }
        }

        public DataTemplate VideoTemplate
        {
            get { return m_videoTemplate; }
            set { m_videoTemplate = value; }
        }

        /// <summary>
        /// Chooses the music, photo or video template by the item's Type; other types and objects
        /// that are not PVMediaItemM fall back to the base selector, which returns null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            PVMediaItemM mediaItem  = item as PVMediaItemM;
            if (mediaItem != null)
            {
                switch (mediaItem.Type)
                {
                    case MEDIA_ITEM_M_TYPE.MUSIC:
                        return m_musicTemplate;
                    case MEDIA_ITEM_M_TYPE.PHOTO:
                        return m_photoTemplate;
                    case MEDIA_ITEM_M_TYPE.VIDEO:
                        return m_videoTemplate;
                }
            }
            
            return base.SelectTemplate(item, container);
        }
    }
}
