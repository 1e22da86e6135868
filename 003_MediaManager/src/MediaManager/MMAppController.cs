/*
 * A WPF dependency object that holds the media manager's current selection: server, media type,
 * type container, renderer, bookmark, item and item counts. Setting CurrentServer drives the rest.
 * The controller subscribes to that server's events and asks it for its media-type list. When the
 * matching "all available" result arrives, it picks the container whose name fits
 * CurrentMediaType. Most property changes write the selection's id into the application settings
 * and raise a matching .NET event. m_cleaningUp and m_mediaTypeContainersRequestId are shared
 * between the property callbacks, so Cleanup can clear everything without overwriting the saved
 * selection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PVControlPointManagedLibrary;
using MediaManager.Locale;

namespace MediaManager
{
    // EVENT ARGS DEFINITIONS   ++================================================================++
    public class ExpiredServerEventArgs : System.EventArgs
    {
        /// <summary>
        /// Carries the server an expired-server notification refers to; the value is fixed at
        /// construction and exposed read-only.
        /// </summary>
        public ExpiredServerEventArgs(PVMediaServerM server) { m_server = server; }
        public PVMediaServerM Server { get { return m_server; } }
        private PVMediaServerM m_server;
    }
    // ==============================================================================================
    // == MMAppController Definition ================================================================

    public class MMAppController : DependencyObject
    {           
        // DEPENDENCY PROPERTIES ======================================================   
        // CurrentBookmark    
        public static readonly DependencyProperty CurrentBookmarkProperty = 
                DependencyProperty.Register("CurrentBookmark", 
                typeof(PVMediaItemContainerM), typeof(MMAppController),
                new PropertyMetadata(null, new PropertyChangedCallback(OnCurrentBookmarkChanged))); 

        /// <summary>
        /// The container's UniqueID is saved as LastSelectedBookmarkId whenever this changes, and
        /// cleared when it becomes null, except during Cleanup.
        /// </summary>
        public PVMediaItemContainerM CurrentBookmark
        {
            get{ return (PVMediaItemContainerM)GetValue(CurrentBookmarkProperty); }
            set{ SetValue(CurrentBookmarkProperty, value); }
        }

        // CurrentItem
        public static readonly DependencyProperty CurrentItemProperty = 
                DependencyProperty.Register("CurrentItem", typeof(PVMediaItemM), typeof(MMAppController),
                new PropertyMetadata(null, new PropertyChangedCallback(OnCurrentItemChanged))); 

        public PVMediaItemM CurrentItem
        {
            get{ return (PVMediaItemM)GetValue(CurrentItemProperty); }
            set{ SetValue(CurrentItemProperty, value); }
        }

        // CurrentMediaType
        public static readonly DependencyProperty CurrentMediaTypeProperty = DependencyProperty.Register("CurrentMediaType", typeof(MEDIA_ITEM_M_TYPE), typeof(MMAppController),
            new PropertyMetadata(Properties.Settings.Default.LastSelectedMediaType, new PropertyChangedCallback(OnCurrentMediaTypeChanged)));

        /// <summary>
        /// Raised after the new type is saved to settings but before the matching container is
        /// looked up, so handlers still see the previous CurrentMediaTypeContainer.
        /// </summary>
        public event DependencyPropertyChangedEventHandler CurrentMediaTypeChanged;

        /// <summary>
        /// Its default comes from the LastSelectedMediaType setting as read when the static
        /// property field is initialised, so a later change to that setting does not alter the
        /// default.
        /// </summary>
        public MEDIA_ITEM_M_TYPE CurrentMediaType
        {
            get { return (MEDIA_ITEM_M_TYPE)GetValue(CurrentMediaTypeProperty); }
            set { SetValue(CurrentMediaTypeProperty, value); }
        }

        // CurrentMediaTypeContainer - based on current server and type
        public static readonly DependencyProperty CurrentMediaTypeContainerProperty = 
                DependencyProperty.Register("CurrentMediaTypeContainer", 
                typeof(PVMediaItemContainerM), typeof(MMAppController),
                new PropertyMetadata(null, new PropertyChangedCallback(OnCurrentMediaTypeContainerChanged))); 

        /// <summary>
        /// Raised on every change except during Cleanup, including when the container becomes null
        /// because the server is gone or has no matching container.
        /// </summary>
        public event DependencyPropertyChangedEventHandler CurrentMediaTypeContainerChanged;

        /// <summary>
        /// Normally set only by SyncMediaTypeAndContainer, from the current server's
        /// MediaTypesList; InvalidateData and a null server clear it.
        /// </summary>
        public PVMediaItemContainerM CurrentMediaTypeContainer
        {
            get{ return (PVMediaItemContainerM)GetValue(CurrentMediaTypeContainerProperty); }
            set{ SetValue(CurrentMediaTypeContainerProperty, value); }
        }

        // CurrentRenderer
        public static readonly DependencyProperty CurrentRendererProperty =
                DependencyProperty.Register("CurrentRenderer", typeof(PVMediaRendererM), typeof(MMAppController),
                new PropertyMetadata(null, new PropertyChangedCallback(OnCurrentRendererChanged))); 

        /// <summary>
        /// Raised only when the old and new renderer are different references and the controller is
        /// not cleaning up.
        /// </summary>
        public event DependencyPropertyChangedEventHandler CurrentRendererChanged;

        public PVMediaRendererM CurrentRenderer
        {
            get { return (PVMediaRendererM)GetValue(CurrentRendererProperty); }
            set { SetValue(CurrentRendererProperty, value); }
        }

        // CurrentServer - change this dependency property to drive the GUI contents
        public static readonly DependencyProperty CurrentServerProperty =
                DependencyProperty.Register("CurrentServer", typeof(PVMediaServerM), typeof(MMAppController),
                new PropertyMetadata(null, new PropertyChangedCallback(OnCurrentServerChanged)));

        /// <summary>
        /// Raised only when a non-null server is set. Clearing the server does not raise it, and
        /// neither does a change during Cleanup.
        /// </summary>
        public event DependencyPropertyChangedEventHandler CurrentServerChanged;

        /// <summary>
        /// Assigning this unsubscribes from the old server, cancels its pending type-list request,
        /// subscribes to the new one and starts a new request.
        /// </summary>
        public PVMediaServerM CurrentServer
        {
            get { return (PVMediaServerM)GetValue(CurrentServerProperty); }
            set { SetValue(CurrentServerProperty, value); }
        }

        // CurrentItemCount and CurrentFormattedCounts go together - set Count and it updates Formatted.
        public static readonly DependencyProperty CurrentItemCountProperty = DependencyProperty.Register("CurrentItemCount", typeof(int), typeof(MMAppController),
            new PropertyMetadata(0, new PropertyChangedCallback(OnCurrentItemCountChanged)));

        /// <summary>
        /// The setter and the property-changed callback both rebuild CurrentFormattedCounts, so the
        /// text is also refreshed when bindings or SetValue change the count without going through
        /// this setter.
        /// </summary>
        public int CurrentItemCount
        {
            get { return (int)GetValue(CurrentItemCountProperty); }
            set
            {
                SetValue(CurrentItemCountProperty, value);
                UpdateCurrentFormattedCounts();
            }
        }
        public static readonly DependencyProperty CurrentSelectionCountProperty = DependencyProperty.Register("CurrentSelectionCount", typeof(int), typeof(MMAppController),
            new PropertyMetadata(0, new PropertyChangedCallback(OnCurrentSelectionCountChanged)));

        /// <summary>
        /// Works with CurrentItemCount. Once more than one item is selected, the formatted text
        /// shows both numbers instead of the item count alone.
        /// </summary>
        public int CurrentSelectionCount
        {
            get { return (int)GetValue(CurrentSelectionCountProperty); }
            set
            {
                SetValue(CurrentSelectionCountProperty, value);
                UpdateCurrentFormattedCounts();
            }
        }
        public static readonly DependencyProperty CurrentFormattedCountsProperty = DependencyProperty.Register("CurrentFormattedCounts", typeof(string), typeof(MMAppController),
            new PropertyMetadata("", new PropertyChangedCallback(OnCurrentFormattedCountsChanged)));
        /// <summary>
        /// Derived text only; UpdateCurrentFormattedCounts overwrites any value set directly as
        /// soon as either count changes.
        /// </summary>
        public string CurrentFormattedCounts
        {
            get { return (string)GetValue(CurrentFormattedCountsProperty); }
            set { SetValue(CurrentFormattedCountsProperty, value); }
        }

        public static readonly DependencyProperty CopyInProgressProperty = DependencyProperty.Register("CopyInProgress", typeof(bool), typeof(MMAppController),
            new PropertyMetadata(false, new PropertyChangedCallback(OnCopyInProgressChanged)));

        public bool CopyInProgress
        {
            get { return (bool)GetValue(CopyInProgressProperty); }
            set { SetValue(CopyInProgressProperty, value); }
        }

        // EVENTS   ================================================================================================================
        public event EventHandler ExpiredServerDetected;
        
        // Cleanup ================================================================================================
        public void Cleanup()
        {
            // While this flag is set, the change callbacks skip their settings writes and events,
            // so the last saved selection survives for the next run.
            m_cleaningUp = true;

            CurrentBookmark = null;
            CurrentItem = null;
            CurrentMediaTypeContainer = null;
            CurrentRenderer = null;
            // The server is cleared last. Its callback still unsubscribes from the old server and
            // cancels the pending request before it checks m_cleaningUp.
            CurrentServer = null;

            m_cleaningUp = false;
        }

        /// <summary>
        /// Clears the type container and item, then asks the server for the type list again. The
        /// container is set again by SyncMediaTypeAndContainer once the matching
        /// MEDIA_RESULT_ALL_AVAILABLE event arrives.
        /// </summary>
        public void InvalidateData()
        {
            // Cleared outside Cleanup, so its callback also sets LastSelectedMediaTypeContainerId
            // to null and raises CurrentMediaTypeContainerChanged.
            CurrentMediaTypeContainer = null;
            CurrentItem = null;

            if (CurrentServer != null)
            {
                // Any earlier request is cancelled first, so that only the newest request id can
                // match a result in OnServerEvent.
                if (m_mediaTypeContainersRequestId != -1)
                {
                    CurrentServer.CancelMediaRequest(m_mediaTypeContainersRequestId);
                }

                m_mediaTypeContainersRequestId = CurrentServer.RefreshMediaTypesList(CurrentMediaType);
            }
        }

        //==========================================================================================================================

        private bool m_cleaningUp = false;
        /// <summary>
        /// Id of the outstanding media-type-list request on the current server. A value of -1 means
        /// no request is pending.
        /// </summary>
        private int m_mediaTypeContainersRequestId = -1;

        //==========================================================================================================================


        private static void OnCurrentBookmarkChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // The static callbacks required by the dependency property system forward to instance
            // methods; an object of any other type is ignored.
            MMAppController me = sender as MMAppController;
            if (me != null)
                me.OnCurrentBookmarkChanged(e);
        }

        private void OnCurrentBookmarkChanged(DependencyPropertyChangedEventArgs e)
        {

            // Skipped during Cleanup, so clearing the bookmark leaves the saved bookmark id in
            // place.
            if (m_cleaningUp) return;

            PVMediaItemContainerM newContainer = e.NewValue as PVMediaItemContainerM;

            if (newContainer != null)
            {
                Properties.Settings.Default.LastSelectedBookmarkId = newContainer.UniqueID;
            }
            else
            {
                Properties.Settings.Default.LastSelectedBookmarkId = null;
            }
        }
        //===============================

        private static void OnCurrentItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) 
        {
            MMAppController me = sender as MMAppController;
            if (me != null) me.OnCurrentItemChanged(e);
        }

        private void OnCurrentItemChanged(DependencyPropertyChangedEventArgs e)
        {

        }
        //===============================

        private static void OnCurrentMediaTypeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            MMAppController me = sender as MMAppController;
            if (me != null)
                me.OnCurrentMediaTypeChanged(e);
        }

        private void OnCurrentMediaTypeChanged(DependencyPropertyChangedEventArgs e)
        {

            if (m_cleaningUp) return;

            // A boxed enum value is required; the saved type, the event and the container lookup
            // all use the new value.
            if (e.NewValue is MEDIA_ITEM_M_TYPE)
            {
                Properties.Settings.Default.LastSelectedMediaType = (MEDIA_ITEM_M_TYPE)e.NewValue;

                if (CurrentMediaTypeChanged != null)
                {
                    CurrentMediaTypeChanged(this, e);
                }

                // This reuses the server's already loaded MediaTypesList and makes no new request,
                // so a type switch selects the matching container at once if that list already
                // contains it.
                SyncMediaTypeAndContainer();
            }
        }
        //===============================

        private static void OnCurrentMediaTypeContainerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            MMAppController me = sender as MMAppController;
            if (me != null)
                me.OnCurrentMediaTypeContainerChanged(e);
        }

        private void OnCurrentMediaTypeContainerChanged(DependencyPropertyChangedEventArgs e)
        {

            // During Cleanup the saved container id is kept and no event is raised.
            if (m_cleaningUp) return;

            PVMediaItemContainerM newContainer = e.NewValue as PVMediaItemContainerM;

            if (newContainer != null)
            {
                Properties.Settings.Default.LastSelectedMediaTypeContainerId = newContainer.UniqueID;
            }
            else
            {
                Properties.Settings.Default.LastSelectedMediaTypeContainerId = null;
            }

            if (CurrentMediaTypeContainerChanged != null)
            {
                CurrentMediaTypeContainerChanged(this, e);
            }
        }
        //===============================

        private static void OnCurrentRendererChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            MMAppController me = sender as MMAppController;
            if (me != null) me.OnCurrentRendererChanged(e);
        }

        private void OnCurrentRendererChanged(DependencyPropertyChangedEventArgs e)
        {
            if (m_cleaningUp) return;

            PVMediaRendererM newRenderer = e.NewValue as PVMediaRendererM;
            PVMediaRendererM oldRenderer = e.OldValue as PVMediaRendererM;

            // The event fires only when the two values are different object references.
            if (newRenderer != oldRenderer && CurrentRendererChanged != null)
            {
                CurrentRendererChanged(this, e);
            }
        }
        //===============================

        private static void OnCurrentServerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            MMAppController me = sender as MMAppController;
            if (me != null) me.OnCurrentServerChanged(e);
        }

        private void OnCurrentServerChanged(DependencyPropertyChangedEventArgs e)
        {
            // The old server is cleaned up whether or not the controller is cleaning up, so no
            // event subscription or request is left behind on a server that is no longer current.
            PVMediaServerM newServer = e.NewValue as PVMediaServerM;
            PVMediaServerM oldServer = e.OldValue as PVMediaServerM;

            // ------ Clean up the old server
            if (oldServer != null)
            {
                // unsubscribe from event notifications from it
                oldServer.MediaServerEvent -= OnServerEvent;

                // stop the read operation if we have one active
                if (m_mediaTypeContainersRequestId != -1)
                {
                    oldServer.CancelMediaRequest(m_mediaTypeContainersRequestId);
                    // Reset so that the id of a cancelled request can no longer match a later
                    // result.
                    m_mediaTypeContainersRequestId = -1;
                }
            }

            // During Cleanup the new value is null, so nothing is saved and no event is raised.
            if (m_cleaningUp) return;

            // ------ Set up the new server
            if (newServer != null)
            {
                // Save last selected
                Properties.Settings.Default.LastSelectedServerId = newServer.UniqueId;

                if (CurrentServerChanged != null)
                {
                    CurrentServerChanged(this, e);
                }

                // listen to the events it generates
                newServer.MediaServerEvent += OnServerEvent;

                // The request id is kept so OnServerEvent can recognise the result, and so
                // InvalidateData or the next server change can cancel the request.
                m_mediaTypeContainersRequestId = newServer.RefreshMediaTypesList(CurrentMediaType);

            }
            else // newServer == null
            {
                // we don't have a server so we should hide the type list
                CurrentMediaTypeContainer = null;
            }
        }
        //===============================

        private void UpdateCurrentFormattedCounts()
        {
            // Example: selection 3 and item count 10 give UIStrings.SubsetFormat filled with 3 and
            // 10; a selection of 0 or 1 with 10 items gives "10".
            string message = "";
            if (this.CurrentSelectionCount > 1)
            {
                message = string.Format(UIStrings.SubsetFormat, CurrentSelectionCount, CurrentItemCount);
                CurrentFormattedCounts = message;
            }
            else
            {
                message = string.Format("{0}", CurrentItemCount);
                CurrentFormattedCounts = message;
            }

            if (!message.Equals(CurrentFormattedCounts))
                CurrentFormattedCounts = message;
        }

        /// <summary>
        /// The callback also covers changes that bypass the CLR setter, such as bindings.
        /// </summary>
        private static void OnCurrentItemCountChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            MMAppController me = sender as MMAppController;
            if (me == null) return;

            me.UpdateCurrentFormattedCounts();
        }

        private static void OnCurrentSelectionCountChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            MMAppController me = sender as MMAppController;
            if (me == null) return;

            me.UpdateCurrentFormattedCounts();
        }
        //===============================

        private static void OnCurrentFormattedCountsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void OnCopyInProgressChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }

        //==========================================================================
        
        private void OnServerEvent(PVMediaServerM server, PVMediaServerEventM serverEvent)
        {
            // Only MEDIA_RESULT_ALL_AVAILABLE is handled; all other server events are ignored.
            switch (serverEvent.EventType)
            {
                case MEDIA_SERVER_M_EVENT.MEDIA_RESULT_ALL_AVAILABLE:
                {
                    // if event concerns us make sure we are not registered anymore

                    if (server != null && m_mediaTypeContainersRequestId != -1)
                    {
                        // Results for other requests, such as a stale or cancelled type-list
                        // request, fail the id check below and are ignored.
                        PVMediaServerResultM result = serverEvent.GetMediaResultForEvent();

                        if (result != null && result.RequestID == m_mediaTypeContainersRequestId && -1 != m_mediaTypeContainersRequestId)
                        {
                            // The id is copied into a local so the queued code can tell whether a
                            // newer request has replaced it in the meantime.
                            int requestId = result.RequestID;
                            // BeginInvoke queues the work on the thread that owns this
                            // DependencyObject, because its dependency properties can only be read
                            // and set on that thread.
                            this.Dispatcher.BeginInvoke(
                                new System.Windows.Forms.MethodInvoker(
                                    () =>
                                    {
                                        // The id is reset before syncing so a later InvalidateData
                                        // or server change does not try to cancel a request that
                                        // has already finished. A newer request's id is kept.
                                        if (m_mediaTypeContainersRequestId == requestId)
                                            m_mediaTypeContainersRequestId = -1;
                                        // This runs even if a newer request has replaced the id,
                                        // and then selects from whatever MediaTypesList the server
                                        // holds at that moment.
                                        SyncMediaTypeAndContainer();
                                    }
                                )
                            );
                        }
                    }

                    // nothing more to do
                    return;
                }
                default:
                {
                    return;
                }
            }
        }
        //===============================

        private void SyncMediaTypeAndContainer()
        {
            // With no server there is nothing to choose from, so the container is cleared.
            if (null == this.CurrentServer)
            {
                CurrentMediaTypeContainer = null;
                return;
            }

            Boolean found = false;
            foreach (PVMediaItemContainerM container in CurrentServer.MediaTypesList)
            {
                // Containers are matched by fixed English names. Example: with CurrentMediaType
                // PHOTO and a list of Music, Photo and Video, the container named "Photo" is
                // chosen, and the first match wins.
                if ((container.Name == "Music" && CurrentMediaType == MEDIA_ITEM_M_TYPE.MUSIC)
                 || (container.Name == "Photo" && CurrentMediaType == MEDIA_ITEM_M_TYPE.PHOTO)
                 || (container.Name == "Video" && CurrentMediaType == MEDIA_ITEM_M_TYPE.VIDEO))
                {
                    // The assignment is skipped when the container is already current, so its
                    // settings write and event do not run again for the same container.
                    if (CurrentMediaTypeContainer != container)
                        CurrentMediaTypeContainer = container;
                    found = true;
                    break;
                }
            }
            // An empty list, or a type with no matching name, leaves no container selected.
            if (!found) CurrentMediaTypeContainer = null;
        }

        //===============================
    }
}
