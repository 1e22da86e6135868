/*
 * Shows a container hierarchy as a row of side-by-side list boxes, one per level, inside a stack
 * panel, with a grid control and thumbnail list for the current level's non-container items.
 * Setting TopContainer clears the displayed list boxes and makes it the CurrentContainer. Changing
 * CurrentContainer moves collection-change subscriptions to the new container, updates counts on
 * the application controller and adds a list box for its child containers. Selecting a folder
 * trims the list boxes to its right, makes that folder current and stores the chain of selected
 * IDs, joined with '^', in settings; the constructor reads that chain back and
 * CreateListboxIfNecessary replays it level by level. While hidden, a five-minute timer drops the
 * displayed grids, and showing the view again rebuilds them if needed. Play, copy, preview and
 * favorite actions are raised as bubbling routed events or sent to the controller's current
 * renderer, with up to three one-second retries while a local renderer is offline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MediaManager.Events;
using MediaManager.Themes;
using PVControlPointManagedLibrary;
using Util;
using MediaManager.Locale;
using System.Windows.Threading;
using System.Diagnostics;

namespace MediaManager.Views
{
    /// <summary>
    /// Interaction logic for FolderView.xaml
    /// </summary>
    public partial class FolderView : UserControl
    {
        /// <summary>
        /// Root of the displayed hierarchy. Its change callback goes through
        /// HandleTopContainerChanged, which only sets a flag while the control is hidden and
        /// rebuilds once it becomes visible.
        /// </summary>
        public static readonly DependencyProperty TopContainerProperty = 
            DependencyProperty.Register("TopContainer", typeof(PVMediaItemContainerM), typeof(FolderView), new PropertyMetadata(TopContainerChanged));

        /// <summary>
        /// Level whose non-container children feed the grid control and thumbnail list. Its change
        /// callback moves the CollectionChanged subscriptions from the old value to the new one, so
        /// at most one container is listened to at a time.
        /// </summary>
        public static readonly DependencyProperty CurrentContainerProperty =
            DependencyProperty.Register("CurrentContainer", typeof(PVMediaItemContainerM), typeof(FolderView), new PropertyMetadata(CurrentContainerChanged));

        /// <summary>
        /// Bubbling routed events that let an ancestor handle favorites, playback, preview and copy
        /// requests. Hosts attach through the CLR event wrappers declared below.
        /// </summary>
        public static readonly RoutedEvent AddToFavoritesRequestedEvent =
            EventManager.RegisterRoutedEvent("AddToFavoritesRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FolderView));
        
        public static readonly RoutedEvent MediaItemDoubleClickedEvent =
            EventManager.RegisterRoutedEvent("MediaItemDoubleClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FolderView));

        public static readonly RoutedEvent MediaItemPreviewRequestedEvent =
            EventManager.RegisterRoutedEvent("MediaItemPreviewRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FolderView));

        /// <summary>
        /// Raised with MediaItemListEventArgs, which carries the selected items and the target
        /// server chosen from the copy submenu.
        /// </summary>
        public static readonly RoutedEvent CopyItemsToServerRequestedEvent =
            EventManager.RegisterRoutedEvent("CopyItemsToServerRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FolderView));

        
        /// <summary>
        /// Folder grids in left-to-right order, kept in step with folderViewStackPanel. Each grid
        /// holds a Label at Children[0] and a ListBox at Children[1], and several methods index
        /// those two slots directly.
        /// </summary>
        List<Grid> m_containerGrids = new List<Grid>();
        /// <summary>
        /// Window-relative position of the last left-button press on a folder list box. Mouse-move
        /// compares against it to decide when a drag starts.
        /// </summary>
        Point m_dragStartPoint = new Point(-1, -1);

        /// <summary>
        /// UniqueIDs of the previously selected path, outermost first. The front entry is consumed
        /// once the list of the matching level has fully loaded.
        /// </summary>
        List<string> m_containersToRestore = new List<string> ();
        /// <summary>
        /// Height of the folder row (row 0 of splitterGrid). It is written back when the row is
        /// restored after being collapsed to zero.
        /// </summary>
        double m_lastFolderAreaHeight = -1;

        bool m_restoredPreviousState = false;

        /// <summary>
        /// Share of the scroll viewer width given to each folder grid. For example, a 900 px viewer
        /// with 3 px margins on both sides gives 900 * 0.33 - 6 = 291 px.
        /// </summary>
        const double LISTBOX_PERCENT_WIDTH = 0.33;
        /// <summary>
        /// Set when the top container changes, or the grids are dropped, while the control is
        /// hidden. The next visibility change then rebuilds from TopContainer.
        /// </summary>
        bool m_topContainerChangedWhileInvisible = false;

        /// <summary>
        /// One-shot five-minute timer started on hide. It is cancelled on show, stopped in Cleanup,
        /// and nulled when it fires.
        /// </summary>
        DispatcherTimer m_invisibilityTimer;

        /// <summary>
        /// True only inside Cleanup. The property callbacks then only unsubscribe and delete grids,
        /// and skip any rebuild or controller updates.
        /// </summary>
        bool m_cleaningup = false;

        /// <summary>
        /// Retry state shared by the three play paths. At most one timer is pending, the count
        /// limits launches to three retries before resetting, and the saved sender lets the
        /// container path find its menu item again.
        /// </summary>
        DispatcherTimer m_retryOnLocalQueueTimer = null;
        int m_retryOnLocalQueueCount = 0;
        object m_retryOnLocalQueueSender = null;

        //==============================================================
        public FolderView ()
        {
            // The setting is a string; null converts to 0. Any value under 10, such as a collapsed
            // row, falls back to 200 px.
            m_lastFolderAreaHeight = Convert.ToDouble(Properties.Settings.Default.FolderViewSplitterHeight);
            if (m_lastFolderAreaHeight < 10)
            {
                m_lastFolderAreaHeight = 200;
            }

            InitializeComponent();
            String name = Properties.Settings.Default.LastSelectedContainerForFolderView;
            if (name != null && name != "")
            {
                // The saved chain ends with '^', so splitting "a^b^" yields "a", "b" and a
                // trailing empty entry.
                m_containersToRestore = new List<string>(name.Split('^'));
            }

            // Subscribes only when the application implements IMMAppController, although most
            // other handlers cast Application.Current without this check.
            if (Application.Current is IMMAppController)
            {
                MMAppController controller = (Application.Current as IMMAppController).Controller;
                controller.CurrentMediaTypeChanged += new DependencyPropertyChangedEventHandler(controller_CurrentMediaTypeChanged);
            }

        }

        //==============================================================
        public void Cleanup()
        {
            // Makes the CurrentContainer and TopContainer callbacks below stop after unsubscribing
            // and deleting grids.
            m_cleaningup = true;

            if (m_invisibilityTimer != null)
            {
                m_invisibilityTimer.Stop();
            }

            // Restores the folder row in case folderLoadTimer_Tick collapsed it to zero for a
            // container without folders.
            splitterGrid.RowDefinitions[0].Height = new GridLength( m_lastFolderAreaHeight);

            // CurrentContainer is cleared first so its callback detaches from the old collections.
            // The TopContainer callback then deletes the grids even when hidden, because
            // m_cleaningup is set.
            CurrentContainer = null;
            TopContainer = null;
            gridControl.Cleanup();

            m_cleaningup = false;
        }

        //==============================================================
        // TopContainer property
        //==============================================================
        public PVMediaItemContainerM TopContainer
        {
            get
            {
                return (PVMediaItemContainerM)GetValue(TopContainerProperty);
            }
            set 
            {
                SetValue (TopContainerProperty, value);
            }
        }

        //==============================================================
        private static void TopContainerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FolderView fv = (FolderView)d;
            fv.HandleTopContainerChanged();
        }

        //==============================================================
        private void HandleTopContainerChanged()
        {
            // While hidden only the flag is recorded, except during Cleanup, which still needs the
            // grids deleted.
            if (!IsVisible)
            {
                m_topContainerChangedWhileInvisible = true;
                if (!m_cleaningup)
                {
                    // We're not going to display until we are visible
                    return;
                }
            }
            // Old list boxes are detached and removed before the new top container is read, so no
            // grid from the previous hierarchy survives.
            DeleteDisplayedGrids();

            if (m_cleaningup)
            {
                return;
            }

            // With no top container the placeholder is hidden and CurrentContainer is cleared,
            // which zeroes the controller's item and selection counts.
            if (null == TopContainer)
            {
                noFoldersArea.Visibility = Visibility.Hidden;
                CurrentContainer = TopContainer;
                return;
            }
            noFoldersArea.Visibility = Visibility.Visible;

            // When the value differs, the CurrentContainerChanged callback subscribes to the new
            // container and creates the first folder list box.
            CurrentContainer = TopContainer;
            // The row is reopened to its remembered height before the load check below may
            // collapse it again.
            splitterGrid.RowDefinitions[0].Height = new GridLength ( m_lastFolderAreaHeight) ;

            // The timer is not started here. The direct call below does the first check, and that
            // handler starts the timer only when the folder count is not yet known.
            DispatcherTimer timer = new DispatcherTimer();
            
            timer.Tick += new EventHandler(folderLoadTimer_Tick);
            timer.Interval = new TimeSpan(0, 0, 2);
            folderLoadTimer_Tick(timer, null);
        }

        //==============================================================
        // CurrentContainer property
        //==============================================================
        public PVMediaItemContainerM CurrentContainer
        {
            get
            {
                return (PVMediaItemContainerM)GetValue(CurrentContainerProperty);
            }
            set
            {
                SetValue(CurrentContainerProperty, value);
            }
        }

        //==============================================================
        private static void CurrentContainerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FolderView fv = (FolderView)d;
            fv.CurrentContainerChanged(e);
        }

        //==============================================================
        private void CurrentContainerChanged(DependencyPropertyChangedEventArgs e)
        {
            // Detaches from the previous container's collections so its later changes no longer
            // touch this view.
            PVMediaItemContainerM oldContainer = e.OldValue as PVMediaItemContainerM;
            if (null != oldContainer)
            {
                
                if (oldContainer.ContainerChildren != null)
                {
                    oldContainer.ContainerChildren.CollectionChanged -= new NotifyCollectionChangedEventHandler(ContainerChildren_CollectionChanged);
                }
                if (oldContainer.NonContainerChildren != null)
                {
                    oldContainer.NonContainerChildren.CollectionChanged -= new NotifyCollectionChangedEventHandler(NonContainerChildren_CollectionChanged);
                }
                
            }

            // During Cleanup only the unsubscribe above is wanted.
            if (m_cleaningup)
            {
                return;
            }

            if (CurrentContainer != null)
            {
                // Clears the grid's sort column state, then passes the grid's sort criteria to the
                // new container.
                gridControl.ResetLastSortColumn();
                CurrentContainer.SetNonContainerChildrenSortCriteria(gridControl.SortCriteria);

                if (CurrentContainer.ContainerChildren != null)
                {
                    CurrentContainer.ContainerChildren.CollectionChanged += new NotifyCollectionChangedEventHandler(ContainerChildren_CollectionChanged);
                }

                if (CurrentContainer.NonContainerChildren != null)
                {
                    CurrentContainer.NonContainerChildren.CollectionChanged += new NotifyCollectionChangedEventHandler(NonContainerChildren_CollectionChanged);
                }
                    
                // Requires Application.Current to implement IMMAppController. The item count comes
                // from the non-container children, and selection is reset on both the controller
                // and the grid.
                MMAppController controller = (Application.Current as IMMAppController).Controller;
                controller.CurrentItemCount = CurrentContainer.NonContainerChildren.Count;
                controller.CurrentSelectionCount = 0;
                gridControl.SelectedIndex = -1;

                // Adds a list box for this container's child folders unless one already shows that
                // list.
                CreateListboxIfNecessary(CurrentContainer);

            }
            else
            {
                MMAppController controller = (Application.Current as IMMAppController).Controller;
                controller.CurrentItemCount = 0;
                controller.CurrentSelectionCount = 0;
            }
        }

        //==============================================================
        // The following are the event CUD for routed event "AddToFavoritesRequested". Add and
        // Remove accessors can be used to wire event handlers.
        public event RoutedEventHandler AddToFavoritesRequested
        {
            add
            {
                AddHandler(AddToFavoritesRequestedEvent, value);
            }
            remove
            {
                RemoveHandler(AddToFavoritesRequestedEvent, value);
            }
        }

        //==============================================================
        // The following are the event CUD for routed event "MediaItemDoubleClicked". Add and
        // Remove accessors can be used to wire event handlers.
        public event RoutedEventHandler MediaItemDoubleClicked
        {
            add
            {
                AddHandler(MediaItemDoubleClickedEvent, value);
            }
            remove
            {
                RemoveHandler(MediaItemDoubleClickedEvent, value);
            }
        }

        //==============================================================
        // The following are the event CUD for routed event "MediaItemPreviewRequested". Add and
        // Remove accessors can be used to wire event handlers.
        public event RoutedEventHandler MediaItemPreviewRequested
        {
            add
            {
                AddHandler(MediaItemPreviewRequestedEvent, value);
            }
            remove
            {
                RemoveHandler(MediaItemPreviewRequestedEvent, value);
            }
        }

        //==============================================================
        // The following are the event CUD for routed event "CopyItemsToServerRequested". Add and
        // Remove accessors can be used to wire event handlers.
        public event RoutedEventHandler CopyItemsToServerRequested
        {
            add
            {
                AddHandler(CopyItemsToServerRequestedEvent, value);
            }
            remove
            {
                RemoveHandler(CopyItemsToServerRequestedEvent, value);
            }
        }

        //==============================================================
        void ContainerChildren_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Child folders arrive lazily. Each change re-runs the check, which adds the list box
            // once the list has items and restores the saved selection once the list is fully
            // loaded.
            CreateListboxIfNecessary(CurrentContainer);
        }

        //==============================================================
        void NonContainerChildren_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Keeps the controller's item count equal to the current container's non-container
            // child count after every change.
            MMAppController controller = (Application.Current as IMMAppController).Controller;
            controller.CurrentItemCount = CurrentContainer.NonContainerChildren.Count;

            if (controller.CurrentItemCount > 0)
            {
                // Auto-selects the first row only when nothing is selected and item 0 is not the
                // server's LoadingItem placeholder. It is posted at Input priority so it runs
                // after the collection change has been processed.
                if (gridControl.SelectedIndex == -1)
                {
                    // The sender is cast directly, so this handler expects to be attached only to
                    // PVLazyLoadedMediaItemListM collections.
                    PVLazyLoadedMediaItemListM itemList = (PVLazyLoadedMediaItemListM)sender;

                    PVMediaItemM item = itemList!= null ? itemList.GetItem(0): null;
                    if (item != PVMediaServerM.LoadingItem)
                    {
                        this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                            {
                                gridControl.SelectedIndex = 0;
                            }),
                        DispatcherPriority.Input);
                    }
                }
                // Re-applies the container's sort criteria to the grid's column display whenever
                // items exist.
                gridControl.SetupSortedColumn( CurrentContainer.GetNonContainerChildrenSortCriteria());
            }
        }

        //==============================================================
        void folderLoadTimer_Tick(object sender, EventArgs e)
        {
            (sender as DispatcherTimer).IsEnabled = false;
            (sender as DispatcherTimer).Stop ();
            // Polls every two seconds while TopContainer is null or its folder count is still -1
            // (unknown). Once the count is known the timer stays stopped, and a count of 0
            // collapses the folder row.
            if (TopContainer != null && TopContainer.NumContainerChildren != -1)
            {
                if (TopContainer.NumContainerChildren == 0)
                {
                    // The setting value, unless it is "0", becomes the height to restore later.
                    // The row itself is then set to zero.
                    if (Properties.Settings.Default.FolderViewSplitterHeight != "0")
                    {
                        m_lastFolderAreaHeight = Convert.ToDouble(Properties.Settings.Default.FolderViewSplitterHeight);
                    }
                    splitterGrid.RowDefinitions[0].Height = new GridLength(0);
                }
            } 
            else
            {
                // wait for 2 seconds to give the container a chance to fill up.
                (sender as DispatcherTimer).Start ();
            }
        }

        //==============================================================
        void invisibilityTimer_Tick(object sender, EventArgs e)
        {
            // The timer fires once and is released. If the control is still hidden, the grids are
            // dropped and CurrentContainer is cleared, and the flag makes the next show rebuild
            // from TopContainer.
            m_invisibilityTimer.IsEnabled = false;
            m_invisibilityTimer = null;
            
            if (!IsVisible)
            {
                m_topContainerChangedWhileInvisible = true;
                DeleteDisplayedGrids();
                CurrentContainer = null;
            }
        }

        //==============================================================
        private void containerListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each folder list box is bound to a container's ContainerChildren, so its items are
            // containers.
            PVMediaItemContainerM container = (PVMediaItemContainerM)((ListBox)sender).SelectedItem;

            if (null != container)
            {

                // First, delete grid records to the right of the one just selected.
                for (int i = 0; i < m_containerGrids.Count; i++)
                {
                    // Finds the grid that owns the sending list box at index i, then removes grids
                    // from the end down to i+1 so the remaining indexes stay valid. For example,
                    // with 4 grids and a selection in grid 1, grids 3 and 2 are removed.
                    if (m_containerGrids[i].Children[1] == sender)
                    {
                        int count = m_containerGrids.Count;
                        for (int j = count - 1; j > i; j--)
                        {
                            ListBox lb = m_containerGrids[j].Children[1] as ListBox;
                            if (lb != null)
                            {
                                lb.ItemsSource = null;
                            }
                            folderViewStackPanel.Children.Remove(m_containerGrids[j]);
                            m_containerGrids.RemoveAt(j);
                        }
                    }
                }
                // Making the selected folder current triggers CurrentContainerChanged, which can
                // append a new grid for that folder's own children.
                CurrentContainer = container;

                // after we set current container, remove all items with children... then save this list into history;
                String historyList = "";
                // Joins the selected IDs of all grids, each followed by '^'; for example,
                // selections x and y give "x^y^". Any grid without a selected item, such as a
                // freshly appended one, empties the string.
                foreach (Grid aGrid in m_containerGrids)
                {
                    ListBox lb = aGrid.Children[1] as ListBox;
                    if (lb != null && lb.SelectedItem != null)
                    {
                        historyList = historyList + ((PVMediaItemContainerM)lb.SelectedItem).UniqueID + "^";
                    }
                    else
                    {
                        historyList = "";
                        break;
                    }
                }
                Properties.Settings.Default.LastSelectedContainerForFolderView = historyList;
            }
            else
            {
                // When the selection is cleared, the item just removed is found by == among the
                // items and selected again, so the list box keeps a folder selected.
                if (e.RemovedItems.Count > 0)
                {
                    ListBox lb = (ListBox)sender;
                    for (Int32 i = 0; i < lb.Items.Count; i++)
                    {
                        if ((PVMediaItemM)lb.Items[i] == e.RemovedItems[0])
                        {
                            lb.SelectedIndex = i;
                            break;
                        }
                    }
                }
            }
        }

        //==============================================================
        private void thumbnailListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Estimates thumbnails per row as width / 100 and visible rows as height / 105 + 1.
            // For example, a 520 x 400 list gives 5 across and 4 down.
            Int32 numAcross = (Int32)thumbnailListBox.ActualWidth / 100;
            Int32 numDown = (Int32)thumbnailListBox.ActualHeight / 105 + 1;
            Int32 offset = (Int32)e.VerticalOffset;
        }

        //==============================================================
        private void gridControl_SortInfoChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Stores the grid's new sort criteria on the current container; CurrentContainer must
            // be non-null here.
            CurrentContainer.SetNonContainerChildrenSortCriteria(gridControl.SortCriteria);
        }
        //==============================================================
        private void controller_CurrentMediaTypeChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Mirrors the controller's media type into the grid control.
            gridControl.MediaType = (Application.Current as IMMAppController).Controller.CurrentMediaType;
        }

        //==============================================================
        private void folderViewGridSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Remembers the dragged height so later restores use it.
            m_lastFolderAreaHeight = Convert.ToDouble(splitterGrid.RowDefinitions[0].Height.Value);
        }

        //==============================================================
        private void addFavorite_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's DataContext is the folder row it was opened on.
            PVMediaItemContainerM container = (sender as MenuItem).DataContext as PVMediaItemContainerM;
            if (null != container)
            {
                // Raises a bubbling AddToFavoritesEventArgs that carries the folder.
                RaiseEvent(new AddToFavoritesEventArgs(AddToFavoritesRequestedEvent, this, container));
            }
        }

        //=============================================================
        private void thumbnailListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // update the controller to reflect the thumbnailListBox's selection
            if (thumbnailListBox.SelectedItem != null && Application.Current is IMMAppController )
            {
                (Application.Current as IMMAppController).Controller.CurrentItem = (PVMediaItemM)thumbnailListBox.SelectedItem;
                (Application.Current as IMMAppController).Controller.CurrentSelectionCount = thumbnailListBox.SelectedItems.Count;
            }
            else if (thumbnailListBox.IsVisible && Application.Current is IMMAppController)
            {
                (Application.Current as IMMAppController).Controller.CurrentSelectionCount = 0;
            }
        }

        /// <summary>
        /// Timer tick for the double-click path. The timer is stopped and cleared before the retry
        /// so the retried call may start a new one.
        /// </summary>
        private void retryPlayOnSelectedDevice_DoubleClick(object sender, EventArgs e)
        {
            if (m_retryOnLocalQueueTimer != null)
            {
                m_retryOnLocalQueueTimer.Stop();
                m_retryOnLocalQueueTimer = null;

                playOnSelectedDevice_DoubleClick();
            }
        }
        /// <summary>
        /// With a local, offline IsRalvizaRenderer renderer, the renderer process is launched and
        /// the attempt is retried after one second. The count check allows three retries; trace:
        /// count 0 gives a timer and count 1, then 2, then 3, and at 3 the count resets to 0 with
        /// no timer. Otherwise the double-click event is raised with thumbnailListBox as its
        /// source.
        /// </summary>
        private void playOnSelectedDevice_DoubleClick()
        {
            MMAppController controller = (Application.Current as IMMAppController).Controller;
            if (null != controller.CurrentRenderer && controller.CurrentRenderer.IsLocal && controller.CurrentRenderer.IsRalvizaRenderer &&
                controller.CurrentRenderer.IsOffline)
            {
                MainWindow.LaunchRendererProc(ProcessWindowStyle.Minimized);
                if (m_retryOnLocalQueueTimer == null && 3 > m_retryOnLocalQueueCount)
                {
                    m_retryOnLocalQueueTimer = new DispatcherTimer();
                    m_retryOnLocalQueueTimer.Tick += new EventHandler(retryPlayOnSelectedDevice_DoubleClick);
                    m_retryOnLocalQueueTimer.Interval = new TimeSpan(0, 0, 1);
                    m_retryOnLocalQueueTimer.Start();
                    m_retryOnLocalQueueCount++;
                }
                else
                {
                    m_retryOnLocalQueueCount = 0;
                }
            }
            else
            {
                m_retryOnLocalQueueCount = 0;
                RaiseEvent(new RoutedEventArgs(MediaItemDoubleClickedEvent, thumbnailListBox));
            }
        }

        //==============================================================
        private void thumbnailListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only double clicks that land inside a ListBoxItem count, so clicks on the scrollbar
            // or empty space are ignored.
            ListBoxItem lbItem = VisualTreeHelperExtensions.FindAncestor<ListBoxItem>(e.OriginalSource as UIElement);
            if (null != lbItem)
            {
                playOnSelectedDevice_DoubleClick();
            }
        }

        //==============================================================
        private void previewItem_Click(object sender, RoutedEventArgs e)
        {
            // The menu's item only gates the event; the event itself carries just this control as
            // its source.
            PVMediaItemM item = (sender as MenuItem).DataContext as PVMediaItemM; // get the context from the menu
            if (null != item)
            {
                RaiseEvent(new RoutedEventArgs(MediaItemPreviewRequestedEvent, this));
            }
        }

        /// <summary>
        /// Timer tick for the multi-item path. It re-runs the play handler, which reads the current
        /// thumbnail selection and ignores both arguments.
        /// </summary>
        private void retryItemsPlayOnSelectedDevice_Click(object sender, EventArgs e)
        {
            if (m_retryOnLocalQueueTimer != null)
            {
                m_retryOnLocalQueueTimer.Stop();
                m_retryOnLocalQueueTimer = null;

                itemsPlayOnSelectedDevice_Click(sender, null);
            }
        }
        //==============================================================
        private void itemsPlayOnSelectedDevice_Click(object sender, RoutedEventArgs e)
        {
            MMAppController controller = (Application.Current as IMMAppController).Controller;
            // Needs at least one selected thumbnail and a current renderer; otherwise nothing
            // happens.
            if (thumbnailListBox.SelectedItems.Count > 0 && null != controller.CurrentRenderer)
            {
                if (controller.CurrentRenderer.IsLocal && controller.CurrentRenderer.IsRalvizaRenderer &&
                    controller.CurrentRenderer.IsOffline)
                {
                    MainWindow.LaunchRendererProc(ProcessWindowStyle.Minimized);
                    if (m_retryOnLocalQueueTimer == null && 3 > m_retryOnLocalQueueCount)
                    {
                        m_retryOnLocalQueueTimer = new DispatcherTimer();
                        m_retryOnLocalQueueTimer.Tick += new EventHandler(retryItemsPlayOnSelectedDevice_Click);
                        m_retryOnLocalQueueTimer.Interval = new TimeSpan(0, 0, 1);
                        m_retryOnLocalQueueTimer.Start();
                        m_retryOnLocalQueueCount++;
                    }
                    else
                    {
                        m_retryOnLocalQueueCount = 0;
                    }

                }
                else
                {
                    m_retryOnLocalQueueCount = 0;
                    PVMediaItemListM itemList = new PVMediaItemListM();
                    // Refuses when the renderer does not support the media type, or when exactly
                    // one item is selected and the renderer cannot play it. With several items
                    // selected, no per-item check is made.
                    if ((!controller.CurrentRenderer.IsMediaTypeSupported(controller.CurrentMediaType)) ||
                        (thumbnailListBox.SelectedItems.Count == 1 && !controller.CurrentRenderer.CanPlayItem(thumbnailListBox.SelectedItem as PVMediaItemM)))
                    {
                        MessageBox.Show(UIStrings.CannotPlayItem, ApplicationThemes.ProgramTitle);
                        return;
                    }
                    // Null entries in the selection are skipped.
                    foreach (PVMediaItemM item in thumbnailListBox.SelectedItems)
                    {
                        if (null != item)
                        {
                            itemList.Add(item);
                        }
                    }

                    if (itemList.Count > 0)
                    {
                        // The renderer queue is replaced: it is cleared before the selection is
                        // added.
                        controller.CurrentRenderer.ClearQueue();
                        controller.CurrentRenderer.AddItemsToQueue(itemList, -1, true);
                    }
                }
            }
        }

        /// <summary>
        /// The timer's own sender has no DataContext, so the retry reuses the menu item saved when
        /// the timer was created.
        /// </summary>
        private void retryContainerPlayOnSelectedDevice_Click (object sender, EventArgs e)
        {
            if (m_retryOnLocalQueueTimer != null)
            {
                m_retryOnLocalQueueTimer.Stop();
                m_retryOnLocalQueueTimer = null;
                if (m_retryOnLocalQueueSender != null)
                {
                    containerPlayOnSelectedDevice_Click(m_retryOnLocalQueueSender, null);
                }
            }
        }
        //==============================================================
        private void containerPlayOnSelectedDevice_Click(object sender, RoutedEventArgs e)
        {
            // The container comes from the menu item's DataContext, which is null when the menu
            // was not opened on a folder.
            PVMediaItemContainerM container = (sender as MenuItem).DataContext as PVMediaItemContainerM;
            MMAppController controller = (Application.Current as IMMAppController).Controller;

            // The message box covers three cases: no folder, no renderer, or a media type the
            // renderer does not support.
            if (null != container && null != controller.CurrentRenderer && controller.CurrentRenderer.IsMediaTypeSupported(controller.CurrentMediaType))
            {
                if (controller.CurrentRenderer.IsLocal && controller.CurrentRenderer.IsRalvizaRenderer && 
                    controller.CurrentRenderer.IsOffline)
                {
                    MainWindow.LaunchRendererProc(ProcessWindowStyle.Minimized);
                    if (m_retryOnLocalQueueTimer == null && 3 > m_retryOnLocalQueueCount)
                    {
                        // Keeps the menu item so the retry tick can resolve the same folder.
                        m_retryOnLocalQueueSender = sender;
                        m_retryOnLocalQueueTimer = new DispatcherTimer();
                        m_retryOnLocalQueueTimer.Tick += new EventHandler(retryContainerPlayOnSelectedDevice_Click);
                        m_retryOnLocalQueueTimer.Interval = new TimeSpan(0, 0, 1);
                        m_retryOnLocalQueueTimer.Start();
                        m_retryOnLocalQueueCount++;
                    }
                    else
                    {
                        m_retryOnLocalQueueCount = 0;
                    }

                }
                else
                {
                    m_retryOnLocalQueueCount = 0;
                    controller.CurrentRenderer.ClearQueue();
                    // Replaces the renderer queue with the whole folder as a single entry.
                    controller.CurrentRenderer.AddItemToQueue(container, -1, true);
                }
            }
            else
            {
                MessageBox.Show(UIStrings.CannotPlayItem, ApplicationThemes.ProgramTitle);
            }
        }

        //==============================================================
        // We need to wait until the contextMenu is opening, la because that's when the current SelectedItem of the
        // list gets updated to the one the mouse right-clicked on
        private void thumbnailListboxContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Finds the copy submenu by comparing each header's text with the localized
            // UIStrings.MenuItemCopyItemsToServer, so the header must be exactly that string.
            MenuItem copyItem = null;
            foreach (Object item in (sender as ListBoxItem).ContextMenu.Items)
            {
                if (item is MenuItem && (item as MenuItem).Header.ToString() == UIStrings.MenuItemCopyItemsToServer)
                {
                    copyItem = item as MenuItem;
                    break;
                }
            }
            if (null != copyItem)
            {
                // The server entries are rebuilt on each opening, so the list reflects the servers
                // known at that moment.
                AddServersToCopyContextMenu(copyItem, new RoutedEventHandler(copyThumbnailsToServer_Click));
            }
        }

        //==============================================================
        // We need to wait until the contextMenu is opening, la because that's when the current SelectedItem of the
        // list gets updated to the one the mouse right-clicked on
        private void containerListboxContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Same lookup as the thumbnail menu; the entries built here copy the whole folder
            // instead of the selected items.
            MenuItem copyItem = null;
            foreach (Object item in (sender as ListBoxItem).ContextMenu.Items)
            {
                if (item is MenuItem && (item as MenuItem).Header.ToString() == UIStrings.MenuItemCopyItemsToServer)
                {
                    copyItem = item as MenuItem;
                    break;
                }
            }
            if (null != copyItem)
            {
                AddServersToCopyContextMenu(copyItem, new RoutedEventHandler(copyContainersToServer_Click));
            }
        }

        private void AddServersToCopyContextMenu(MenuItem copyMI, RoutedEventHandler handler)
        {
            // Clears the submenu, then adds one entry for each server that is not the controller's
            // current server, handles playlists, and has the upload bit for the current media
            // type. CurrentServer must be non-null for the comparison.
            PVMediaServerListM serverList = PVControlPointM.GetInstance().GetServerList();

            MMAppController controller = (Application.Current as IMMAppController).Controller;
            PVMediaServerM currentServer = controller.CurrentServer;

            // first create a list of menu items for copying to all servers except the current one.
            copyMI.Items.Clear();

            // Media types other than music, photo and video leave the mask at 0, so the bit test
            // rejects every server and the submenu ends up empty and disabled.
            int uploadType = 0;
            switch (controller.CurrentMediaType)
            {
                case MEDIA_ITEM_M_TYPE.MUSIC:
                    uploadType = PVMediaServerM.UPNP_UPLOAD_MUSIC_M;
                    break;

                case MEDIA_ITEM_M_TYPE.PHOTO:
                    uploadType = PVMediaServerM.UPNP_UPLOAD_PHOTO_M;
                    break;

                case MEDIA_ITEM_M_TYPE.VIDEO:
                    uploadType = PVMediaServerM.UPNP_UPLOAD_VIDEO_M;
                    break;
            }
            // Servers are read by index from the control point's current server list.
            for (Int32 i = 0; i < serverList.Count(); i++)
            {
                PVMediaServerM server = serverList.GetServer(i);

                if (server.UniqueId != currentServer.UniqueId && server.HandlesPlaylists && (server.UploadCapabilities & uploadType) != 0)
                {
                    // Create a menu item
                    MenuItem menuItem = new MenuItem();
                    menuItem.Header = server.Name;
                    // Tag carries the server to the click handler, which reads it back with an
                    // as-cast.
                    menuItem.Tag = server;

                    // Wire up a Click event handler
                    menuItem.Click += handler;
                    
                    //  and add the menu item to the context menu
                    copyMI.Items.Add(menuItem);
                }
            }
            // The submenu is enabled only when at least one server qualifies and no copy is
            // already in progress on the controller.
            copyMI.IsEnabled = copyMI.Items.Count > 0 && !controller.CopyInProgress;
        }
        //==============================================================
        private void copyThumbnailsToServer_Click(object sender, RoutedEventArgs e)
        {
            // Copies every selected thumbnail, not only the right-clicked one.
            PVMediaServerM thisServer = (sender as MenuItem).Tag as PVMediaServerM;
            if (null != thisServer)
            {
                PVMediaItemListM list = new PVMediaItemListM();
                foreach (PVMediaItemM item in thumbnailListBox.SelectedItems)
                {
                    list.Add(item);
                }

                // The host handles the copy; this control only packages the item list and the
                // target server.
                MediaItemListEventArgs listArgs = new MediaItemListEventArgs(CopyItemsToServerRequestedEvent, this);
                listArgs.ItemsList = list;
                listArgs.Server = thisServer;
                RaiseEvent(listArgs);
            }
        }

        //==============================================================
        private void copyContainersToServer_Click(object sender, RoutedEventArgs e)
        {
            PVMediaServerM thisServer = (sender as MenuItem).Tag as PVMediaServerM;
            if (null != thisServer)
            {
                PVMediaItemListM list = new PVMediaItemListM();
                
                // The folder is read from the clicked submenu entry's DataContext, which it is
                // expected to inherit from the context menu opened on a folder row.
                PVMediaItemContainerM container = (sender as MenuItem).DataContext as PVMediaItemContainerM;
                
                if (null != container)
                {
                    list.Add(container);
                    MediaItemListEventArgs listArgs = new MediaItemListEventArgs(CopyItemsToServerRequestedEvent, this);
                    listArgs.ItemsList = list;
                    listArgs.Server = thisServer;
                    RaiseEvent(listArgs);
                }
            }
        }

        //==============================================================
        private void CreateListboxIfNecessary ( PVMediaItemContainerM container)
        {
            // The container must be non-null. Its ContainerChildren list is compared with each
            // existing list box's ItemsSource by reference.
            PVLazyLoadedMediaItemListM list = container.ContainerChildren;

            // No new list box is added once the stack panel already holds 20 grids.
            if (folderViewStackPanel.Children.Count >= 20)
            {
                return; // don't need more than 20 folders visible.
            }

            // if we already have a listbox that represents this set, then we can do nothing
            ListBox currentLB = null;
            // Reuses the list box already bound to this exact list; without that, repeated
            // collection changes would stack duplicate columns.
            foreach (Grid grid in folderViewStackPanel.Children)
            {
                if (grid != null)
                {
                    ListBox lb = grid.Children[1] as ListBox;
                    Label label = grid.Children[0] as Label;
                    if (lb != null && lb.ItemsSource == list)
                    {
                        currentLB = lb;
                        break;
                    }
                }
            }

            // A new grid is built only for a non-empty list. Row 0 (auto height) holds the name
            // label and row 1 (star height) holds the list box.
            if (currentLB == null && list.Count > 0)
            {
                Grid grid = new Grid();

                grid.Tag = container;
                RowDefinition row = new RowDefinition();
                row.Height = new GridLength(0, GridUnitType.Auto);
                grid.RowDefinitions.Add(row);

                row = new RowDefinition();
                row.Height = new GridLength(1, GridUnitType.Star);
                grid.RowDefinitions.Add(row);

                // The first column gets a 6 px left margin; later ones get 3 px on each side.
                if (folderViewStackPanel.Children.Count == 0)
                {
                    grid.Margin = new Thickness(6, 0, 3, 0);
                }
                else
                {
                    grid.Margin = new Thickness(3, 0, 3, 0);
                }
                grid.MinWidth = 150;
                // The width follows the same rule as listboxesScrollViewer_SizeChanged, clamped at
                // 0, while MinWidth keeps the column at least 150 px wide.
                grid.Width = Math.Max(0, ((listboxesScrollViewer.ActualWidth * LISTBOX_PERCENT_WIDTH) - grid.Margin.Left - grid.Margin.Right));


                Label label = new Label();
                label.Content = container.Name;
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.Style = (Style)this.FindResource("containerLabelStyle");

                currentLB = new ListBox();
                currentLB.ItemsSource = list;
                currentLB.DisplayMemberPath = "Name";
                currentLB.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Visible);
                currentLB.ItemContainerStyle = (Style)this.FindResource("containerListBoxItemStyle");
                // Selection drives navigation, and the preview mouse handlers implement the custom
                // click selection and drag start.
                currentLB.SelectionChanged += new SelectionChangedEventHandler(containerListBox_SelectionChanged);
                currentLB.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(mediaListBox_PreviewMouseLeftButtonDown);
                currentLB.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(mediaListBox_PreviewMouseLeftButtonUp);
                currentLB.PreviewMouseMove += new MouseEventHandler(mediaListBox_PreviewMouseMove);

                // add in the label and the list to this grid, and add the grid to our collection
                Grid.SetRow(label, 0);
                Grid.SetRow(currentLB, 1);
                grid.Children.Add(label);
                grid.Children.Add(currentLB);

                // Adding to m_containerGrids and to the stack panel together keeps the two in the
                // same order.
                m_containerGrids.Add(grid);

                // The first folder column hides the noFoldersArea element.
                if (m_containerGrids.Count == 1)
                {
                    noFoldersArea.Visibility = Visibility.Hidden;
                }

                // insert it into our stackpanel...
                folderViewStackPanel.Children.Add(grid);

                // Layout is forced so that ScrollToRightEnd sees the width of the new column.
                folderViewStackPanel.InvalidateVisual();
                folderViewStackPanel.UpdateLayout();

                listboxesScrollViewer.ScrollToRightEnd();
            }

            // if our flat list is all loaded, try for a selction restore, here...
            if (list.TotalSize == list.LoadedCount)
            {
                // Index 0 is the default. When the front restore ID is found in this list, its
                // position is used and the ID is popped; otherwise the queue is left as it was.
                // For example, with queue [b, c] and list [a, b], index 1 is selected and the
                // queue becomes [c].
                int index = 0;
                if (m_containersToRestore.Count > 0 && currentLB != null)
                {
                    for (int i = 0; i < list.Count; i++ )
                    {
                        if (list.GetItem(i).UniqueID == m_containersToRestore[0])
                        {
                            index = i;
                            m_containersToRestore.RemoveAt(0);
                            break;
                        }
                    }
                }
                // Selection is posted to the dispatcher with a 100 ms sleep on the UI thread.
                // Setting SelectedIndex fires containerListBox_SelectionChanged, which opens the
                // next level, so the restore proceeds one level per loaded list.
                if (list.Count > 0 && currentLB != null)
                {
                    // Started getting exceptions trying to set the index if this not separated from the load
                    //   under heavy load. Maybe it is adding to the queue before the items aree done loading.
                    SetIndexDelegate setIndex = ((int indexParm) =>
                    {
                        System.Threading.Thread.Sleep(100);
                        currentLB.SelectedIndex = indexParm;
                    }
                        );
                    currentLB.Dispatcher.BeginInvoke(setIndex, index);
                }

            }
        } // createListboxIfNecessary

        /// <summary>
        /// Signature used to pass the index to the posted selection lambda.
        /// </summary>
        private delegate void SetIndexDelegate(int index);

        //==============================================================
        private void DeleteDisplayedGrids()
        {
            // Each list box is unbound from its lazy list before its grid leaves the stack panel.
            // The tracking list is then emptied so it matches the panel.
            foreach (Grid grid in m_containerGrids)
            {
                PVMediaItemContainerM container = grid.Tag as PVMediaItemContainerM;
                if (null != container)
                {
                    ListBox lb = grid.Children[1] as ListBox;
                    if (null != lb)
                    {
                        lb.ItemsSource = null;
                    }
                }
                folderViewStackPanel.Children.Remove(grid);
            }
            m_containerGrids.Clear();
        }

        //==============================================================
        private void mediaListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // GetPosition(null) gives a position relative to the window root, which the mouse-move
            // handler compares against.
            m_dragStartPoint = e.GetPosition(null);

            ListBox lb = sender as ListBox;

            ListBoxItem lbItem = VisualTreeHelperExtensions.FindAncestor<ListBoxItem>(e.OriginalSource as UIElement);
            // Presses outside any item leave the default ListBox behavior and the Tag untouched.
            if (null == lbItem)
            {
                return;
            }

            // Tag holds the pressed item between button down and button up, and is set again only
            // if mouse capture succeeds below.
            lb.Tag = null;

            // The second press of a double click returns here, without capture, so
            // MouseDoubleClick handling is not disturbed.
            if (e.ClickCount > 1)
            {
                return;
            }
            if (lb.SelectionMode == SelectionMode.Single)
            {
                lbItem.IsSelected = true;
            }
            else
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    // Shift selects the inclusive range between the clicked index and the index of
                    // the current SelectedItem; for example, clicking 5 with 2 selected selects 2
                    // through 5. Without a prior selection only the clicked item is selected.
                    Int32 start = lb.ItemContainerGenerator.IndexFromContainer(lbItem);
                    Int32 end = start;
                    if (null != lb.SelectedItem)
                    {
                        ListBoxItem selectedLbItem = (ListBoxItem)lb.ItemContainerGenerator.ContainerFromItem(lb.SelectedItem);
                        end = lb.ItemContainerGenerator.IndexFromContainer(selectedLbItem);
                        lb.SelectedItems.Clear();
                    }
                    for (int i = Math.Min(start, end); i <= Math.Max(start, end); i++)
                    {
                        ListBoxItem item = (ListBoxItem)lb.ItemContainerGenerator.ContainerFromIndex(i);
                        item.IsSelected = true;
                    }
                    e.Handled = true;
                }
                else
                {
                    // Ctrl adds the clicked item to the selection without deselecting anything,
                    // and marks the event handled.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        lbItem.IsSelected = true;
                        e.Handled = true;
                    }
                    else
                    {
                        // A plain click replaces the selection with the clicked item.
                        lb.SelectedItems.Clear();
                        lbItem.IsSelected = true;
                    }
                }
            }
            // Capture routes the following move and up events to this list box, and the Tag is
            // kept only when capture succeeds.
            if (lb.CaptureMouse())
            {
                e.Handled = true;
                lb.Tag = lbItem;
            }
        }

        //==============================================================
        private void mediaListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListBox lb = sender as ListBox;
            // Button up clears the Tag, releases capture and gives keyboard focus to the pressed
            // item, but only when the press set a Tag and capture is still held.
            ListBoxItem lbItem = (ListBoxItem)lb.Tag;
            lb.Tag = null;
            if (lbItem == null || !lb.IsMouseCaptured)
            {
                return;
            }
            e.Handled = true;
            lb.ReleaseMouseCapture();

            if (!lbItem.IsKeyboardFocused)
            {
                lbItem.Focus();
            }
        }

        
        //==============================================================
        private void mediaListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            ListBox lb = sender as ListBox;
            // Drags can start only while the list box holds the capture taken on button down.
            if (!lb.IsMouseCaptured)
            {
                return;
            }

            e.Handled = true;
            Point mousePos = e.GetPosition(null);
            // The drag starts once either axis moves past the system minimum drag distance while
            // the left button is down.
            Vector diff = m_dragStartPoint - mousePos;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    if (lb.SelectedItems.Count > 0 )
                    {
                        InitializeDragAndDrop(lb.SelectedItems, lb);
                    }
                }
            }
        }

        //==============================================================
        private void InitializeDragAndDrop(IList iList, FrameworkElement source)
        {
            // Copies the selected items into a PVMediaItemListM under the "PVMediaItemList" data
            // format with a Copy effect. DoDragDrop returns when the drop operation ends.
            PVMediaItemListM list = new PVMediaItemListM();
            foreach (PVMediaItemM item in iList)
            {
                list.Add(item);
            }
            DataObject dragData = new DataObject("PVMediaItemList", list);

            DragDrop.DoDragDrop(source, dragData, DragDropEffects.Copy);
        }

        //==============================================================
        private void listboxesScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Recomputes every folder column's width from the viewer width, so each stays a third
            // of it minus its margins.
            foreach (Grid grid in m_containerGrids)
            {
                grid.Width = Math.Max(0, ((listboxesScrollViewer.ActualWidth * LISTBOX_PERCENT_WIDTH) - grid.Margin.Left- grid.Margin.Right));
            }
        }

        //==============================================================
        private void ThumbnailListBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Publishes the thumbnail selection count to the controller whenever the thumbnail
            // list becomes visible.
            if (thumbnailListBox.IsVisible)
            {
                MMAppController controller = (Application.Current as IMMAppController).Controller;
                controller.CurrentSelectionCount = thumbnailListBox.SelectedItems.Count;
            }
        }

        //==============================================================
        private void folderView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // On show, any pending drop timer is cancelled. The view rebuilds if the top container
            // changed or the grids were dropped while hidden; otherwise it only republishes the
            // item count.
            if (IsVisible)
            {
                if (m_invisibilityTimer != null)
                {
                    m_invisibilityTimer.Stop();
                    m_invisibilityTimer = null;
                }
                if (m_topContainerChangedWhileInvisible)
                {
                    HandleTopContainerChanged();
                }
                else
                {
                    MMAppController controller = (Application.Current as IMMAppController).Controller;
                    controller.CurrentItemCount = (CurrentContainer!=null) ? CurrentContainer.NonContainerChildren.Count : 0;

                }
                if (!m_restoredPreviousState)
                {
                    m_restoredPreviousState = true;
                }
            }
            else
            {
                // On hide, the flag is reset and the five-minute drop timer is started; if the
                // control is still hidden when it fires, the grids are released.
                m_topContainerChangedWhileInvisible = false;
                m_invisibilityTimer = new DispatcherTimer();
                m_invisibilityTimer.Tick += new EventHandler(invisibilityTimer_Tick);
                m_invisibilityTimer.Interval = new TimeSpan(0, 5, 0); // 5 minutes until we delete and go empty
                m_invisibilityTimer.Start();
            }
        }
        //==============================================================
        public void RefreshUI()
        {
            // Reruns the top-container handling, which rebuilds when visible and otherwise only
            // sets the flag for the next show.
            HandleTopContainerChanged();
        }
    }
}
