#define DEBUG

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PVControlPointManagedLibrary;
using MediaManager.Events;
using MediaManager.Models;
using MediaManager.Controls;
using MediaManager.Windows;
using System.ComponentModel;
using System.Windows.Threading;
using System.IO;
using System.Collections.Specialized;
using MediaManager.Themes;
using MediaManager.Locale;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using MediaManager.Utilites;

namespace MediaManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        [DllImport("user32.dll")]  
        public static extern bool PostMessage(IntPtr hWnd, int Msg, int wParam, int lParam);  
  
        [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]  
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")] 
        static extern bool AllowSetForegroundWindow(int dwProcessId);
        #region private members

        private PVControlPointM m_cpm = null;
        private MMAppController m_appController;
        private ObservableCollection<PVMediaRendererM> m_sortedRendererList = new ObservableCollection<PVMediaRendererM>();
        private string m_previouslySelectedRenderer = null;
        private List<string> m_hiddenRendererIDs = new List<string>();
        private List<PVMediaRendererM> m_hiddenRenderers = new List<PVMediaRendererM>();
        private List<string> m_rendererDisplayNames;
        private List<string> m_rendererIconIndexes;
        private bool m_previewZoomed = false;
        private bool m_userIntitiatedViewChange;
        private int m_postTransferStartIndex = -1;
        private int m_postTransferPlaybackPosition;
        private PVMediaRendererM m_localRenderer;
        
        #endregion

        #region Constructors

        public MainWindow()
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(Properties.Settings.Default.Language);
            if (Properties.Settings.Default.LastLanguageInstalled != Properties.Settings.Default.Language)
                Properties.Settings.Default.GridColumnInfo = "";
            
            Properties.Settings.Default.LastLanguageInstalled = Properties.Settings.Default.Language;
            
 
            // restore the UI resources
            UIStrings.Culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            string logFileName = Properties.Settings.Default.LogFilePath;
            uint logFlags = Properties.Settings.Default.LogFlags;
            uint logMessageLevel = Properties.Settings.Default.LogMessageLevel;
            if (string.IsNullOrEmpty(logFileName))
            {
                logFlags = 0;
            }
            if (logFlags != 0)
            {
                // start debug message logging.
                PVControlPointM.StartLogging(logFileName, logFlags, logMessageLevel);
            }
            // backward compatiblity to when the splitter offset was stored using screen resolution as key
            if (Properties.Settings.Default.RendererViewSplitter == "0")
                Properties.Settings.Default.RendererViewSplitter =
                    System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width >= 1280 ? "300" : "250";

            InitializeComponent();

            // Restore Application position settings
            if(!Double.IsInfinity(Properties.Settings.Default.ApplicationTop))
                Top = Properties.Settings.Default.ApplicationTop;
            if(!Double.IsInfinity(Properties.Settings.Default.ApplicationLeft))
                Left = Properties.Settings.Default.ApplicationLeft;
            if(!Double.IsInfinity(Properties.Settings.Default.ApplicationHeight))
                Height = Properties.Settings.Default.ApplicationHeight;
            if(!Double.IsInfinity(Properties.Settings.Default.ApplicationWidth))
                Width = Properties.Settings.Default.ApplicationWidth;

            // was it maximized?
            if (Properties.Settings.Default.ApplicationMaximized)
            {
                this.WindowState = WindowState.Maximized;
            }
 
            // set up our control point
            m_cpm = PVControlPointM.GetInstance();
            if (Properties.Settings.Default.DisableSharedQueues)
            {
                m_cpm.DisableSharedQueues();
            }
            else
            {
                m_cpm.EnableSharedQueues();
            }
            m_cpm.ControlPointEvent += new ControlPointEventHandler(OnControlPointEvent);

            // start SDKLog debug message logging.
            logFileName = Properties.Settings.Default.NMCLogFilePath;
            logFlags = Properties.Settings.Default.NMCLogFlags;
            logMessageLevel = Properties.Settings.Default.NMCLogMessageLevel;
            if (string.IsNullOrEmpty(logFileName))
            {
                logFlags = 0;
            }
            if (logFlags != 0)
            {
                // start debug message logging.
                m_cpm.StartNMCLogging(logFileName, logFlags, logMessageLevel);
            }

            // tie up our renderer list
            PVMediaRendererListM list = m_cpm.GetRendererList();
            list.CollectionChanged += new NotifyCollectionChangedEventHandler(rendererList_CollectionChanged);
            rendererListbox.ItemsSource = m_sortedRendererList;

            // set the renderer list for the floating queue control.
            // this allows the queue control to know when the current
            // renderer gets removed from the renderer list.
            this.lrQueueControl.RendererList = this.m_sortedRendererList;

            // and the server list
            serverSelector.ServerList = m_cpm.GetServerList();

            m_previouslySelectedRenderer = Properties.Settings.Default.LastSelectedRendererId;

            // restore any hidden renderers id names from settings
            m_hiddenRendererIDs = new List<string>(Properties.Settings.Default.HiddenRenderers.Split('|'));
            m_hiddenRendererIDs.Remove("");

            // restore any renderer display name changes from settings
            m_rendererDisplayNames = new List<string>(Properties.Settings.Default.RendererDisplayNames.Split('|'));
            m_rendererIconIndexes = new List<string>(Properties.Settings.Default.RendererIconNames.Split('|'));

            if (Application.Current is IMMAppController)
            {
                // tie up to our app controller
                m_appController = (Application.Current as IMMAppController).Controller;
                m_appController.CurrentServerChanged += new DependencyPropertyChangedEventHandler(appController_CurrentServerChanged);
                m_appController.CurrentRendererChanged += new DependencyPropertyChangedEventHandler(appController_CurrentRendererChanged);
                m_appController.CurrentMediaTypeChanged += new DependencyPropertyChangedEventHandler(appController_CurrentMediaTypeChanged);

                // bind the main media preview to the app state
                Binding binding = new Binding("CurrentItem");
                binding.Source = m_appController;
                binding.Mode = BindingMode.OneWay;
                preview.SetBinding(MediaPreview.DataContextProperty, binding);

                appController_CurrentServerChanged(this, new DependencyPropertyChangedEventArgs());
            }
           
            // give the window a little bit of life
            this.Title = ApplicationThemes.ProgramTitle;

            // hide progress spinner
            ProgressSpinner.Visibility = Visibility.Hidden;

            // set a timer to check for Server running Service in 12 sec.
            m_checkServerTimer = new DispatcherTimer();
            m_checkServerTimer.Tick += new EventHandler(checkServerTimer_Tick);
            m_checkServerTimer.Interval = new TimeSpan(0, 0, 12);
            m_checkServerTimer.Start();

            // set a timer to check for Server if a rescan event is in progress
            m_checkRescanTimer = new DispatcherTimer();
            m_checkRescanTimer.Tick += new EventHandler(checkRescanTimer_Tick);
            m_checkRescanTimer.Interval = new TimeSpan(0, 0, 1);
            m_checkRescanTimer.Start();
        }

        void rendererList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (PVMediaRendererM removed in e.OldItems)
                {
                    m_sortedRendererList.Remove(removed);

                    // is it our local renderer that went away?
                    if (removed.IsLocal && removed.IsRalvizaRenderer && m_localRenderer != null)
                    {
                        // unhook from notification
                        m_localRenderer.PropertyChanged -= new PropertyChangedEventHandler(localRenderer_PropertyChanged);
                        // clear it
                        m_localRenderer = null;
                    }

                }
            }

            if (e.NewItems != null)
            {
                foreach (PVMediaRendererM added in e.NewItems)
                {
                    // is it our local renderer that has come back?
                    if (added.IsLocal && added.IsRalvizaRenderer && m_localRenderer == null)
                    {
                        // yes. keep track of it.
                        m_localRenderer = added;
                        // and hook notification
                        m_localRenderer.PropertyChanged += new PropertyChangedEventHandler(localRenderer_PropertyChanged);
                    }

                    foreach (string oneSetOfSettings in this.m_rendererDisplayNames)
                    {
                        if (oneSetOfSettings.Contains(added.UniqueId))
                        {
                            added.Name = oneSetOfSettings.Substring(oneSetOfSettings.IndexOf('^') + 1);
                        }
                    }

                    foreach (string iconIndex in this.m_rendererIconIndexes)
                    {
                        if (iconIndex.Contains(added.UniqueId))
                        {
                            added.IconIndex = int.Parse(iconIndex.Substring(iconIndex.IndexOf('^') + 1));
                        }
                    }

                    if (m_hiddenRendererIDs.Contains(added.UniqueId))
                    {
                        m_hiddenRenderers.Add(added);
                    }
                    // is it our local ralviza renderer?
                    else if (added.IsLocal && added.IsRalvizaRenderer)
                    {
                        // yes. it should go to the front
                        // see if the first renderer is a local one (offline placeholder). if so, remove it
                        PVMediaRendererM first = m_sortedRendererList.Count > 0 ? m_sortedRendererList[0] : null;
                        if (first != null && first.IsLocal && first.IsRalvizaRenderer)
                        {
                            m_sortedRendererList.Remove(first);
                        }
                        // add ours at the front
                        m_sortedRendererList.Insert(0, added);
                    }
                    else
                    {
                        // add to the end of the list
                        m_sortedRendererList.Add(added);
                    }
                }
            }

            // check and see if the first renderer is a local one. if not, add a
            // placholder local ralviza renderer at the front for messaging
            PVMediaRendererM newfirst = m_sortedRendererList.Count > 0 ? m_sortedRendererList[0] : null;
            if (newfirst == null || !newfirst.IsLocal || !newfirst.IsRalvizaRenderer)
            {
                m_sortedRendererList.Insert(0, m_cpm.GetOfflineRenderer());
            }

            // reselect the previously selected renderer if it is present
            if (m_previouslySelectedRenderer != null)
            {
                foreach (PVMediaRendererM renderer in m_sortedRendererList)
                {
                    if (renderer.UniqueId == m_previouslySelectedRenderer)
                    {
                        rendererListbox.SelectedItem = renderer;
                        m_previouslySelectedRenderer = null;
                        return;
                    }
                }
            }

            // otherwise select the first one
            if (m_sortedRendererList.Count > 0)
            {
                string selPlayer = m_previouslySelectedRenderer;
                this.rendererListbox.SelectedItem = m_sortedRendererList[0];
                m_previouslySelectedRenderer = selPlayer;
            }
        }        

        /// <summary>
        /// Destructor.
        /// </summary>
        ~MainWindow()
        {
            // stop debug message logging.
            PVControlPointM.StopLogging();
        }

        #endregion

        

        #region Properties

        PVMediaRendererM CurrentRenderer
        {
            get
            {
                return m_appController.CurrentRenderer;
            }
            set
            {
                m_appController.CurrentRenderer = value;
            }
        }
 
        #endregion

        #region Event Handlers

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            m_cpm.Closing();

            if (this.WindowState == WindowState.Maximized)
            {
                Properties.Settings.Default.ApplicationTop = RestoreBounds.Top;
                Properties.Settings.Default.ApplicationLeft = RestoreBounds.Left;
                Properties.Settings.Default.ApplicationHeight = RestoreBounds.Height;
                Properties.Settings.Default.ApplicationWidth = RestoreBounds.Width;
                Properties.Settings.Default.ApplicationMaximized = true;
            }
            else
            {
                Properties.Settings.Default.ApplicationTop = Top;
                Properties.Settings.Default.ApplicationLeft = Left;
                Properties.Settings.Default.ApplicationHeight = Height;
                Properties.Settings.Default.ApplicationWidth = Width;
                Properties.Settings.Default.ApplicationMaximized = false;
            }

            if (rendererListbox.SelectedItem != null)
            {
                Properties.Settings.Default.LastSelectedRendererId = ((PVMediaRendererM)rendererListbox.SelectedItem).UniqueId;
            }

            string hiddenIds = "";
            foreach (string id in m_hiddenRendererIDs)
            {
                hiddenIds += id + "|";
            }
            if (hiddenIds != "")
            {
                hiddenIds = hiddenIds.Substring(0, hiddenIds.Length - 1);
            }
            Properties.Settings.Default.HiddenRenderers = hiddenIds;

            string rendererDisplayNames = "";
            foreach (string oneNameSet in this.m_rendererDisplayNames)
            {
                if (!string.IsNullOrEmpty(oneNameSet))
                    rendererDisplayNames += oneNameSet + "|";
            }
            if (rendererDisplayNames != "")
            {
                rendererDisplayNames = rendererDisplayNames.Substring(0, rendererDisplayNames.Length - 1);
            }
            Properties.Settings.Default.RendererDisplayNames = rendererDisplayNames;

            string rendererIconNumbers = "";
            foreach (string oneIconSetting in this.m_rendererIconIndexes)
            {
                if (!string.IsNullOrEmpty(oneIconSetting))
                    rendererIconNumbers += oneIconSetting + "|";
            }
            if (rendererIconNumbers != "")
            {
                rendererIconNumbers = rendererIconNumbers.Substring(0, rendererIconNumbers.Length - 1);
            }
            Properties.Settings.Default.RendererIconNames = rendererIconNumbers;

            PVMediaRendererListM mediaRenderersList = m_cpm.GetRendererList();
            PVMediaRendererM localRenderer = null;
            foreach (PVMediaRendererM mediaRenderer in mediaRenderersList)
            {
                if (mediaRenderer.IsLocal)
                {
                    localRenderer = mediaRenderer;
                    break;
                }
            }

            // shut PVRenderer
            PostRendererMessage(32770);

            // cleanup itmes that will hang onto references to servers
            folderView.Cleanup();
            flowView.Cleanup();
            serverSelector.Cleanup();
            serverAccordion.Cleanup();
            playlistEditor.Cleanup();
            m_appController.Cleanup();

            // un-hook
            this.rendererListbox.ItemsSource = null;
            // after losing a reference to the control, explicitly set the app controller current 
            // renderrer to null so that things go away correctly. Otherwise, the current renderer
            // will keep a strong reference to all of its event handlers (i.e. the client connected
            // to it) and they won't go away, leaving the mainwindow as a root.
            m_appController.CurrentRenderer = null;

            m_cpm.ControlPointEvent -= new ControlPointEventHandler(OnControlPointEvent);
            m_cpm = null;

            base.OnClosing(e);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);

            PVControlPointM.Cleanup();
        }

        void OnControlPointEvent(PVControlPointEventM cpEvent)
        {
#if DEBUG
            switch (cpEvent.EventType)
            {
                case CONTROL_POINT_M_EVENT.CONTROL_POINT_M_EVENT_SERVER_ADDED:
                    {
                        PVMediaServerM server = cpEvent.GetServerForEvent();
                        if( server != null)
                        {
                            server.MediaServerEvent += new MediaServerEventHandler(OnServerEvent);
                         }
                         break;
                     }
                 case CONTROL_POINT_M_EVENT.CONTROL_POINT_M_EVENT_SERVER_REMOVED:
                     {
                         PVMediaServerM server = cpEvent.GetServerForEvent();
                        if( server != null)
                        {
                           server.MediaServerEvent -= new MediaServerEventHandler(OnServerEvent);
                        }
                        break;
                    }
                case CONTROL_POINT_M_EVENT.CONTROL_POINT_M_EVENT_RENDERER_ADDED :
                case CONTROL_POINT_M_EVENT.CONTROL_POINT_M_EVENT_RENDERER_REMOVED:
                    {
                        // a new renderer has been added, or an old one removed.
                        // update the transfer queue context menu to reflect
                        // the new renderer choices.
                        UpdateTransferQueueRendererList() ;
                    }
                    break;
                case CONTROL_POINT_M_EVENT.CONTROL_POINT_M_EVENT_MEDIA_SERVER_UPDATED:
                {
                    PVMediaServerM server = cpEvent.GetServerForEvent();
                    this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate()
                        {
                            if ((m_appController.CurrentServer != null) && (m_appController.CurrentServer == server))
                            {
                                RefreshUI();
                            }
                        }), new object[] { });
                    break;
                }
                 default:
                     break;
           }

