/*
 * Shows the current media-type container's items as thumbnails and keeps the app controller's item
 * and selection counts in step with what is shown. HandleMediaTypeContainerChanged does the
 * central work. It runs when the controller's container changes, when the control becomes visible,
 * when the container's children change, or on RefreshUI, and it resolves TopContainer to a special
 * folder chosen by media type. Actions in the list either navigate into a container, queue items
 * on the current renderer, or raise bubbling routed events for ancestors to handle. When the
 * current renderer is local and offline, playing starts the renderer process and retries on a
 * one-second timer. After five minutes hidden, the control lets go of its containers.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MediaManager.Events;
using PVControlPointManagedLibrary;

namespace MediaManager.Views
{
    /// <summary>
    /// Interaction logic for ThumbnailView.xaml
    /// </summary>
    public partial class ThumbnailView : UserControl, IMediaListProvider
    {
        #region TopContainer dependency property

        /// <summary>
        /// The container whose AllChildren the control presents; its change callback keeps a single
        /// AllChildren subscription and the controller's item count current.
        /// </summary>
        public static readonly DependencyProperty TopContainerProperty = DependencyProperty.Register(
            "TopContainer", typeof (PVMediaItemContainerM), typeof (ThumbnailView),
            new PropertyMetadata(null, TopContainerChanged));


        /// <summary>
        /// Bubble routing lets any ancestor element handle these requests through AddHandler, so
        /// this control only announces them and does not do the work itself.
        /// </summary>
        public static readonly RoutedEvent AddToFavoritesRequestedEvent = EventManager.RegisterRoutedEvent("AddToFavoritesRequested", 
                                    RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ThumbnailView));

        public event RoutedEventHandler AddToFavoritesRequested
        {
            add { AddHandler(AddToFavoritesRequestedEvent, value); }
            remove { RemoveHandler(AddToFavoritesRequestedEvent, value); }
        }

        /// <summary>
        /// Raised by playOnSelectedDevice_DoubleClick only when the current renderer is not the
        /// local, offline case; handlers do the playback.
        /// </summary>
        public static readonly RoutedEvent MediaItemDoubleClickedEvent = EventManager.RegisterRoutedEvent("MediaItemDoubleClicked",
                                    RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ThumbnailView));

        public event RoutedEventHandler MediaItemDoubleClicked
        {
            add { AddHandler(MediaItemDoubleClickedEvent, value); }
            remove { RemoveHandler(MediaItemDoubleClickedEvent, value); }
        }

        public static readonly RoutedEvent MediaItemPreviewRequestedEvent = EventManager.RegisterRoutedEvent("MediaItemPreviewRequested",
                            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ThumbnailView));

        public event RoutedEventHandler MediaItemPreviewRequested
        {
            add { AddHandler(MediaItemPreviewRequestedEvent, value); }
            remove { RemoveHandler(MediaItemPreviewRequestedEvent, value); }
        }

        /// <summary>
        /// Raised with MediaItemListEventArgs carrying the selected items and the destination
        /// server picked from the context menu.
        /// </summary>
        public static readonly RoutedEvent CopyItemsToServerRequestedEvent = EventManager.RegisterRoutedEvent("CopyItemsToServerRequested",
                            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ThumbnailView));

        public event RoutedEventHandler CopyItemsToServerRequested
        {
            add { AddHandler(CopyItemsToServerRequestedEvent, value); }
            remove { RemoveHandler(CopyItemsToServerRequestedEvent, value); }
        }

        public PVMediaItemContainerM TopContainer
        {
            get { return (PVMediaItemContainerM)GetValue(TopContainerProperty); }
            set { SetValue(TopContainerProperty, value); }
        }

        /// <summary>
        /// Static property-changed callback; it forwards to the instance overload so the
        /// subscription logic can use instance fields.
        /// </summary>
        private static void TopContainerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ThumbnailView thumbnailView = (ThumbnailView)d;
            thumbnailView.TopContainerChanged(e);
        }


        /// <summary>
        /// Removing the handler from the old container before adding it to the new one keeps the
        /// count tied to the displayed container only; a null new value sets the count to 0.
        /// </summary>
        private void TopContainerChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null)
            {
                ((PVMediaItemContainerM)e.OldValue).AllChildren.CollectionChanged -= TopContainerAllChildren_CollectionChanged;
            }
            if (e.NewValue != null)
            {
                ((PVMediaItemContainerM)e.NewValue).AllChildren.CollectionChanged += TopContainerAllChildren_CollectionChanged;
            }

            m_controller.CurrentItemCount = (e.NewValue != null) ? ((PVMediaItemContainerM)e.NewValue).AllChildren.Count : 0;
        }

        /// <summary>
        /// Reads TopContainer rather than the sender; because the old subscription is removed on
        /// every change, the sender is the current TopContainer.
        /// </summary>
        private void TopContainerAllChildren_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            m_controller.CurrentItemCount = TopContainer.AllChildren.Count;
        }
        #endregion TopContainer dependency property


        /// <summary>
        /// The controller container last resolved; it also holds the ContainerChildren subscription
        /// while the special folder cannot be found yet.
        /// </summary>
        private PVMediaItemContainerM m_currentMediaTypeContainer;
        private MMAppController m_controller;
        /// <summary>
        /// Started when the control is hidden and cancelled if it becomes visible again before the
        /// five minutes run out.
        /// </summary>
        private DispatcherTimer m_invisibilityTimer;

        /// <summary>
        /// The retry timer and its counter are shared by the double-click and menu play paths, so a
        /// retry started by one blocks a new timer for the other.
        /// </summary>
        private DispatcherTimer m_retryOnLocalQueueTimer;
        private int m_retryOnLocalQueueCount;

        public ThumbnailView()
        {
            InitializeComponent();

            // Outside an IMMAppController application m_controller stays null, and
            // HandleMediaTypeContainerChanged then returns at once on every call.
            if (Application.Current is IMMAppController)
            {
                m_controller = (Application.Current as IMMAppController).Controller;
                m_controller.CurrentMediaTypeContainerChanged += Controller_CurrentMediaTypeContainerChanged;
            }
            // Returns early while the control is not visible; OnIsVisibleChanged repeats the call
            // once it is shown.
            HandleMediaTypeContainerChanged();
        }

        #region External API

        public void RefreshUI()
        {
            HandleMediaTypeContainerChanged();
        }
        #endregion External API

        #region Event handling

        private void Controller_CurrentMediaTypeContainerChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            HandleMediaTypeContainerChanged();
        }

        private void HandleMediaTypeContainerChanged()
        {
            // Hidden controls do no work; the visibility handler catches up when the control is
            // shown again.
            if (!this.IsVisible || m_controller == null)
            {
                return;
            }

            // Clearing the field here means the comparison below is true on every call that passes
            // the next null check, so TopContainer is looked up again each time.
            if (m_currentMediaTypeContainer != null)
            {
                m_currentMediaTypeContainer.ContainerChildren.CollectionChanged -= ContainerChildren_CollectionChanged;
                m_currentMediaTypeContainer = null;
            }

            // Without a container or a server there is nothing to show, so both counts go to zero
            // and the list is emptied.
            if (m_controller.CurrentMediaTypeContainer == null || m_controller.CurrentServer == null)
            {
                m_controller.CurrentItemCount = 0;
                m_controller.CurrentSelectionCount = 0;
                TopContainer = null;
                return;
            }

            if (m_controller.CurrentMediaTypeContainer != m_currentMediaTypeContainer || GetValue(TopContainerProperty) == null)
            {
                m_currentMediaTypeContainer = m_controller.CurrentMediaTypeContainer;

                if (m_currentMediaTypeContainer != null)
                {
                    // For example, MUSIC looks up the albums bookmark inside the media-type
                    // container; a media type outside these three cases leaves TopContainer at its
                    // previous value.
                    switch (m_controller.CurrentMediaType)
                    {
                        case MEDIA_ITEM_M_TYPE.MUSIC:
                            TopContainer = m_currentMediaTypeContainer.FindChildContainer(m_controller.CurrentServer.GetContainerBookmark(PVMediaServerM.SPECIAL_FOLDER_MUSIC_ALBUMS_M));
                            break;
                        case MEDIA_ITEM_M_TYPE.PHOTO:
                            TopContainer = m_currentMediaTypeContainer.FindChildContainer(m_controller.CurrentServer.GetContainerBookmark(PVMediaServerM.SPECIAL_FOLDER_ALL_PHOTOS_M));
                            break;
                        case MEDIA_ITEM_M_TYPE.VIDEO:
                            TopContainer = m_currentMediaTypeContainer.FindChildContainer(m_controller.CurrentServer.GetContainerBookmark(PVMediaServerM.SPECIAL_FOLDER_ALL_VIDEOS_M));
                            break;
                    }
                    // The special folder may not be loaded yet; subscribing to ContainerChildren
                    // makes ContainerChildren_CollectionChanged rerun this method, which repeats
                    // the lookup once children arrive.
                    if (GetValue(TopContainerProperty) == null)
                    {
                        m_currentMediaTypeContainer.ContainerChildren.CollectionChanged += ContainerChildren_CollectionChanged;

                        //Touch NumContainerChildren to ensure we get a collection changed event
                        int x = m_currentMediaTypeContainer.NumContainerChildren;
                    }
                }
                else
                {
                    TopContainer = null;
                }
            }

            // The selection count is reset because the list's contents may have been replaced.
            m_controller.CurrentItemCount = (GetValue(TopContainerProperty) == null) ? 0 : TopContainer.AllChildren.Count;
            m_controller.CurrentSelectionCount = 0;
        }

        /// <summary>
        /// Reruns the whole resolution; that run first detaches this handler, and attaches it again
        /// only if the folder is still missing.
        /// </summary>
        private void ContainerChildren_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            HandleMediaTypeContainerChanged();
        }

        private void albumsButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void artistsButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void genresButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void allButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Becoming visible cancels any pending release and refreshes the view, while becoming
        /// hidden starts the delayed release.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                if (m_invisibilityTimer != null)
                {
                    m_invisibilityTimer.Stop();
                    m_invisibilityTimer = null;
                }
                HandleMediaTypeContainerChanged();
            }
            else
            {
                m_invisibilityTimer = new DispatcherTimer();
                m_invisibilityTimer.Tick += invisibilityTimer_Tick;
                // Five minutes: hours, minutes, seconds.
                m_invisibilityTimer.Interval = new TimeSpan(0, 5, 0);
                m_invisibilityTimer.Start();
            }
        }

        private void thumbnailListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the selection becomes empty, CurrentItem is kept and, while the list is shown,
            // the selection count drops to 0.
            if(thumbnailListBox.SelectedItem != null && Application.Current is IMMAppController)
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
        /// Acts only while a retry is pending. Stopping and clearing the timer first lets
        /// playOnSelectedDevice_DoubleClick start another one if the renderer is still offline.
        /// </summary>
        private void retryPlayOnSelectedDevice_DoubleClick(object sender, EventArgs e)
        {
            if (m_retryOnLocalQueueTimer == null)
            {
                return;
            }
            m_retryOnLocalQueueTimer.Stop();
            m_retryOnLocalQueueTimer = null;
            playOnSelectedDevice_DoubleClick();
        }

        #pragma warning disable 612,618
        /// <summary>
        /// Trace with an offline local renderer, starting with the count at 0: launch the renderer,
        /// start a 1-second timer, count 1. Later ticks raise the count to 2 and then 3. With the
        /// count at 3, the next attempt resets it to 0 and starts no timer. Any online renderer
        /// resets the count and raises the event.
        /// </summary>
        private void playOnSelectedDevice_DoubleClick()
        {
            MMAppController controller = (Application.Current as IMMAppController).Controller;
            if (controller.CurrentRenderer != null && controller.CurrentRenderer.IsLocal && controller.CurrentRenderer.IsRalvizaRenderer && controller.CurrentRenderer.IsOffline)
            {
                // Starts the renderer process minimized before scheduling a retry, giving it time
                // to come online.
                MainWindow.LaunchRendererProc(ProcessWindowStyle.Minimized);
                if (m_retryOnLocalQueueTimer == null && 3 > m_retryOnLocalQueueCount)
                {
                    m_retryOnLocalQueueTimer = new DispatcherTimer();
                    m_retryOnLocalQueueTimer.Tick += retryPlayOnSelectedDevice_DoubleClick;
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
                RaiseEvent(new RoutedEventArgs(MediaItemDoubleClickedEvent, this));
            }
        }
        #pragma warning restore

        /// <summary>
        /// Double-clicking a container navigates into it, because setting TopContainer
        /// re-subscribes and updates the item count; other items go to the play path, and an empty
        /// selection does nothing.
        /// </summary>
        private void thumbnailListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            PVMediaItemM mediaItem = thumbnailListBox.SelectedItem as PVMediaItemM;
            if(mediaItem is PVMediaItemContainerM)
            {
                TopContainer = mediaItem as PVMediaItemContainerM;
            }
            else if(mediaItem != null)
            {
                playOnSelectedDevice_DoubleClick();
            }
        }


        /// <summary>
        /// Fires once. Only if the control is still hidden are the references dropped, and the null
        /// TopContainer makes the next HandleMediaTypeContainerChanged rebuild the view.
        /// </summary>
        private void invisibilityTimer_Tick(object sender, EventArgs e)
        {
            m_invisibilityTimer.IsEnabled = false;
            m_invisibilityTimer = null;

            if (!this.IsVisible)
            {
                if (m_currentMediaTypeContainer != null)
                {
                    m_currentMediaTypeContainer.ContainerChildren.CollectionChanged -= ContainerChildren_CollectionChanged;
                }
                m_currentMediaTypeContainer = null;
                TopContainer = null;
            }
        }

        /// <summary>
        /// The copy submenu is found by comparing each header's text with the localized string, so
        /// it is only filled if the XAML header matches that string exactly.
        /// </summary>
        void containerListboxContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            MenuItem copyToMenu = null;
            foreach (object itemObject in (sender as ListBoxItem).ContextMenu.Items)
            {
                if (itemObject is MenuItem)
                {
                    if ((itemObject as MenuItem).Header.ToString() == MediaManager.Locale.UIStrings.MenuItemCopyItemsToServer)
                    {
                        copyToMenu = itemObject as MenuItem;
                        break;
                    }
                }
            }

            // Populate menu based on server items
            if (copyToMenu != null)
            {
                PVMediaServerListM allServers = PVControlPointM.GetInstance().GetServerList();
                MMAppController controller = (Application.Current as IMMAppController).Controller;
                PVMediaServerM selectedServer = controller.CurrentServer;
                // Cleared and rebuilt on every opening, so the server list reflects the servers
                // present at that moment.
                copyToMenu.Items.Clear();

                // A media type outside the three cases keeps uploadType at 0, so the mask test
                // below fails and no server is listed.
                int uploadType = 0;
                switch (m_controller.CurrentMediaType)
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

                for (int i = 0; i < allServers.Count(); i++)
                {
                    PVMediaServerM server = allServers.GetServer(i);

                    // A server is offered only if it is not the current one, handles playlists and
                    // has the upload bit for this media type; for example, a photo view needs the
                    // photo upload bit in UploadCapabilities.
                    if ((server.UniqueId != selectedServer.UniqueId) && (server.HandlesPlaylists) && ((server.UploadCapabilities & uploadType) != 0))
                    {
                        MenuItem serverItem = new MenuItem();
                        serverItem.Header = server.Name;
                        serverItem.Tag = server;
                        serverItem.Click += copyItemsToServer_Click;
                        copyToMenu.Items.Add(serverItem);
                    }
                }
                // Disabled when no server qualifies or a copy is already running.
                copyToMenu.IsEnabled = (copyToMenu.Items.Count > 0 && !controller.CopyInProgress);
            }
        }


        /// <summary>
        /// The Tag holds the server stored when the menu was built; every currently selected item
        /// goes into the request, not just the clicked one.
        /// </summary>
        void copyItemsToServer_Click(object sender, RoutedEventArgs e)
        {
            PVMediaServerM destinationServer = (sender as MenuItem).Tag as PVMediaServerM;

            if (destinationServer != null)
            {
                PVMediaItemListM copyItemsList = new PVMediaItemListM();
                foreach (PVMediaItemM mediaItem in thumbnailListBox.SelectedItems)
                {
                    copyItemsList.Add(mediaItem);
                }

                MediaItemListEventArgs copyToServerArgs = new MediaItemListEventArgs(ThumbnailView.CopyItemsToServerRequestedEvent, this);
                copyToServerArgs.ItemsList = copyItemsList;
                copyToServerArgs.Server = destinationServer;

                RaiseEvent(copyToServerArgs);
            }
        }

        /// <summary>
        /// Takes the item from the menu item's DataContext, so only a container bound to the menu
        /// raises the request.
        /// </summary>
        void addFavorite_Click(object sender, RoutedEventArgs e)
        {
            PVMediaItemContainerM item = (sender as MenuItem).DataContext as PVMediaItemContainerM;
            if (item != null)
            {
                RaiseEvent(new AddToFavoritesEventArgs(AddToFavoritesRequestedEvent, this, item));
            }
        }

        /// <summary>
        /// The same retry pattern as the double-click path, but it re-enters the menu handler,
        /// passing the original sender and null event args.
        /// </summary>
        void retryPlayOnSelectedDevice_Click(object sender, EventArgs e)
        {
            if (m_retryOnLocalQueueTimer == null)
            {
                return;
            }
            m_retryOnLocalQueueTimer.Stop();
            m_retryOnLocalQueueTimer = null;
            playOnSelectedDevice_Click(sender, null);
        }

        #pragma warning disable 612,618
        /// <summary>
        /// Needs at least one selected item and a current renderer; otherwise the click does
        /// nothing.
        /// </summary>
        void playOnSelectedDevice_Click(object sender, RoutedEventArgs e)
        {
            if (thumbnailListBox.SelectedItems.Count > 0 && m_controller.CurrentRenderer != null)
            {
                if (m_controller.CurrentRenderer.IsLocal && m_controller.CurrentRenderer.IsRalvizaRenderer && m_controller.CurrentRenderer.IsOffline)
                {
                    MainWindow.LaunchRendererProc(ProcessWindowStyle.Minimized);
                    if (m_retryOnLocalQueueTimer == null && 3 > m_retryOnLocalQueueCount)
                    {
                        m_retryOnLocalQueueTimer = new DispatcherTimer();
                        m_retryOnLocalQueueTimer.Tick += retryPlayOnSelectedDevice_Click;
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

                    // The media type is always checked, while CanPlayItem is checked only when
                    // exactly one item is selected, so a multi-selection skips the per-item check.
                    if (!m_controller.CurrentRenderer.IsMediaTypeSupported(m_controller.CurrentMediaType)
                         || ((thumbnailListBox.SelectedItems.Count == 1) && !m_controller.CurrentRenderer.CanPlayItem(thumbnailListBox.SelectedItem as PVMediaItemM)))
                    {
                        MessageBox.Show(MediaManager.Locale.UIStrings.CannotPlayItem, MediaManager.Themes.ApplicationThemes.ProgramTitle);
                        return;
                    }

                    PVMediaItemListM enqueueList = new PVMediaItemListM();
                    foreach (PVMediaItemM mediaItem in thumbnailListBox.SelectedItems)
                    {
                        if (mediaItem != null)
                        {
                            enqueueList.Add(mediaItem);
                        }
                    }
                    if (enqueueList.Count > 0)
                    {
                        // Clearing first makes the selection replace the renderer's queue instead
                        // of appending to it.
                        m_controller.CurrentRenderer.ClearQueue();
                        m_controller.CurrentRenderer.AddItemsToQueue(enqueueList, -1, true);
                    }
                }
            }
        }
        #pragma warning restore

        /// <summary>
        /// Only non-container items raise a preview request, and the event args carry only this
        /// control as source.
        /// </summary>
        void previewItem_Click(object sender, RoutedEventArgs e)
        {
            PVMediaItemM item = (sender as MenuItem).DataContext as PVMediaItemM;
            if (item != null && !item.IsContainer)
            {
                RaiseEvent(new RoutedEventArgs(ThumbnailView.MediaItemPreviewRequestedEvent, this));
            }
        }

        #endregion Event handling

        #region IMediaListProvider Implementation

        /// <summary>
        /// Returns up to maxNumItems items starting at the selected index, or null when nothing is
        /// selected or the source is not a lazy list. For example, with index 5, maxNumItems 3 and
        /// 10 items, it returns items 5, 6 and 7; if item 6 is still LoadingItem, only item 5 is
        /// returned. A maxNumItems of 0 gives an empty list.
        /// </summary>
        public PVMediaItemListM GetListOfItems(uint maxNumItems)
        {
            if (thumbnailListBox.SelectedIndex == -1)
            {
                return null;
            }
            PVLazyLoadedMediaItemListM lazyList = thumbnailListBox.ItemsSource as PVLazyLoadedMediaItemListM;
            if (lazyList == null)
            {
                return null;
            }
            PVMediaItemListM retVal = new PVMediaItemListM();

            for (int i = thumbnailListBox.SelectedIndex; i < lazyList.Count && retVal.Count < maxNumItems; i++)
            {
                PVMediaItemM item = lazyList.GetItem(i);
                if (item == PVMediaServerM.LoadingItem)
                {
                    // We don't have all the items yet, so return what we have.
                    break;
                }
                else
                {
                    retVal.Add(lazyList[i]);
                }
            }

            return retVal;
        }
        #endregion IMediaListProvider Implementation
    }
}
