/*
 * Shows the controller's current media server results in two synced views: a cover-flow element
 * and a grid control. It listens to the app controller for server and media-type changes and
 * starts a Browse (no search text) or a Search request. It fills a lazy item list and a thumbnail
 * list when the server raises MEDIA_RESULT_AVAILABLE for the stored request id, doing that work on
 * the UI thread. Selection is mapped both ways between flow positions (thumbnail indexes) and grid
 * rows (media item indexes). While the control is hidden, reloads are postponed through
 * m_gotUpdateWhileInvisible, and after five hidden minutes the loaded items are released.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Threading;
using MediaManager;
using MediaManager.Controls;
using PVControlPointManagedLibrary;


namespace MediaManager.Views
{
    /// <summary>
    /// Interaction logic for FlowView.xaml
    /// </summary>
    public partial class FlowView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Changes route through the static callback to the instance OnItemsContainerChanged;
        /// Cleanup sets this to null.
        /// </summary>
        public static DependencyProperty ItemsContainerProperty =
            DependencyProperty.Register("ItemsContainer", typeof(PVMediaItemContainerM), typeof(FlowView), new PropertyMetadata(new PropertyChangedCallback(OnItemsContainerChanged)));
        /// <summary>
        /// Text for the current selection; UpdateFlowLabel sets it, and it is reset to an empty
        /// string whenever items are cleared or reloaded.
        /// </summary>
        public static readonly DependencyProperty FlowLabelProperty =
            DependencyProperty.Register("FlowLabel", typeof(string), typeof(FlowView), new PropertyMetadata(new PropertyChangedCallback(OnFlowLabelChanged)));
        
        public FlowView()
        {
            FlowLabel = "";

            m_selectedFlowIndex = 0;
            // -1 means the grid has no selection; the result handler treats that as the first
            // batch and selects row 0.
            m_selectedIndex = -1;
            InitializeComponent();

            // Without an IMMAppController application, m_controller stays null, no server is ever
            // attached and LoadItems stops after clearing.
            if (Application.Current is IMMAppController)
            {
                m_controller = (Application.Current as IMMAppController).Controller;
                m_controller.CurrentServerChanged +=
                    new DependencyPropertyChangedEventHandler(controller_CurrentServerChanged);

                m_controller.CurrentMediaTypeChanged +=
                    new DependencyPropertyChangedEventHandler(controller_CurrentMediaTypeChanged);

                m_mediaType = m_controller.CurrentMediaType;

                SetupTooltip();
            }
        }

        // destructor
        ~FlowView()
        {
            // Nothing is cleared here: the finalizer thread may not touch the grid, the lists or
            // IsVisible, and Cleanup already clears the items when the main window closes.
        }

        /// <summary>
        /// The server is compared by reference with m_server, so only a real switch clears the
        /// lists, moves the MediaServerEvent subscription and resets the search.
        /// </summary>
        void controller_CurrentServerChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != m_server)
            {
                // Must run before m_server is replaced, because it cancels the pending request on
                // the server that issued it.
                ClearExistingItems();
                FlowLabel = "";

                if(null != e.OldValue)
                    (e.OldValue as PVMediaServerM).MediaServerEvent -= new MediaServerEventHandler(OnServerEvent);
                m_server = e.NewValue as PVMediaServerM;

                if(null != m_server)
                    m_server.MediaServerEvent += new MediaServerEventHandler(OnServerEvent);

                m_searchText = "";

                // A hidden control only sets the flag; UserControl_IsVisibleChanged does the
                // reload when it is shown again.
                if (this.IsVisible)
                {
                    LoadItems();
                }
                else
                {
                    m_gotUpdateWhileInvisible = true;
                }
            }
        }

        /// <summary>
        /// Same load-or-defer pattern as a server change. The tooltip is rebuilt either way because
        /// its fields depend on the media type.
        /// </summary>
        void controller_CurrentMediaTypeChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((MEDIA_ITEM_M_TYPE)e.NewValue != m_mediaType)
            {
                m_mediaType = (MEDIA_ITEM_M_TYPE)e.NewValue;
                
                m_searchText = "";
                FlowLabel = "";

                if (this.IsVisible)
                {
                    LoadItems();
                    // The grid learns the new type only after the reload; the deferred path sets
                    // it in UserControl_IsVisibleChanged.
                    gridControl.MediaType = m_mediaType;
                }
                else
                {
                    m_gotUpdateWhileInvisible = true;
                }

                SetupTooltip();
            }
        }

        /// <summary>
        /// Detaches ItemsContainer, empties both lists, cancels any pending request, then lets the
        /// grid release its own state.
        /// </summary>
        public void Cleanup()
        {
            ItemsContainer = null;

            ClearExistingItems();

            gridControl.Cleanup();
        }

        public PVMediaItemContainerM ItemsContainer
        {
            get { return (PVMediaItemContainerM)GetValue(ItemsContainerProperty); }
            set { SetValue(ItemsContainerProperty, value); }
        }

        public string FlowLabel
        {
            get { return (string)GetValue(FlowLabelProperty); }
            set { SetValue(FlowLabelProperty, value); }
        }

        public int SelectedFlowIndex
        {
            get { return m_selectedFlowIndex; }
            set
            {
                // -1 and unchanged values are ignored, so a value echoed back by either control
                // does not start another round of updates.
                if (value != m_selectedFlowIndex && -1 != value)
                {
                    m_selectedFlowIndex = value;

                    if (value != elementFlow.SelectedIndex)
                        elementFlow.SelectedIndex = value;

                    // Flow positions and grid rows are different index spaces; m_flowItems
                    // converts between them. The grid is moved only if it already has a selection
                    // and shows a different row.
                    int newIndex = m_flowItems.ThumbnailIndexToMediaItemIndex(value);
                    if (-1 != gridControl.SelectedIndex && gridControl.SelectedIndex != newIndex)
                    {
                        m_selectedIndex = newIndex;
                        gridControl.SelectedIndex = newIndex;
                    }

                    if (0 < m_flowItems.Count)
                        UpdateFlowLabel();
                }
            }
        }

        /// <summary>
        /// Mirror of SelectedFlowIndex: a grid row is pushed to the grid and then converted to a
        /// thumbnail index for the flow element.
        /// </summary>
        public int SelectedIndex
        {
            get { return m_selectedIndex; }
            set
            {
                if (value != m_selectedIndex && -1 != value)
                {
                    m_selectedIndex = value;

                    if (value != gridControl.SelectedIndex)
                        gridControl.SelectedIndex = value;

                    int newFlowIndex = m_flowItems.MediaItemIndexToThumbnailIndex(value);
                    if (elementFlow.SelectedIndex != newFlowIndex)
                    {
                        m_selectedFlowIndex = newFlowIndex;
                        elementFlow.SelectedIndex = newFlowIndex;
                    }

                    if (0 < m_flowItems.Count)
                        UpdateFlowLabel();
                }
            }
        }

        public PVLazyLoadedMediaItemListM Items
        {
            get { return m_items; }
        }

        public PVMediaItemListM FlowItems
        {
            get { return m_flowItems; }
        }

        /// <summary>
        /// Write-only. An empty string makes LoadItems browse the media type's folder; any other
        /// text makes it search.
        /// </summary>
        public string SearchText
        {
            set
            {
                m_searchText = value;

                if (this.IsVisible)
                {
                    LoadItems();
                }
                else
                {
                    m_gotUpdateWhileInvisible = true;
                }
            }
        }

        
        private static void OnItemsContainerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FlowView flowView = (FlowView)d;

            flowView.OnItemsContainerChanged();
        }

        private static void OnFlowLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private void OnItemsContainerChanged()
        {
        }

        private void OnItemsContainerChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Shown: stop the pending release timer, publish the item count and reload if something
        /// changed while hidden. Hidden: start a five-minute timer.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            if (this.IsVisible)
            {
                if (null != m_invisibilityTimer)
                {
                    m_invisibilityTimer.Stop();
                    m_invisibilityTimer = null;
                }

                MMAppController appController = (Application.Current as IMMAppController).Controller;
                appController.CurrentItemCount = m_items.TotalSize;

                if (m_gotUpdateWhileInvisible)
                {
                    LoadItems();
                    gridControl.MediaType = m_mediaType;
                }
            }
            else
            {
                // At the moment of hiding, the shown data is current; later changes or the timer
                // set the flag again.
                m_gotUpdateWhileInvisible = false;

                m_invisibilityTimer = new System.Windows.Threading.DispatcherTimer();
                m_invisibilityTimer.Tick += new EventHandler(invisibilityTimer_Tick);
                m_invisibilityTimer.Interval = new TimeSpan(0, 5, 0); // 5 minutes
                m_invisibilityTimer.Start();
            }
        }

        /// <summary>
        /// Only events for the request in m_requestID are handled; results of cancelled or replaced
        /// requests are dropped.
        /// </summary>
        private void OnServerEvent(PVMediaServerM server, PVMediaServerEventM serverEvent)
        {
            switch (serverEvent.EventType)
            {
                case MEDIA_SERVER_M_EVENT.MEDIA_RESULT_AVAILABLE:
                    {
                        System.Windows.Forms.MethodInvoker updateSelection = null;

                        PVMediaServerResultM result = serverEvent.GetMediaResultForEvent();
                        if (null != result)
                        {
                            if (result.RequestID == m_requestID)
                            {
                                // need to invoke on UI thread
                                this.Dispatcher.Invoke(updateSelection = () =>
                                    {
                                        // TotalSize is set before the batch is inserted at
                                        // StartIndex, so the lazy list knows its full length.
                                        m_items.TotalSize = server.GetFullResultSize(m_requestID);

                                        if (m_items.TotalSize > 0)
                                            m_items.AddResultsToList(server.GetItemsForRequest(m_requestID, result.StartIndex, result.NumItems), (uint)result.StartIndex);

                                        // TotalSize is zero only after Clear, so the thumbnail
                                        // list is sized once per request, on its first batch.
                                        if (0 == m_flowItems.TotalSize)
                                            m_flowItems.InitializeList(server.GetFullResultSize(m_requestID), m_items, m_mediaType);

                                        m_flowItems.AddThumbnailsToList(server.GetItemsForRequest(m_requestID, result.StartIndex, result.NumItems), (uint)result.StartIndex);

                                        // First batch of a request: select row 0 and re-apply the
                                        // sort column marker that ClearExistingItems reset.
                                        if (-1 == gridControl.SelectedIndex)
                                        {
                                            gridControl.SelectedIndex = 0;
                                            gridControl.SetupSortedColumn(gridControl.SortCriteria);
                                        }
                                        else
                                        {
                                            // The controller still shows the loading placeholder
                                            // for the selected row, and this batch covers that
                                            // row. For example, StartIndex 100, NumItems 100 and
                                            // selected row 150 pass this test.
                                            if (m_controller.CurrentItem == PVMediaServerM.LoadingItem &&
                                                m_selectedIndex >= result.StartIndex &&
                                                m_selectedIndex <= result.StartIndex + result.NumItems)
                                            {
                                                int selectedIndex = m_selectedIndex;
                                                // Setting m_selectedIndex to -1 and moving the grid
                                                // one row away means the SelectedIndex setter treats
                                                // the original row as new. It then reselects the
                                                // grid and remaps the flow position.
                                                m_selectedIndex = -1;
                                                gridControl.SelectedIndex = selectedIndex - 1;
                                                SelectedIndex = selectedIndex;

                                                m_flowItems.RefreshList();
                                            }
                                        }

                                        if (this.IsVisible)
                                        {
                                            MMAppController appController = (Application.Current as IMMAppController).Controller;
                                            appController.CurrentItemCount = m_items.TotalSize;
                                        }
                                    });
                            }
                        }
                        return;
                    }
                // The failed request is cancelled and forgotten, so late results for it are
                // ignored; already loaded items stay.
                case MEDIA_SERVER_M_EVENT.MEDIA_REQUEST_FAILED:
                    {
                        PVMediaServerResultM result = serverEvent.GetMediaResultForEvent();
                        if (null != result)
                        {
                            if (result.RequestID == m_requestID)
                            {
                                server.CancelMediaRequest(m_requestID);
                                m_requestID = -1;
                            }
                        }
                        return;
                    }
            }
        }

        /// <summary>
        /// Reloading passes the grid's new SortCriteria to Browse or Search.
        /// </summary>
        private void gridControl_SortInfoChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            LoadItems();
        }

        /// <summary>
        /// Builds the hover preview for the flow element as XAML text. Each label/binding pair
        /// becomes one horizontal row with a caption and a TextBlock bound to
        /// ClosestItem.&lt;property&gt;. For ALBUM there are two rows, Artist from AlbumArtist and
        /// Album. Photo and video get Title and Description. All other types get just Title.
        /// </summary>
        private void SetupTooltip()
        {
            string dataTemplate = "<DataTemplate><StackPanel>";

            List<string> labels = new List<string>(3);
            List<string> bindings = new List<string>(3);

            switch (m_mediaType)
            {
                case MEDIA_ITEM_M_TYPE.ALBUM:
                    labels.Add("Artist");
                    bindings.Add("AlbumArtist");

                    labels.Add("Album");
                    bindings.Add("Album");
                    break;
                case MEDIA_ITEM_M_TYPE.PHOTO: 
                case MEDIA_ITEM_M_TYPE.VIDEO:
                    labels.Add("Title");
                    bindings.Add("Name");

                    labels.Add("Description");
                    bindings.Add("Description");
                    break;
                default:
                    labels.Add("Title");
                    bindings.Add("Name");
                    break;
            }

            for (int i = 0; i < bindings.Count; ++i)
            {
                dataTemplate += "<StackPanel Orientation=\"Horizontal\"><TextBlock Text=\""
                    + labels[i] + ": \" />" + "<TextBlock Text=\"{Binding Path=ClosestItem." + bindings[i] + "}\" /></StackPanel>";
            }

            dataTemplate += "</StackPanel></DataTemplate>";

            // The default namespace mapping lets DataTemplate, StackPanel and TextBlock in the
            // string resolve without xmlns attributes.
            ParserContext context = new ParserContext();
            context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
            context.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");
			MemoryStream memstream = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(dataTemplate));
            DataTemplate template = (DataTemplate)XamlReader.Load(memstream, context);

            // The parsed template is attached to elementFlow through the ScrollingPreviewService
            // attached property.
            ScrollingPreviewService.SetHorizontalScrollingPreviewTemplate(elementFlow, template);
        }

        /// <summary>
        /// One-shot timer: it disables and drops itself. If the control is still hidden, it frees
        /// the lists and marks them for reload on the next show.
        /// </summary>
        private void invisibilityTimer_Tick(object sender, EventArgs e)
        {
            m_invisibilityTimer.IsEnabled = false;
            m_invisibilityTimer = null;

            // if we haven't become visible (updated) since we were hidden
            // get rid of our references to the server's data
            if (!this.IsVisible)
            {
                m_gotUpdateWhileInvisible = true;

                ClearExistingItems();
                FlowLabel = "";
            }
        }

        /// <summary>
        /// Visible: reload now. Hidden: free the data at once and reload when shown.
        /// </summary>
        public void RefreshUI()
        {
            if (this.IsVisible)
            {
                LoadItems();
            }
            else
            {
                m_gotUpdateWhileInvisible = true;

                ClearExistingItems();
                FlowLabel = "";
            }
        }

        /// <summary>
        /// Empties the lazy list and detaches it from the request id, clears the thumbnails, and
        /// cancels any outstanding request on m_server.
        /// </summary>
        private void ClearExistingItems()
        {
            m_items.ClearResults();
            m_items.ServerRequestID = -1;
            m_flowItems.Clear();
            if (-1 != m_requestID)
            {
                m_server.CancelMediaRequest(m_requestID);
                m_requestID = -1;
            }

            // Controller counts belong to whichever view is on screen, so a hidden view leaves
            // them alone.
            if (this.IsVisible)
            {
                MMAppController appController = (Application.Current as IMMAppController).Controller;
                appController.CurrentItemCount = 0;
                appController.CurrentSelectionCount = 0;
            }

            // The grid forgets its last sort column; the first result batch of the next request
            // sets it up again.
            gridControl.ResetLastSortColumn();
        }

        /// <summary>
        /// Clears both lists and resets both selections to -1 before the controller check, so with
        /// no controller the view simply ends up empty.
        /// </summary>
        private void LoadItems()
        {
            ClearExistingItems();
            FlowLabel = "";

            m_selectedIndex = -1;
            m_selectedFlowIndex = -1;
            gridControl.SelectedIndex = -1;
            elementFlow.SelectedIndex = -1;

            if (null == m_controller)
                return;

            // browse the controller's current server
            if (m_searchText == "")
            {
                // Music is the fallback folder; it covers ALBUM and every type other than PHOTO
                // and VIDEO.
                string containerType = PVMediaServerM.SPECIAL_FOLDER_ALL_MUSIC_M;
                switch (m_mediaType)
                {
                    case MEDIA_ITEM_M_TYPE.PHOTO:
                        containerType = PVMediaServerM.SPECIAL_FOLDER_ALL_PHOTOS_M;
                        break;
                    case MEDIA_ITEM_M_TYPE.VIDEO:
                        containerType = PVMediaServerM.SPECIAL_FOLDER_ALL_VIDEOS_M;
                        break;
                }

                if ( null != m_server )
                {
                    // The returned id is stored both here and on m_items, so OnServerEvent can
                    // match results and the lazy list can fetch from the same request.
                    m_requestID = m_server.Browse(containerType, 0, 0, 100, 2, MEDIA_SERVER_CHILD_TYPE.ALL, int.MaxValue, gridControl.SortCriteria);
                    m_items.Server = m_server;
                    m_items.ServerRequestID = m_requestID;
                }
            }
            else if ( null != m_server )
            {
                // The search is limited to the current media type and uses the grid's sort
                // criteria, like the browse branch.
                m_requestID = m_server.Search(m_mediaType, m_searchText, 0, 0, 0, 100, 2, int.MaxValue, gridControl.SortCriteria);
                m_items.Server = m_server;
                m_items.ServerRequestID = m_requestID;
            }
        }

        /// <summary>
        /// The label comes from the controller's CurrentItem, not from the index just selected;
        /// album mode shows the album name instead of the item name.
        /// </summary>
        private void UpdateFlowLabel()
        {
			if(m_mediaType == MEDIA_ITEM_M_TYPE.ALBUM)
				FlowLabel = m_controller.CurrentItem.Album;
			else
				FlowLabel = m_controller.CurrentItem.Name;
        }
        /// <summary>
        /// True means the data on screen is stale or released, and the next time the control
        /// becomes visible it must call LoadItems.
        /// </summary>
        bool m_gotUpdateWhileInvisible = false;

        MMAppController m_controller;
        System.Windows.Threading.DispatcherTimer m_invisibilityTimer;

        MEDIA_ITEM_M_TYPE m_mediaType = MEDIA_ITEM_M_TYPE.UNKNOWN;
        /// <summary>
        /// -1 means no request is outstanding; ClearExistingItems cancels only when this holds a
        /// real id.
        /// </summary>
        int m_requestID = -1;
        string m_searchText = "";
        /// <summary>
        /// Row index into m_items (grid), while m_selectedFlowIndex is a thumbnail index (flow);
        /// m_flowItems maps between them.
        /// </summary>
        int m_selectedIndex;
        int m_selectedFlowIndex;

        PVMediaServerM m_server;
        /// <summary>
        /// Starts with no server and request id -1 until LoadItems assigns both.
        /// </summary>
        PVLazyLoadedMediaItemListM m_items = new PVLazyLoadedMediaItemListM(null, -1);
        PVMediaThumbnailListM m_flowItems = new PVMediaThumbnailListM(); 
    }
}