#endif
        }

        void OnServerEvent(PVMediaServerM server, PVMediaServerEventM serverEvent)
        {
#if DEBUG
            switch (serverEvent.EventType)
            {
                case MEDIA_SERVER_M_EVENT.MEDIA_SERVER_M_EVENT_MEDIA_RESULT:
                {
                    if (server != null)
                    {
                        PVMediaServerResultM browseResult = serverEvent.GetMediaResultForEvent();

                        if (browseResult != null)
                        {
                            int totalSize = server.GetFullResultSize(browseResult.RequestID);
                            PVMediaItemListM children = server.GetItemsForRequest(browseResult.RequestID,
                                browseResult.StartIndex,
                                browseResult.NumItems);
                            if (children != null)
                            {
                                int numChildren = children.Count;
                            }
                        }
                    }
                    break;
                }
            }
#endif
        }

        public static DependencyObject GetScrollViewer(DependencyObject o)
        {
            // Return the DependencyObject if it is a ScrollViewer
            if (o is ScrollViewer)
            { return o; }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                var child = VisualTreeHelper.GetChild(o, i);

                var result = GetScrollViewer(child);
                if (result == null)
                {
                    continue;
                }
                else
                {
                    return result;
                }
            }

            return null;
        }

        #region Control Events

        private void viewButton_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.LastSelectedViewIndex = mainTabControl.SelectedIndex;
            if (sender != folderViewRadioButton)
                serverAccordion.SwitchToNonFolderViewState();
        }

        private void viewButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // user initiated view change will be received when they've clicked
            // the left mouse button on a view button. it will clear when they
            // release the mouse button. this is used to disambiguate explicit
            // user actions from code-based button pressing, such as what the
            // ServerAccordionControl will be doing in order to override the
            // RadioButtonGroup behavior to always have one of them checked.
            this.m_userIntitiatedViewChange = true;

            if (sender == folderViewRadioButton)
                serverAccordion.SwitchToFolderViewState();
        }

        private void viewButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.m_userIntitiatedViewChange = false;
        }

        private void viewButton_Checked(object sender, RoutedEventArgs e)
        {
            // if this event is being received from an explicit user action,
            // the PreviewMouseLeftButtonDown should have preceeded it
            if (this.m_userIntitiatedViewChange == false)
            {
                // so if it wasn't fired, we have a user action coming from
                // a code-based invocation, which we want to special-case.
                // we'll invoke the PreviewMouseLeftButtonDown call in order
                // to keep the logic for showing or hiding the folder view
                // tabs in the same place. Ugly Hack!
                viewButton_PreviewMouseLeftButtonDown(sender, null);

                // then call our handler to do the rest of the needed processing.
                viewButton_Click(sender, e);
            }
        }

        private void serverAccordion_GotFocus(object sender, RoutedEventArgs e)
        {
            if (this.serverAccordion.SelectedItem is PVMediaItemPlaylistM && this.mainTabControl.SelectedItem != this.playlistEditorTabItem)
            {
                this.mainTabControl.SelectedItem = this.playlistEditorTabItem;
            }
        }

        private void serverAccordion_SelectedItemChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // SelectedItem is a PVMediaItemContainerResult
            PVMediaItemContainerM container = serverAccordion.SelectedItem as PVMediaItemContainerM;
            if (container != null)
            {
                if (container.Type == MEDIA_ITEM_M_TYPE.MEDIA_ITEM_M_TYPE_PLAYLIST)
                {
                    this.playlistEditor.CurrentPlaylist = container as PVMediaItemPlaylistM;
                    this.mainTabControl.SelectedItem = this.playlistEditorTabItem;
                }
                else
                {
                    this.mainTabControl.SelectedItem = this.folderViewTabItem;
                    folderView.TopContainer = container;
                }
            }
            else
            {
                folderView.TopContainer = null;
                this.playlistEditor.CurrentPlaylist = null;
            }

            // clear the last selection
            if (this.serverAccordion.SelectedItem == null)
            {
                this.playlistEditor.CurrentPlaylist = null;
            }
        }


        private void searchBox_SearchTextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            flowView.SearchText = searchBox.SearchText;
            if (mainTabControl.SelectedItem != flowViewTabItem)
            {
                mainTabControl.SelectedItem = flowViewTabItem;
                serverAccordion.SwitchToNonFolderViewState();
            }
        }

        private void EnableViewsForServer(PVMediaServerM server, MEDIA_ITEM_M_TYPE mediaType)
        {
            bool thumbnailViewDisabled = true;
            bool albumArtViewDisabled = true;

            if (server != null)
            {
                string albumArtContainerId = PVMediaServerM.SPECIAL_FOLDER_MUSIC_ALBUMS_M;
                string thumbnailContainerId = PVMediaServerM.SPECIAL_FOLDER_ALL_MUSIC_M;

                // establish the top-level container for the thumbnail and album art views
                switch (mediaType)
                {
                    case MEDIA_ITEM_M_TYPE.MEDIA_ITEM_M_TYPE_IMAGE:
                        albumArtContainerId = thumbnailContainerId = PVMediaServerM.SPECIAL_FOLDER_ALL_PHOTOS_M;
                        break;
                    case MEDIA_ITEM_M_TYPE.MEDIA_ITEM_M_TYPE_VIDEO:
                        albumArtContainerId = thumbnailContainerId = PVMediaServerM.SPECIAL_FOLDER_ALL_VIDEOS_M;
                        break;
                }

                // see if server has bookmarks for that container.
                // if it does, enable the views.
                string albumArtBookmark = server.GetContainerBookmark(albumArtContainerId);
                if (albumArtBookmark != null)
                {
                    thumbnailViewDisabled = false;
                }

                string thumbnailBookmark = server.GetContainerBookmark(thumbnailContainerId);
                if (thumbnailBookmark != null)
                {
                    albumArtViewDisabled = false;
                }

            }

            // if thumnbnail or album view is not available and either is
            // currently selected, select the folder view radio buttons
            if ((thumbnailViewDisabled == true && thumbnailViewRadioButton.IsChecked.GetValueOrDefault() == true)
                 || (albumArtViewDisabled == true && albumArtViewRadioButton.IsChecked.GetValueOrDefault() == true))
            {
                folderViewRadioButton.IsChecked = true;
                this.serverAccordion.SwitchToFolderViewState();
            }

            // disable the buttons
            albumArtViewRadioButton.IsEnabled = !albumArtViewDisabled;
            thumbnailViewRadioButton.IsEnabled = !thumbnailViewDisabled;
        }

        #endregion

        #region AppController Events

        private void appController_CurrentMediaTypeChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            EnableViewsForServer(m_appController.CurrentServer, m_appController.CurrentMediaType);
        }

        private void appController_CurrentServerChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            searchBox.ClearSearchText();

            // if the current server is null, disable the center and right columns
            centerColumn.IsEnabled = (m_appController.CurrentServer != null);

            // same with the accordion control
            serverAccordion.IsEnabled = (m_appController.CurrentServer != null);

            EnableViewsForServer(m_appController.CurrentServer, m_appController.CurrentMediaType);
        }
        /// <summary>
        /// To check twonkyserver process status
        /// </summary>
        /// <returns>true if process is already running else false</returns>
        private bool checkforServerProcessRunning()
        {
            Process[] processcollection = Process.GetProcesses();
            foreach (Process localproc in processcollection)
            {
                if (localproc.ProcessName.Contains("twonkyserver"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// To check process  twonkytray status
        /// </summary>
        /// <returns>true if process is already running else false</returns>
        private bool checkforServerTrayRunning()
        {
            Process[] processcollection = Process.GetProcesses();
            foreach (Process localproc in processcollection)
            {
                if (localproc.ProcessName.Contains("twonkytray"))
                    return true;
            }
            return false;
        }

        private DispatcherTimer m_checkServerTimer;
        private DispatcherTimer m_checkRescanTimer;

        /// <summary>
        /// check the status of the server twonkyserver and twonkytray
        /// if not running, start the process
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void checkServerTimer_Tick(object sender, EventArgs e)
        {
            bool serverDetected = false;
            m_checkServerTimer.IsEnabled = false;
            PVControlPointM controlpointM = PVControlPointM.GetInstance();
            PVMediaServerListM servers = controlpointM.GetServerList();

            foreach (PVMediaServerM mediaserver in servers)
            {
                if (mediaserver.Manufacturer.Contains("PriroRix"))
                {
                    if (mediaserver.IsLocal && mediaserver.IsBeamServer == false )
                        serverDetected = true;
                }
            }

            if (!serverDetected && !checkforServerProcessRunning())
            {
                string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                path = System.IO.Path.Combine(path, @"Ralviza\RalvizaServer\twonkystarter.exe");

                new Process { StartInfo = { FileName = path, Arguments = "-start" } }.Start();
            }

            if (!checkforServerTrayRunning())
            {
                string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                path = System.IO.Path.Combine(path, @"Ralviza\RalvizaServer\twonkytray.exe");

                new Process { StartInfo = { FileName = path } }.Start();
            }
        }

        /// <summary>
        /// To Process the rescan timer event
        /// this will show Spinner if server is respoding rescan request for current server.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void checkRescanTimer_Tick(object sender, EventArgs e)
        {
            bool scancomplete;
            PVControlPointM controlpointM = PVControlPointM.GetInstance();
            PVMediaServerListM servers = controlpointM.GetServerList();

            foreach (PVMediaServerM mediaserver in servers)
            {
                if (m_appController.CurrentServer != null)
                {
                    if (m_appController.CurrentServer == mediaserver)
                    {
                        scancomplete = mediaserver.ScanContentInProgress;
                        if (scancomplete)
                        {
                            ProgressSpinner.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            ProgressSpinner.Visibility = Visibility.Hidden;
                        }
                    }
                }
            }
        }

        #endregion

        private void folderView_AddToFavoritesRequested(object sender, RoutedEventArgs e)
        {
            AddToFavoritesEventArgs args = e as AddToFavoritesEventArgs;
            if (args != null)
            {
                serverAccordion.AddItemToFavorites(args.Container);
            }
        }

        private int BrowseServer(PVMediaServerM server, string strParentID, int startIndex = 0,
            int numItemsRequested = 0, int pageSize = 100, int preFetchSize = 2,
            uint requestedData = int.MaxValue, string strSortCriteria = null)
        {
            return server.Browse(strParentID, startIndex, numItemsRequested, pageSize, preFetchSize,
                MEDIA_SERVER_CHILD_TYPE.MEDIA_SERVER_CHILD_TYPE_ALL,
                requestedData, strSortCriteria);

        }

        private void RefreshUI()
        {
            if (m_appController.CurrentServer != null && m_appController.CurrentServer.Reload())
            {
                m_appController.InvalidateData();

                // refresh any folder view item source servers
                serverAccordion.RefreshUI();
                flowView.RefreshUI();
                thumbnailView.RefreshUI(); ;
                folderView.RefreshUI();
            }
        }

        void appController_CurrentRendererChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (m_appController.CurrentRenderer != null)
            {
                m_appController.CurrentRenderer.PhotoSlideshowTimeout = Properties.Settings.Default.SlideshowInterval;
            }
            else
            {
                this.transferQueueButton.IsEnabled = false;
                this.clearQueueButton.IsEnabled = false;
                this.createPlaylistButton.IsEnabled = false;
            }
        }

        #endregion

        private void rendererListbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // the user has explictly selected a new renderer. we should not keep track of
            // their prior selection as the new one is what they want.
            m_previouslySelectedRenderer = null;

            // what renderer has been selected?
            PVMediaRendererM renderer = (PVMediaRendererM)rendererListbox.SelectedItem;
            if (renderer != CurrentRenderer)
            {
                if (CurrentRenderer != null)
                {
                    // remove event handler for old renderer
                    CurrentRenderer.PropertyChanged -= new PropertyChangedEventHandler(currentRenderer_PropertyChanged);
                }
                
                CurrentRenderer = renderer;
                
                if (renderer != null)
                {
                    Properties.Settings.Default.LastSelectedRendererId = renderer.UniqueId;

                    // tell the renderer we want playback progress events
                    renderer.MonitorPlaybackProgress = true;

                    // add event handler for new renderer
                    renderer.PropertyChanged += new PropertyChangedEventHandler(currentRenderer_PropertyChanged);
                }

                UpdateTransferQueueRendererList();
            }
        }

        void localRenderer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsPlaying" || (e.PropertyName == "CurrentlyPlayingIndexInQueue"  && m_localRenderer.CurrentlyPlayingIndexInQueue == 0))
            {
                if (m_localRenderer.IsLocal && m_localRenderer.IsPlaying == true)
                {
                    // To raise the ralviza renderer window
                    PostRendererMessage(32772);
                }
            }

        }

        void currentRenderer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HasQueue")
            {
                UpdateTransferQueueRendererList();
            }
        }

        private void UpdateTransferQueueRendererList()
        {
            // run it on the ui thread
            this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                ContextMenu menu = transferQueueButton.ContextMenu;

                // clear the old items
                menu.Items.Clear();

                // replenish with the new items
                foreach (PVMediaRendererM renderer in m_sortedRendererList)
                {
                    if (renderer != CurrentRenderer)
                    {
                        MenuItem menuItem = new MenuItem();
                        menuItem.Header = renderer.Name;
                        menuItem.Tag = renderer;
                        menuItem.Click += new RoutedEventHandler(transferQueue_Click);
                        menu.Items.Add(menuItem);
                    }
                }

                if (this.CurrentRenderer != null)
                {
                    // enable the buttons
                    this.transferQueueButton.IsEnabled = (menu.Items.Count > 0 && this.CurrentRenderer.HasQueue);
                    this.clearQueueButton.IsEnabled = this.CurrentRenderer.HasQueue;
                    this.createPlaylistButton.IsEnabled = this.CurrentRenderer.HasQueue;
                }
            }), new object[] { });
        }

        #region Renderer ContextMenu handling

        private void renamePlayer_Click(object sender, RoutedEventArgs e)
        {
            SimpleStringInputDialog ssid = new SimpleStringInputDialog();
            ssid.MaxLength = 50;
            ssid.Owner = this;
            ssid.Title = UIStrings.RenamePlayer;
            ssid.Label = UIStrings.RenameRendererLabel;
            ssid.InputString = this.CurrentRenderer.Name;

            bool? result = ssid.ShowDialog();
            if (result == true && !string.IsNullOrEmpty(ssid.InputString))
            {

                this.CurrentRenderer.Name = ssid.InputString;

                int i = 0;
                for (i = 0; i < this.m_rendererDisplayNames.Count; i++)
                {
                    if (this.m_rendererDisplayNames[i].Contains(this.CurrentRenderer.UniqueId))
                    {
                        this.m_rendererDisplayNames.RemoveAt(i);
                        break;
                    }
                }

                this.m_rendererDisplayNames.Add(this.CurrentRenderer.UniqueId + '^' + this.CurrentRenderer.Name);
            }

        }

        private void assignIconToPlayer_Click(object sender, RoutedEventArgs e)
        {
            AssignIconDialog ssid = new AssignIconDialog();
            ssid.Owner = this;
            ssid.RendererName = this.CurrentRenderer.Name;
            ssid.IconIndex = this.CurrentRenderer.IconIndex;

            bool? result = ssid.ShowDialog();
            if (result == true && ssid.IconIndex != CurrentRenderer.IconIndex)
            {
                this.CurrentRenderer.IconIndex = ssid.IconIndex;

                int i = 0;
                for (i = 0; i < this.m_rendererIconIndexes.Count; i++)
                {
                    if (this.m_rendererIconIndexes[i].Contains(this.CurrentRenderer.UniqueId))
                    {
                        this.m_rendererIconIndexes.RemoveAt(i);
                        break;
                    }
                }

                this.m_rendererIconIndexes.Add(this.CurrentRenderer.UniqueId + '^' + ssid.IconIndex);
            }

        }

        private void hidePlayerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem sourceMenuItem = e.Source as MenuItem;
            if (sourceMenuItem != null)
            {
                PVMediaRendererM sourceRenderer = sourceMenuItem.DataContext as PVMediaRendererM;
                if (sourceRenderer != null)
                {
                    m_sortedRendererList.Remove(sourceRenderer);
                    m_hiddenRenderers.Add(sourceRenderer);
                    m_hiddenRendererIDs.Add(sourceRenderer.UniqueId);
                }
            }
        }

        private void showAllHiddenPlayersMenuItem_Click(object sender, RoutedEventArgs e)
        {
            foreach (PVMediaRendererM renderer in m_hiddenRenderers)
            {
                // is it the hidden ralviza player?
                if (renderer.IsLocal)
                {
                    // yes, move it to the top of the list
                    m_sortedRendererList.Insert(0, renderer);
                }
                else
                {
                    m_sortedRendererList.Add(renderer);
                }
            }

            m_hiddenRenderers.Clear();
            m_hiddenRendererIDs.Clear();

            if (m_sortedRendererList.Count > 0)
                UpdateTransferQueueRendererList();
        }

        private void Renderer_ItemsDroppedOnRenderer(object sender, RoutedEventArgs e)
        {
            this.rendererListbox.SelectedItem = (sender as Renderer).DataContext;
        }

        private void Renderer_DoubleClicked(object sender, RoutedEventArgs e)
        {
            // bring up the local renderer
            PVMediaRendererM sourceRenderer = (PVMediaRendererM)((sender as Renderer).DataContext);

            if (sourceRenderer.IsLocal && sourceRenderer.IsRalvizaRenderer)
            {
                if (sourceRenderer.IsOffline)
                {
                    LaunchRendererProc(ProcessWindowStyle.Normal);
                }
                else
                {
                    uint WM_SHOW_RENDERER = 32771;
                    PostRendererMessage((int)WM_SHOW_RENDERER);
                }
            }
        }

        private void saveQueueAsPlaylist_Click(object sender, RoutedEventArgs e)
        {
            serverAccordion.SaveRendererQueueAsPlaylist(this.CurrentRenderer);
        }

        private void transferRenderQueue_click(object sender, RoutedEventArgs e)
        {
            PVMediaRendererM destRenderer = e.OriginalSource as PVMediaRendererM;

            TransferQueueToRenderer(m_appController.CurrentRenderer, destRenderer);
        }

        private void transferQueueButton_Click(object sender, RoutedEventArgs e)
        {
            transferQueueButton.ContextMenu.PlacementTarget = transferQueueButton;
            transferQueueButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            ContextMenuService.SetPlacement(transferQueueButton, System.Windows.Controls.Primitives.PlacementMode.Bottom);
            transferQueueButton.ContextMenu.IsOpen = true;
        }

        private void clearQueueButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.CurrentRenderer != null)
            {
                this.CurrentRenderer.ClearQueue();
            }
        }

        private void newQueueAtRenderer(object sender, RoutedEventArgs e)
        {
            PVMediaRendererM destRenderer = e.OriginalSource as PVMediaRendererM;

            if (destRenderer != null)
            {
                this.rendererListbox.SelectedItem = destRenderer;
            }
        }

        private void rendererListbox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            Renderer renderer = e.Source as Renderer;
            if (renderer == null)
                return;

            MenuItem copyQueue = null;
            MenuItem transferQueue = null;
            MenuItem takeOwnership = null;
            MenuItem assignIconItem = null;
            MenuItem hideRendererItem = null;
            foreach (object origMenuItem in renderer.ContextMenu.Items)
            {
                if (origMenuItem is MenuItem && (origMenuItem as MenuItem).Header.ToString() == UIStrings.MenuItemCopyQueue)
                {
                    copyQueue = origMenuItem as MenuItem;
                }
                else if (origMenuItem is MenuItem && (origMenuItem as MenuItem).Header.ToString() == UIStrings.MenuItemTransferQueue)
                {
                    transferQueue = origMenuItem as MenuItem;
                }
                else if (origMenuItem is MenuItem && (origMenuItem as MenuItem).Header.ToString() == UIStrings.RenamePlayer)
                {
                    takeOwnership = origMenuItem as MenuItem;
                }
                else if (origMenuItem is MenuItem && (origMenuItem as MenuItem).Header.ToString() == UIStrings.AssignPlayerIcon)
                {
                    assignIconItem = origMenuItem as MenuItem;
                }
                else if (origMenuItem is MenuItem && (origMenuItem as MenuItem).Header.ToString() == UIStrings.HidePlayer)
                {
                    hideRendererItem = origMenuItem as MenuItem;
                }
            }
            
            if (copyQueue == null || transferQueue == null)
                return;

            PVMediaRendererM sourceRenderer = renderer.DataContext as PVMediaRendererM;
            if (sourceRenderer == null)
            {
                copyQueue.IsEnabled = false;
                transferQueue.IsEnabled = false;
                return;
            }

            bool hasQueue = sourceRenderer.HasQueue && m_sortedRendererList.Count > 1;

            copyQueue.IsEnabled = hasQueue;
            transferQueue.IsEnabled = hasQueue;

            copyQueue.Items.Clear();
            transferQueue.Items.Clear();
            if (hasQueue == true)
            {
                foreach (PVMediaRendererM destRenderer in m_sortedRendererList)
                {
                    if (destRenderer.UniqueId != sourceRenderer.UniqueId)
                    {
                        MenuItem copyToItem = new MenuItem();
                        copyToItem.Header = destRenderer.Name;
                        copyToItem.Tag = destRenderer;
                        copyToItem.Click += new RoutedEventHandler(copyQueue_Click);
                        copyQueue.Items.Add(copyToItem);

                        MenuItem transferToItem = new MenuItem();
                        transferToItem.Header = destRenderer.Name;
                        transferToItem.Tag = destRenderer;
                        transferToItem.Click += new RoutedEventHandler(transferQueue_Click);
                        transferQueue.Items.Add(transferToItem);
                    }
                }
            }

            // some items are only active if there's a current renderer and
            // it has a twonkyserver that's accessible
            if (takeOwnership != null)
                takeOwnership.IsEnabled = this.m_appController.CurrentRenderer.IsOnline;
            if (assignIconItem != null)
                assignIconItem.IsEnabled = this.m_appController.CurrentRenderer.IsOnline;

            // hidden renderer item is only active if there's at least one renderer in the
            // list that can be hidden (not the local renderer)
            if (hideRendererItem != null)
                hideRendererItem.IsEnabled = !this.m_appController.CurrentRenderer.IsLocal || !this.m_appController.CurrentRenderer.IsRalvizaRenderer;


        }

        private void copyQueue_Click(object sender, RoutedEventArgs e)
        {
            MenuItem destinationMenuItem = e.Source as MenuItem;
            if (destinationMenuItem != null)
            {

                PVMediaRendererM sourceRenderer = destinationMenuItem.DataContext as PVMediaRendererM;
                if (sourceRenderer != null)
                {
                    PVMediaRendererM destRenderer = (sender as MenuItem).Tag as PVMediaRendererM;
                    if (destRenderer != null)
                    {
                        CopyQueueToRenderer(sourceRenderer, destRenderer);
                    }
                }
            }
        }

        private void CopyQueueToRenderer(PVMediaRendererM sourceRenderer, PVMediaRendererM destRenderer)
        {
            // a bit of a sanity check here...the destination renderer has to support the same MediaType
            // as the sourceRenderer queue, otherwise we're going to get an error. There can only be one
            // currentMediaType at any time, so if the destinationRenderer has any supported mime types for
            // that MediaType, assume that all of them are supported.
            if (destRenderer.IsMediaTypeSupported(m_appController.CurrentMediaType) == false)
            {
                MessageBox.Show(UIStrings.CannotPlayItem, ApplicationThemes.ProgramTitle);
            }
            else
            {
                PVMediaItemListM newItems = new PVMediaItemListM();
                foreach (PVMediaItemM item in sourceRenderer.Queue)
                {
                    newItems.Add(item);
                }

                // clear the renderer queue
                destRenderer.ClearQueue();

                // queue the new items at the tail
                destRenderer.AddItemsToQueue(newItems, -1, false);

                // start with the new renderer
                this.rendererListbox.SelectedItem = destRenderer;
            }
        }

        private void transferQueue_Click(object sender, RoutedEventArgs e)
        {
            // renderer
            MenuItem destinationMenuItem = e.Source as MenuItem;
            if (destinationMenuItem != null)
            {

                // rendererListbox Renderer
                PVMediaRendererM sourceRenderer = destinationMenuItem.DataContext as PVMediaRendererM;
                // MenuItem.Tag
                PVMediaRendererM destRenderer = (sender as MenuItem).Tag as PVMediaRendererM;
                TransferQueueToRenderer(sourceRenderer, destRenderer);

            }
        }

        private void TransferQueueToRenderer(PVMediaRendererM srcRenderer, PVMediaRendererM destRenderer)
        {
            // only makes sense if we have a src renderer with a queue and a dest renderer is present.
            if (srcRenderer != null && srcRenderer.HasQueue == true)
            {
                m_postTransferStartIndex = srcRenderer.HasQueue ? srcRenderer.CurrentlyPlayingIndexInQueue : -1;
                m_postTransferPlaybackPosition = srcRenderer.PlaybackPosition;

                if (destRenderer != null)
                {
                    if(m_postTransferStartIndex != -1)
                    {
                        destRenderer.MediaRendererEvent += new MediaRendererEventHandler(transferRenderer_MediaRendererEvent);
                    }

                    // copy source renderer queue to destination renderer queue
                    CopyQueueToRenderer(srcRenderer, destRenderer);

                    // clear the source renderer queue
                    srcRenderer.ClearQueue();
                }
            }
        }

        void transferRenderer_MediaRendererEvent(PVMediaRendererM renderer, PVMediaRendererEventM ev)
        {
            switch (ev.EventType)
            {
                case MEDIA_RENDERER_M_EVENT.MEDIA_RENDERER_M_EVENT_ITEM_ADDED_TO_QUEUE:
                    {
                        // unhook from notifications
                        renderer.MediaRendererEvent -= new MediaRendererEventHandler(transferRenderer_MediaRendererEvent);

                        // play the item that was playing at the old renderer
                        if (m_postTransferStartIndex != -1)
                        {
                            renderer.Play(m_postTransferStartIndex); 
                            PVMediaItemM currItem = renderer.Queue[m_postTransferStartIndex] as PVMediaItemM;
                            if (currItem != null)
                            {
                                if (currItem.Type != MEDIA_ITEM_M_TYPE.MEDIA_ITEM_M_TYPE_IMAGE && m_postTransferPlaybackPosition != 0)
                                        renderer.Seek(m_postTransferPlaybackPosition);
                            }
                        }
                        break;
                    }
            }
        }

        #endregion

        private void Renderer_GotFocus(object sender, RoutedEventArgs e)
        {
            // mark the renderer that got focus as the selected one
            this.rendererListbox.SelectedItem = (sender as FrameworkElement).DataContext;
        }

        private void transferQueueButton_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // xaml doesn't have a notion of disabling the context menu, so we'll fake that out
            // by cancelling the resulting context menu events.
            e.Handled = true;
        }

        /// <summary>
        /// Fires when one of the media lists inside the media accordion control
        /// receives a double-click. This is the 'click-to-play' event, which we
        /// handle by grabbing the current list of items in the accordion control
        /// and kicking off playback for the current renderer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMediaItemDoubleClicked(object sender, RoutedEventArgs e)
        {
            if (Properties.Settings.Default.PreviewOnDoubleClick)
            {
                preview.StartPreview();
            }
            else
            {
                if (this.CurrentRenderer != null)
                {
                    PVMediaItemListM mediaItemList = null;

                    if (e.OriginalSource is IMediaListProvider)
                    {
                        mediaItemList = (e.OriginalSource as IMediaListProvider).GetListOfItems(Properties.Settings.Default.NumItemsToAutoAddToQueue);
                    }
                    else if (m_appController.CurrentItem != null)
                    {
                        mediaItemList = new PVMediaItemListM();
                        mediaItemList.Add(m_appController.CurrentItem);
                    }

                    if (mediaItemList != null && mediaItemList.Count > 0)
                    {
                        MMAppController appController = (Application.Current as IMMAppController).Controller;
                        if( this.CurrentRenderer.IsMediaTypeSupported(appController.CurrentMediaType) == false)
                        {
                            MessageBox.Show(UIStrings.CannotPlayItem, ApplicationThemes.ProgramTitle);
                            return;
                        }

                        if (Properties.Settings.Default.ClearQueueOnDragAndDrop)
                        {
                            this.CurrentRenderer.ClearQueue();
                        }

                        this.CurrentRenderer.AddItemsToQueue(mediaItemList, -1, true);
                    }
                }
            }
        }


        private void OnMediaItemPreviewRequested(object sender, RoutedEventArgs e)
        {
            preview.StartPreview();
        }

        private void preview_ZoomPreviewRequested(object sender, RoutedEventArgs e)
        {
            if (m_previewZoomed)
            {
                // move the preview back to the left column
                zoomContainer.Children.Remove(preview);
                zoomLayout.Visibility = Visibility.Hidden;
                Grid.SetRow(preview, 2);
                leftColumn.Children.Add(preview);
            }
            else
            {
                // move the preview to the zoom layout and show it
                leftColumn.Children.Remove(preview);
                Grid.SetColumn(preview, 0);
                Grid.SetRow(preview, 0);
                zoomContainer.Children.Add(preview);
                zoomLayout.Visibility = Visibility.Visible;
                zoomBorder.Focus();
            }
            preview.IsZoomed = this.m_previewZoomed = !this.m_previewZoomed;
        }


        #region Copy Items To Server Handling

        private void zoomBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // steal the mouse click
            e.Handled = true;
        }

        private void OnCopyItemsToServerRequested(object sender, RoutedEventArgs e)
        {
            MediaItemListEventArgs args = (MediaItemListEventArgs)e;

            copyToServer.StartCopy( m_appController.CurrentServer, args.Server, args.ItemsList );
        }

        #endregion


        #region Settings

        private void settingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                DiagnosticsWindow diags = new DiagnosticsWindow();
                diags.Owner = this;
                diags.ShowDialog();
            }
            else
            {
                SettingsWindow settingsWindow = new SettingsWindow();
                settingsWindow.Owner = this;
                bool? settingsChanged = settingsWindow.ShowDialog();

                if (settingsChanged == true)
                {
                    if (((App)Application.Current).RestoreAppDefaultSettings)
                    {
                        string localAppDataFolder = Path.Combine(Environment.GetFolderPath(
                            Environment.SpecialFolder.ApplicationData), "RalvizaMedia\\TalmeDor");

                        AssemblyName an = AssemblyName.GetAssemblyName(System.Windows.Forms.Application.ExecutablePath);

                        string appSettingFilePath = localAppDataFolder + "\\" + an.Name + ".settings";

                        File.Delete(appSettingFilePath);
                        this.Close() ;
                        return;
                    }
                    else
                    { 
                        // did somebody change the slidshow interval?
                        if (m_appController.CurrentRenderer != null)
                        {
                            m_appController.CurrentRenderer.PhotoSlideshowTimeout = Properties.Settings.Default.SlideshowInterval;
                        }
                    }
                }
            }
        }

        private void helpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpWindow helpWindow = new HelpWindow();
            helpWindow.Owner = this;
            helpWindow.ShowDialog();
        }

        #endregion

        #region Refresh

        private void reloadButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshUI();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(LaunchRendererProc, this);
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            AllowSetForegroundWindow(RendererProcessID); 
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // refresh the server containers
                case Key.F5:
                    RefreshUI();
                    break;
            }
        }

        private static void LaunchRendererProc(object stateInfo)
        {
            LaunchRendererProc(ProcessWindowStyle.Minimized);
        }

        public static void LaunchRendererProc(ProcessWindowStyle windowsStyle)
        {
            try
            {
                if (RendererProcessID != -1)
                    return;

                new Process { StartInfo = { FileName = "twonkyrenderer.exe",  WindowStyle = windowsStyle } }.Start();
            }
            catch (Exception)
            { }
        }

        #endregion

        public static int RendererProcessID
        {
            get
            {
                int retval = -1;
                Process[] rendererList = Process.GetProcessesByName("twonkyrenderer");
                if (rendererList.Length > 0)
                {
                    retval = rendererList[0].Id;
                }
                
                return retval;
            }
        }

        public static void PostRendererMessage(int msg)
        {
            Process[] rendererList = Process.GetProcessesByName("twonkyrenderer");
            if (rendererList.Length > 0)
            {
                PostMessage(rendererList[0].MainWindowHandle, msg, 0, 0);
            }
        }
    }
}
