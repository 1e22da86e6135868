/*
 * Fills a side panel with four mutually exclusive lists for the controller's current server and
 * media type: folders, smart playlists, user playlists and favorites. Container changes rebuild
 * the folder and playlist lists minus items recorded in HiddenServerItems, and AutoSelectTreeItem
 * then restores a selection, published through SelectedItem and SelectedItemChanged. Favorites
 * persist as Item elements in an XML file and are resolved into media items through a queue that
 * keeps one server request in flight. Drag and drop creates or extends playlists and adds or
 * reorders favorites, while m_ignoreSelectedItemChange and m_disableAutoSelect stop programmatic
 * selection changes feeding back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Media;
using System.Xml;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Windows.Input;


using PVControlPointManagedLibrary;

using MediaManager.Locale;
using MediaManager.Properties;
using MediaManager.Windows;

namespace MediaManager.Controls
{
	public partial class ServerAccordionControl : UserControl
	{
		#region Data Members

		/// <summary>
		/// Version stamped on a newly created favorites root; LoadFavoritesXmlFile accepts a stored
		/// file only when its version lies within the min/max pair below.
		/// </summary>
		private const int m_favoritesCurrentVersion = 1;
		private const int m_favoritesMinVersion = 1;
		private const int m_favoritesMaxVersion = 1;

		/// <summary>
		/// Media type that was current when a folder or playlist was last picked; UNKNOWN means
		/// nothing has been picked yet, and AutoSelectTreeItem compares it with the new type to
		/// decide whether the old choice can be restored or mapped.
		/// </summary>
		private MEDIA_ITEM_M_TYPE _prevFolderType = MEDIA_ITEM_M_TYPE.UNKNOWN;
		/// <summary>
		/// Insertion index for a favorite being dragged, computed by Favorites_GetDropInfo and
		/// consumed by favoritesListBox_Drop; it counts positions before the dragged node is
		/// removed, so a value equal to the item count means after the last item.
		/// </summary>
		private int _dropIndex = -1;
		/// <summary>
		/// Items hidden for the current server and media type, kept so the show-hidden command can
		/// unhide them all; folders and playlists share this one list.
		/// </summary>
		private List<PVMediaItemM> m_hiddenFolders = new List<PVMediaItemM>();

		private MMAppController _appController;

		/// <summary>
		/// Server whose MediaServerEvent this control listens to for playlist updates; it is
		/// swapped when the controller's current server changes.
		/// </summary>
		private PVMediaServerM _currentServer;
		/// <summary>
		/// True only while Cleanup runs, so container changes raised during teardown are ignored.
		/// </summary>
		private bool _cleaningUp;
		/// <summary>
		/// Children list of the current media-type container, kept so a CollectionChanged
		/// subscription made while it was still unloaded can be removed later.
		/// </summary>
		private PVLazyLoadedMediaItemListM _prevContainer;
		private PVMediaItemContainerM _prevFolder;
		private PVMediaItemContainerM _prevUserPlaylist;

		/// <summary>
		/// User playlist under the pointer during a drag, set by UserPlaylists_GetDropInfo; null
		/// means a drop creates a new playlist instead of extending one.
		/// </summary>
		private PVMediaItemPlaylistM _targetUserPlaylist;
		/// <summary>
		/// These two flags are true only for the duration of a DoDragDrop call started here, which
		/// lets the drop handlers tell drags from this control's own lists from drags coming from
		/// elsewhere.
		/// </summary>
		private bool _draggingFavorite = false;
		private bool _draggingUserPlaylist = false;
		private Point _dragStartPoint;
		private ListBoxItem _dragTargetItem;
		private bool _isInFirstHalfOfItem;
		private ListBoxItemDropAdorner _adorner;

		/// <summary>
		/// Set while this code changes list selections itself; every SelectionChanged handler
		/// returns at once while it is true.
		/// </summary>
		private bool m_ignoreSelectedItemChange;

		private PVMediaItemListM m_sourceFolderList;

		private XmlDataProvider m_favoritesXmlDataProvider;
		private XmlDocument m_favoritesXmlDoc;
		private string m_favoritesFileName;
		/// <summary>
		/// Server and request id of the favorite lookup in flight; an id of -1 means no request is
		/// pending and the next queued favorite may be requested.
		/// </summary>
		private PVMediaServerM m_lastFavoriteRequestServer = null;
		/// <summary>
		/// Re-entrancy guard for AutoSelectTreeItem: while true, calls to it return immediately. It
		/// is also held during bulk rebuilds so that auto-selection runs once afterwards.
		/// </summary>
		private bool m_disableAutoSelect;
		/// <summary>
		/// Whether the folder list is the active view; when false, AutoSelectTreeItem leaves the
		/// folder selection alone unless forced.
		/// </summary>
		private bool m_folderViewVisible;

		/// <summary>
		/// Text controls of the playlist row being renamed, found in renameUserPlaylistItem_Click
		/// and released in PlaylistRenameSessionEnded.
		/// </summary>
		private TextBlock _playlistStaticTextBox;
		private TextBox _playlistEditableTextBox;

		/// <summary>
		/// Favorite Item elements waiting to be resolved into media items; LoadNextQueuedFavorite
		/// drains it one request at a time.
		/// </summary>
		private Queue<XmlElement> m_favoritesLoadQueue = new Queue<XmlElement>();
		private int m_lastFavoriteRequestId = -1;
		/// <summary>
		/// Media items already resolved for favorites, looked up by UniqueID when a favorite row is
		/// selected.
		/// </summary>
		private PVMediaItemListM m_loadedFavorites = new PVMediaItemListM();

		#endregion

		public ServerAccordionControl()
		{
			try
			{
				this.InitializeComponent();
			}
			catch (Exception e)
			{
			}

            // The controller is reached only when the running application implements
            // IMMAppController; otherwise _appController stays null, and
            // CurrentMediaTypeContainerChanged, LoadFolders and AutoSelectTreeItem treat that as
            // having nothing to show.
            if (Application.Current is IMMAppController)
            {
                _appController = (Application.Current as IMMAppController).Controller;
				_appController.CurrentMediaTypeContainerChanged += new DependencyPropertyChangedEventHandler(OnCurrentMediaTypeContainerChanged);
			}

			// Favorites live in a fixed file below the per-user application data folder;
			// SaveFavoritesXmlFile creates the missing directories when it writes.
			m_favoritesFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"RalvizaMedia\\RalvizaManager\\favorites.xml");

			// Populates the lists once from the controller's current state, since the change event
			// only fires on later changes.
			CurrentMediaTypeContainerChanged();

			userPlaylistsExpander.IsExpanded = Settings.Default.ExpandPlaylists;

			#region Favorites Stuff

			// Outside the designer the favorites document is created and loaded; in the designer
			// it stays null and the data provider gets no document.
			if(!DesignerProperties.GetIsInDesignMode(this))
			{
				m_favoritesXmlDoc = new XmlDocument ();
				LoadFavoritesXmlFile ();
			}

			m_favoritesXmlDataProvider = new XmlDataProvider ();
			m_favoritesXmlDataProvider.Document = m_favoritesXmlDoc;
			// The favorites list box binds to the Item children of the Favorites root.
			m_favoritesXmlDataProvider.XPath = "Favorites/Item";
			favoritesGrid.DataContext = m_favoritesXmlDataProvider;

			// go through all the servers, seeing which favorites are present in the current list of servers
			PVMediaServerListM serverList = PVControlPointM.GetInstance().GetServerList();
			if(null != serverList)
			{
				// Every server already known at construction gets its favorites queued;
				// QueueFavoritesForServer starts the first lookup straight away.
				for(int serverIdx = 0; serverIdx < serverList.Count(); ++serverIdx)
				{
					PVMediaServerM server = serverList.GetServer(serverIdx);
					if(null != server)
					{
						QueueFavoritesForServer(server.UniqueId);
					}
				}
			}
			#endregion
		}

        #region Cleanup

        /// <summary>
        /// Tears the control down: stores the playlist expander state, cancels a pending favorite
        /// lookup, marks all favorites unloaded and saves them, empties the bound lists, drops
        /// server subscriptions and references, and saves the hidden-items store. _cleaningUp is
        /// raised around the work so container changes arriving meanwhile are ignored.
        /// </summary>
        public void Cleanup()
		{
			_cleaningUp = true;
			Settings.Default.ExpandPlaylists = userPlaylistsExpander.IsExpanded;
			// A lookup is in flight only when both a server and a request id are set; the
			// subscription is removed before the cancel so later events from that server no longer
			// reach this handler.
			if(null != m_lastFavoriteRequestServer && -1 != m_lastFavoriteRequestId)
			{
				m_lastFavoriteRequestServer.MediaServerEvent -= currentServer_MediaServerEvent;
				m_lastFavoriteRequestServer.CancelMediaRequest (m_lastFavoriteRequestId);
			}
			// Resets every IsLoaded attribute to False and writes the file, so a later start
			// begins with no favorite marked as resolved.
			CleanUpFavoritesXmlFile ();
			FolderTreeList = null;
			SmartlistsList = null;
			UserPlaylistsList = null;
			if(null != _currentServer)
				_currentServer.MediaServerEvent -= currentServer_MediaServerEvent;
			_currentServer = null;
			_prevContainer = null;
			_prevFolder = null;
			_prevUserPlaylist = null;
			_targetUserPlaylist = null;
			HiddenServerItems.Save ();
			_appController = null;
			_cleaningUp = false;
		}

        #endregion

        #region Dependeny Properties

        /// <summary>
        /// Folders shown in the folder list box; replaced as a whole by LoadFolders and cleared in
        /// place when the container changes.
        /// </summary>
        public PVMediaItemListM FolderTreeList
        {
            get { return (PVMediaItemListM)GetValue(FolderTreeListProperty); }
            set { SetValue(FolderTreeListProperty, value); }
		}
		// Using a DependencyProperty as the backing store for FolderTreeList.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty FolderTreeListProperty =
			DependencyProperty.Register("FolderTreeList", typeof(PVMediaItemListM), typeof(ServerAccordionControl),
			new PropertyMetadata(new PVMediaItemListM(), OnFolderTreeListChanged));

		/// <summary>
		/// Smart playlists of the current server and media type; each change toggles the smart-list
		/// group label.
		/// </summary>
		public PVMediaItemListM SmartlistsList
		{
			get { return (PVMediaItemListM)GetValue(SmartlistsListProperty); }
			set { SetValue(SmartlistsListProperty, value); }
		}

		// Using a DependencyProperty as the backing store for SmartlistsList.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SmartlistsListProperty =
			DependencyProperty.Register("SmartlistsList", typeof(PVMediaItemListM), typeof(ServerAccordionControl),
			new PropertyMetadata(new PVMediaItemListM(), OnSmartlistsListChanged));

		public PVMediaItemListM UserPlaylistsList
		{
			get { return (PVMediaItemListM)GetValue(UserPlaylistsListProperty); }
			set { SetValue(UserPlaylistsListProperty, value); }
		}

		// Using a DependencyProperty as the backing store for UserPlaylistsList.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty UserPlaylistsListProperty =
			DependencyProperty.Register("UserPlaylistsList", typeof(PVMediaItemListM), typeof(ServerAccordionControl),
			new PropertyMetadata(new PVMediaItemListM(), OnUserPlaylistsListChanged));

		/// <summary>
		/// The item currently chosen in any of the four lists, or a resolved favorite; every change
		/// is re-raised as SelectedItemChanged.
		/// </summary>
		public object SelectedItem
		{
			get { return GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}

		// Using a DependencyProperty as the backing store for SelectedItem.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SelectedItemProperty =
			DependencyProperty.Register("SelectedItem", typeof(object), typeof(ServerAccordionControl),
			new PropertyMetadata(null, OnSelectedItemChanged));
        #endregion

		#region Dependency Property Change Event Callbacks
		/// <summary>
		/// Static callbacks like this one forward to the instance method of the same name when the
		/// sender is this control.
		/// </summary>
		static void OnFolderTreeListChanged( DependencyObject sender, DependencyPropertyChangedEventArgs e )
		{
			ServerAccordionControl source = sender as ServerAccordionControl;
			if(null != source)
				source.OnFolderTreeListChanged(e);
		}

		private void OnFolderTreeListChanged( DependencyPropertyChangedEventArgs e )
		{
		}

		static void OnSmartlistsListChanged( DependencyObject sender, DependencyPropertyChangedEventArgs e )
		{
			ServerAccordionControl source = sender as ServerAccordionControl;
			if(null != source)
				source.OnSmartlistsListChanged(e);
		}

		private void OnSmartlistsListChanged( DependencyPropertyChangedEventArgs e )
		{
			// The label shows only when the list is non-null and holds at least one entry;
			// replacing the list with null or an empty list hides it.
			if ( SmartlistsList != null &&
				SmartlistsList.Count > 0 )
				smartlistsGroupLabel.Visibility = Visibility.Visible;
			else
				smartlistsGroupLabel.Visibility = Visibility.Collapsed;
		}

		static void OnUserPlaylistsListChanged( DependencyObject sender, DependencyPropertyChangedEventArgs e )
		{
			ServerAccordionControl source = sender as ServerAccordionControl;
			if(null != source)
				source.OnUserPlaylistsListChanged(e);
		}

		private void OnUserPlaylistsListChanged( DependencyPropertyChangedEventArgs e )
		{
			if ( UserPlaylistsList != null &&
				UserPlaylistsList.Count > 0 )
				userPlaylistsGroupLabel.Visibility = Visibility.Visible;
			else
				userPlaylistsGroupLabel.Visibility = Visibility.Collapsed;
		}

		static void OnSelectedItemChanged( DependencyObject sender, DependencyPropertyChangedEventArgs e )
		{
			ServerAccordionControl source = sender as ServerAccordionControl;
			if(null != source)
				source.OnSelectedItemChanged(e);
		}

		private void OnSelectedItemChanged( DependencyPropertyChangedEventArgs e )
		{
			// Re-raises the change with the same old and new values for listeners outside the
			// control.
			if ( SelectedItemChanged != null )
				SelectedItemChanged( this, new DependencyPropertyChangedEventArgs( SelectedItemProperty, e.OldValue, e.NewValue ) );
		}
        #endregion

		#region Event handlers and Events
		public event DependencyPropertyChangedEventHandler SelectedItemChanged;

		private void OnCurrentMediaTypeContainerChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			CurrentMediaTypeContainerChanged ();
		}

		/// <summary>
		/// Rebuilds everything for the controller's current container. Auto-select is held off
		/// until folders and playlists are both in place, then run once at the end. With no
		/// controller or no container every list is emptied and the selection cleared.
		/// </summary>
		private void CurrentMediaTypeContainerChanged()
		{
			if (_cleaningUp)
				return;

			m_disableAutoSelect = true;

			if (null != _prevContainer)
			{
				// no need to stay listening for collection changes to _prevContainer any longer
				_prevContainer.CollectionChanged -= OnContainerCollectionChanged;
				_prevContainer = null;
			}

			if (null == _appController || null == _appController.CurrentMediaTypeContainer)
			{
				SmartlistsList = null;
				UserPlaylistsList = null;
				LoadFolders(null);
				SelectedItem = null;
				m_disableAutoSelect = false;
				return;
			}

			// Folders of the old container are removed now, even when the new ones only arrive
			// later through OnContainerCollectionChanged.
			FolderTreeList.Clear();

			// store the container children for future listening (if not yet loaded)
			_prevContainer = _appController.CurrentMediaTypeContainer.ContainerChildren;

			if (_appController.CurrentMediaTypeContainer.NumContainerChildren < 0)	// is the list loaded?
			{
				// the list isn't loaded yet, start listening for its collection to change
				_prevContainer.CollectionChanged += OnContainerCollectionChanged;
			}
			else
			{
				// the list is already loaded, just load the folders right away
				LoadFolders(_appController.CurrentMediaTypeContainer.ContainerChildren);
			}

            // The playlist-event subscription moves only on a real server change, so repeated
            // calls for the same server don't add the handler again.
            if (_appController.CurrentServer != _currentServer)
            {
                if (_currentServer != null)
                {
                    _currentServer.MediaServerEvent -= currentServer_MediaServerEvent;
                }
                _currentServer = _appController.CurrentServer;
                if (_currentServer != null)
                {
                    _currentServer.MediaServerEvent += currentServer_MediaServerEvent;
                }
            }
            LoadPlaylists();

			m_disableAutoSelect = false;
			AutoSelectTreeItem();
		}

		/// <summary>
		/// Splits the current server's playlists for the current media type into smart and user
		/// lists, skipping hidden ones (matched by UniqueID against HiddenServerItems) and user
		/// playlists whose Creator equals a fixed string. Hidden playlists go into m_hiddenFolders
		/// after its old playlist entries are removed. Assigning both properties at the end
		/// replaces the bound lists and updates the group labels.
		/// </summary>
		private void LoadPlaylists()
		{
			PVMediaItemListM smartlists = new PVMediaItemListM();
			PVMediaItemListM userPlaylists = new PVMediaItemListM();

			m_hiddenFolders.RemoveAll(item => item is PVMediaItemPlaylistM);
			string[] hiddenItems = HiddenServerItems.HiddenItemsForServer (_currentServer, _appController.CurrentMediaType);

			PVMediaItemListM playlists = _currentServer.GetPlaylists (_appController.CurrentMediaType);
			if (null != playlists) {
				foreach (PVMediaItemM item in playlists) {
					// Only PLAYLIST items are considered; anything else returned by the server is
					// ignored.
					if (item.Type == MEDIA_ITEM_M_TYPE.PLAYLIST) {
						PVMediaItemPlaylistM tmpPlaylist = item as PVMediaItemPlaylistM;
						bool isHidden = false;

						if (hiddenItems != null) {
							for (int i = 0; i < hiddenItems.Length; i++) {
								if (hiddenItems [i] == tmpPlaylist.UniqueID) {
									m_hiddenFolders.Add (tmpPlaylist);
									isHidden = true;
									break;
								}
							}
						}

						if (!isHidden) {
							if (tmpPlaylist.IsSmartPlaylist) {
								smartlists.Add (tmpPlaylist);
							} else {
								if (tmpPlaylist.Creator != "RalvizaBeam") {
									userPlaylists.Add (tmpPlaylist);
								}
							}
						}
					}
				}
			}
			this.SmartlistsList = smartlists;
			this.UserPlaylistsList = userPlaylists;
		}

		/// <summary>
		/// One handler serves two subscriptions: the current server's playlist notices and the
		/// server asked for a favorite. Result events are matched against m_lastFavoriteRequestId
		/// so other requests are ignored, and work touching the UI is marshalled onto the control's
		/// dispatcher.
		/// </summary>
		void currentServer_MediaServerEvent(PVMediaServerM server, PVMediaServerEventM serverEvent)
		{
			switch (serverEvent.EventType)
			{
				case MEDIA_SERVER_M_EVENT.MEDIA_PLAYLISTS_AVAILABLE:
					this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(
						delegate
						{
							LoadPlaylists();
							// A previously chosen user playlist is restored after the reload; if
							// the reloaded list is empty, the memory of it is dropped first.
							if ( UserPlaylistsList != null && _prevUserPlaylist != null )
							{
								if ( UserPlaylistsList.Count <= 0 )
									_prevUserPlaylist = null;
								AutoSelectTreeItem();
							}
						}
					));
					break;
                case MEDIA_SERVER_M_EVENT.MEDIA_RESULT_AVAILABLE:
                    if (serverEvent.GetMediaResultForEvent().RequestID == m_lastFavoriteRequestId)
					{
						// Only the first result (offset 0, count 1) is read, since the request
						// asks for a single item.
						PVMediaItemListM resultList = m_lastFavoriteRequestServer.GetItemsForRequest (m_lastFavoriteRequestId, 0, 1);
						if(null == resultList || 0 == resultList.Count)
							break;
						PVMediaItemM mediaItem = resultList [0] as PVMediaItemM;
						if(null == mediaItem)
							break;
						// Invoke waits until the favorite has been recorded on the dispatcher
						// thread before this handler goes on.
						this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(
											   delegate
												{
													HandleLoadedFavorite(mediaItem);
												}));
					}
                    break;
                case MEDIA_SERVER_M_EVENT.MEDIA_RESULT_ALL_AVAILABLE:
                    if (serverEvent.GetMediaResultForEvent().RequestID == m_lastFavoriteRequestId)
                    {
                        // When all results are in, the request is closed and the id reset to -1,
                        // which lets LoadNextQueuedFavorite issue the next lookup.
                        m_lastFavoriteRequestServer.MediaServerEvent -= currentServer_MediaServerEvent;
                        m_lastFavoriteRequestServer.CancelMediaRequest (m_lastFavoriteRequestId);
						m_lastFavoriteRequestId = -1;
						LoadNextQueuedFavorite ();
					}
                    break;
            }
        }

        public void RefreshUI()
		{
			CurrentMediaTypeContainerChanged ();
		}

		/// <summary>
		/// Activates the folder view: clears the other lists, forgets the remembered folder when no
		/// folder row is selected, expands the folder list and lets AutoSelectTreeItem pick a row.
		/// </summary>
		public void SwitchToFolderViewState()
		{
			m_folderViewVisible = true;

			DeselectOtherListBoxes (folderTreeListBox);

			if ( -1 == folderTreeListBox.SelectedIndex )
			{
				SelectedItem = null;
				_prevFolder = null;
			}

			folderTreeExpander.IsExpanded = true;

			AutoSelectTreeItem();
		}

		/// <summary>
		/// Leaves the folder view without auto-selecting; if no folder row is selected, the
		/// selection and the remembered folder and user playlist are cleared.
		/// </summary>
		public void SwitchToNonFolderViewState()
		{
			m_folderViewVisible = false;

			folderTreeExpander.IsExpanded = false;

			DeselectOtherListBoxes (folderTreeListBox);

			if ( -1 == folderTreeListBox.SelectedIndex )
			{
				SelectedItem= null;
				_prevFolder = null;
				_prevUserPlaylist = null;
			}
		}

		/// <summary>
		/// Fires once the deferred container children load or change; the sender is kept and the
		/// folder list rebuilt from it.
		/// </summary>
		private void OnContainerCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			m_sourceFolderList = sender as PVMediaItemListM;
			LoadFolders (m_sourceFolderList);
		}
        #endregion

		#region Private Methods
		/// <summary>
		/// Checks whether the selected favorite row still fits the current state and, if so, uses
		/// its resolved item as the selection when nothing else is selected. Since &amp;&amp; binds
		/// tighter than ||, it fails when the stored media type is known and differs from the
		/// current one, when the stored server differs from the current server, or when no row is
		/// selected. Example: a PHOTO favorite while MUSIC is current returns false.
		/// </summary>
		private bool SelectFavorite()
		{
			MEDIA_ITEM_M_TYPE mediaType = MEDIA_ITEM_M_TYPE.UNKNOWN;
			XmlNode node = favoritesListBox.SelectedItem as XmlNode;
			string serverId = null, uniqueId = null;
			if(null != node)
			{
				serverId = node.SelectSingleNode ("ServerID").InnerText;
				string mediaTypeString = node.SelectSingleNode ("MediaType").InnerText;
				uniqueId = node.SelectSingleNode ("UniqueID").InnerText;
				// Media types are stored as the enum names written by CreateFavoriteXmlElement;
				// any other text leaves UNKNOWN, which skips the type check below.
				switch (mediaTypeString)
				{
					case "MUSIC":
                        mediaType = MEDIA_ITEM_M_TYPE.MUSIC;
						break;
					case "PHOTO":
                        mediaType = MEDIA_ITEM_M_TYPE.PHOTO;
						break;
					case "VIDEO":
                        mediaType = MEDIA_ITEM_M_TYPE.VIDEO;
						break;
				}
			}
            if (mediaType != MEDIA_ITEM_M_TYPE.UNKNOWN &&
				mediaType != _appController.CurrentMediaType ||
				serverId != null && serverId != _appController.CurrentServer.UniqueId ||
				null == uniqueId)
				return false;
            // GetLoadedFavoriteById returns null while the favorite is still being looked up;
            // HandleLoadedFavorite fills SelectedItem in later.
            if (SelectedItem == null)
                SelectedItem = GetLoadedFavoriteById(uniqueId);
			return true;
		}

		/// <summary>
		/// Rebuilds FolderTreeList from a container's children, dropping the translated playlists
		/// and slideshows folders (compared case-insensitively) and any folder hidden for the
		/// current server and media type, then runs auto-selection. A null list only clears.
		/// </summary>
		private void LoadFolders(PVMediaItemListM list)
		{
			if (null == _appController)
				return;

			// Ignoring selection changes during Clear keeps the emptied list from pushing a null
			// SelectedItem when a visible folder list is about to be refilled.
			if (null != list && list.Count > 0 && m_folderViewVisible)
				m_ignoreSelectedItemChange = true;

			FolderTreeList.Clear();
			m_ignoreSelectedItemChange = false;
			// Only the folders in m_hiddenFolders are reset here; LoadPlaylists resets the
			// playlists, so either list can be rebuilt alone.
			m_hiddenFolders.RemoveAll(item => !(item is PVMediaItemPlaylistM));
			string[] hiddenItems = HiddenServerItems.HiddenItemsForServer(_appController.CurrentServer, _appController.CurrentMediaType);

			if (null != list)
			{
				PVMediaItemListM allFolders = new PVMediaItemListM();
				foreach (PVMediaItemM item in list)
				{
					if (item.Name.ToLower() != _appController.CurrentServer.GetTranslatedStringForKey("playlists").ToLower() &&
						item.Name.ToLower() != _appController.CurrentServer.GetTranslatedStringForKey("slideshows").ToLower())
					{
						// see if we've hidden this folder
						bool hideIt = false;
						if(null != hiddenItems)
						{
							for (int i = 0; i < hiddenItems.Length; ++i)
							{
								if (hiddenItems [i] == item.UniqueID)
								{
									hideIt = true;
									m_hiddenFolders.Add (item);
									break;
								}
							}
						}

						if (!hideIt)
							allFolders.Add(item);
					}
				}
				this.FolderTreeList = allFolders;
				AutoSelectTreeItem();
			}
		}

		/// <summary>
		/// Picks a row after lists change, in this order: a still-valid favorite selection; the
		/// previously chosen user playlist by name, or else the first user playlist; then, only in
		/// the folder view or when forced, the previous folder by name (mapped across media types
		/// on servers with IsRalvizaServer set), a default folder, or finally the first folder.
		/// m_disableAutoSelect is held while it runs, so nested calls return at once.
		/// </summary>
		private void AutoSelectTreeItem(bool forceAutoUpdate = false)
		{
			if (null == _appController ||	// no controller means we probably are shutting down
				m_disableAutoSelect)		// we've requested to not auto-select anything
                return;

			m_disableAutoSelect = true;	// prevent anything from reacting to selection changes

			// first, if there is a favorite that is selected, see if it is still valid
			// and use it as the selection if it is
			if (-1 != favoritesListBox.SelectedIndex)
			{
				if (SelectFavorite ())
				{
					m_disableAutoSelect = false;
					return;
				}
			}

			// check for previous user playlist selected
			bool itemUpdated			= false;	// whether or not auto selection was made
			int selectedIndex			= -1;

			// The remembered user playlist is reused only when its media type matches the current
			// one and it belongs to the current server.
			if (null != UserPlaylistsList && null != _prevUserPlaylist
				// file type for this media server should still be same as prev selection
				&& MEDIA_ITEM_M_TYPE.UNKNOWN != _prevFolderType
				&& _appController.CurrentMediaType == _prevFolderType
				// is the target server still the same?
				&& _prevUserPlaylist.ParentServer.UniqueId == _appController.CurrentServer.UniqueId )
			{
				itemUpdated = true;
				// Once this branch applies, itemUpdated blocks the folder fallbacks below, even
				// when the playlist list is empty.
				if (UserPlaylistsList.Count <= 0)
				{
					m_disableAutoSelect = false;
					return;
				}

				// Matching is by lower-cased name, so a playlist whose name differs only in case
				// still counts as the same one.
				string prevName = _prevUserPlaylist.Name.ToLower();

				for (int i = 0; i < UserPlaylistsList.Count; i++)	// newly updated file list should have the same name to continue to be the folder
				{
					PVMediaItemM item = (PVMediaItemM) UserPlaylistsList [i];
					if (item.Name.ToLower () == prevName)
					{
						selectedIndex = i;
						break;			// we found the new match, stop looking
					}
				}

				// did we find a match?
				if (-1 != selectedIndex)
				{
					userPlaylistsListBox.SelectedIndex = selectedIndex;
					m_disableAutoSelect = false;
					return;
				}

				if (userPlaylistsListBox.Items.Count > 0)
				{
					userPlaylistsListBox.SelectedIndex = 0;	// just select the first playlist if no others match
					m_disableAutoSelect = false;
					return;
				}
			}

			if (!m_folderViewVisible &&		// don't mess with users selection of items in our folder view
				!forceAutoUpdate)			// unless we're told to refresh that folder view
			{
				m_disableAutoSelect = false;
				return;						// if we're in another view, exit now
			}

			// check for previous folder matching current server and selected folder
			string nameToFind = "";
			// When the media type changes on a server with IsRalvizaServer set, the previous folder
			// is mapped to its counterpart in the new type. For music, album, byfolder and rating
			// keep their name, and the all-pictures or all-videos folder maps to all tracks. For
			// images and video, bydate and byyear also carry over, and any "all" folder maps to
			// the all folder of the new type.
			if (!itemUpdated &&
					null != _prevFolder &&
					MEDIA_ITEM_M_TYPE.UNKNOWN != _prevFolderType &&
					_appController.CurrentMediaType != _prevFolderType &&
					_appController.CurrentServer.IsRalvizaServer)
			{
				// Example: the previous folder was the translated allvideos folder under VIDEO and
				// MUSIC is now current, so nameToFind becomes the translated alltracks name.
				if(MEDIA_ITEM_M_TYPE.MUSIC == _appController.CurrentMediaType)
				{
					if (_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("album") ||
						_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("byfolder") ||
						_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("rating"))
					{
						nameToFind = _prevFolder.Name;
					}
					else if (_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("allpictures") ||
						_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("allvideos"))
					{
						nameToFind = _appController.CurrentServer.GetTranslatedStringForKey("alltracks");
					}
				}
				else
				{
					if (_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("album") ||
						_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("byfolder") ||
						_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("bydate") ||
						_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("byyear") ||
						_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("rating"))
					{
						nameToFind = _prevFolder.Name;
					}
					else if (_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("alltracks") ||
						_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("allpictures") ||
						_prevFolder.Name == _appController.CurrentServer.GetTranslatedStringForKey("allvideos"))
					{
						// Example: alltracks chosen under MUSIC with PHOTO now current gives the
						// translated allpictures name; any other non-music type gets allvideos.
						nameToFind = _appController.CurrentServer.GetTranslatedStringForKey((_appController.CurrentMediaType == MEDIA_ITEM_M_TYPE.PHOTO)?"allpictures":"allvideos");
					}
				}
			}
			else if (!itemUpdated && null != _prevFolder)
			{
				// Same media type, or a server without IsRalvizaServer: the previous folder name
				// is looked for unchanged.
				if (_appController.CurrentMediaType == _prevFolderType ||
					!_appController.CurrentServer.IsRalvizaServer)
				{
					nameToFind = _prevFolder.Name;
				}
			}

			bool autoSelectByAlpha = false;
			// no match found from before, or for there was no change to the current file type and server
			// -if we're on ralviza, select the first in the list either Album or Genre/Artist depending on type
			// -if we're not on ralviza, select alphabetically through the list
			if (nameToFind == "" &&
				null != _appController.CurrentServer &&
				_appController.CurrentServer.IsRalvizaServer)
			{
				// autoSelectByAlpha marks that nameToFind already holds the default folder name,
				// so the retry with that same default below is skipped.
				autoSelectByAlpha = true;
				if (MEDIA_ITEM_M_TYPE.MUSIC == _appController.CurrentMediaType)
				{
					nameToFind = _appController.CurrentServer.GetTranslatedStringForKey("genreartist");
				}
				else
				{
					nameToFind = _appController.CurrentServer.GetTranslatedStringForKey("album");
				}
			}

			// The first folder whose lower-cased name equals nameToFind wins; an empty nameToFind
			// skips the search entirely.
			if (nameToFind != "")
			{
				nameToFind = nameToFind.ToLower ();
				for (int i = 0; i < FolderTreeList.Count; i++)	// newly updated file list should have the same name to continue to be the folder
				{
					PVMediaItemM item = (PVMediaItemM) FolderTreeList [i];
					if (item.Name.ToLower () == nameToFind)
					{
						selectedIndex = i;
						break;			// we found the new match, stop looking
					}
				}
				// we couldn't find the previous Folder selection in the new lsit, try to auto select the best match
				if(-1 == selectedIndex && !autoSelectByAlpha && _appController.CurrentServer.IsRalvizaServer)
				{
					if (MEDIA_ITEM_M_TYPE.MUSIC == _appController.CurrentMediaType)
					{
						nameToFind = _appController.CurrentServer.GetTranslatedStringForKey("genreartist");
					}
					else
					{
						nameToFind = _appController.CurrentServer.GetTranslatedStringForKey("album");
					}
					nameToFind = nameToFind.ToLower ();
					for (int i = 0; i < FolderTreeList.Count; i++)	// newly updated file list should have the same name to continue to be the folder
					{
						PVMediaItemM item = (PVMediaItemM) FolderTreeList [i];
						if (item.Name.ToLower () == nameToFind)
						{
							selectedIndex = i;
							break;			// we found the new match, stop looking
						}
					}
				}
			}
            // Without any match the first folder is chosen; an empty folder list leaves the folder
            // selection as it is.
            if (-1 != selectedIndex)
            {
                folderTreeListBox.SelectedIndex = selectedIndex;
            }
            else if (folderTreeListBox.Items.Count > 0)
            {
                folderTreeListBox.SelectedIndex = 0;
            }

            m_disableAutoSelect = false;
        }

		/// <summary>
		/// Stores the item as a favorite for the current media type, then opens the favorites list
		/// and selects the new row.
		/// </summary>
		public void AddItemToFavorites( object item )
		{
			if(null != item)
			{
				XmlNode node = AddFavorite (item, _appController.CurrentMediaType);
				if(null != node)
				{
					favoritesExpander.IsExpanded = true;
					favoritesListBox.SelectedItem = node;
				}
			}
		}

		/// <summary>
		/// Turns the renderer's queue into a new user playlist, only when the renderer reports that
		/// it has a queue.
		/// </summary>
		public void SaveRendererQueueAsPlaylist (PVMediaRendererM renderer)
		{
			if (null != renderer && renderer.HasQueue)
				CreateNewPlaylist(renderer.Queue);
		}

		/// <summary>
		/// Appends the container's direct non-container children whose type equals the current
		/// media type; a container reporting no such children, counted without loading them, is
		/// skipped.
		/// </summary>
		void AddNonContainerChildrenToPlaylist(PVMediaItemContainerM container, PVMediaItemPlaylistM playlist)
		{
			if (null == playlist || null == container || 0 >= container.NumNonContainerChildrenNoLoad)
				return;
			foreach (PVMediaItemM childItem in container.NonContainerChildren)
				if (childItem.Type == _appController.CurrentMediaType)
					playlist.Add(childItem);
		}

		/// <summary>
		/// Collects playable items from a container tree. A container with direct items contributes
		/// only those; otherwise each child container is added in turn, recursing when it has no
		/// direct items, and the walk stops right after a child named with the translated allname
		/// string.
		/// </summary>
		void AddContainerToPlaylist(PVMediaItemContainerM container, PVMediaItemPlaylistM playlist)
		{
			// Container children
			if (null == container || null == playlist)
				return;

			if (container.NumNonContainerChildrenNoLoad > 0)
			{
				AddNonContainerChildrenToPlaylist(container, playlist);
				return;
			}

			string allName = _appController.CurrentServer.GetTranslatedStringForKey("allname");

			foreach (PVMediaItemContainerM childContainer in container.ContainerChildren)
			{
				if (childContainer.NumNonContainerChildrenNoLoad > 0)
				{
					AddNonContainerChildrenToPlaylist(childContainer, playlist);
				}
				else
				{
					AddContainerToPlaylist(childContainer, playlist);
				}
				if (childContainer.Name == allName)
					break;
			}
		}

		/// <summary>
		/// Builds a user playlist from dropped or queued items, names it with the first free
		/// default name, saves it to the current server and adds it to UserPlaylistsList. An empty
		/// input does nothing; when no matching items remain, the user is told and nothing is
		/// saved.
		/// </summary>
		void CreateNewPlaylist(PVMediaItemListM list)
		{
			if (list.Count > 0)
			{
				int pl_index = 1;
				// The default base name depends on whether the first item is a photo.
				string _default = (list.GetItem (0).Type == MEDIA_ITEM_M_TYPE.PHOTO ?
					UIStrings.DefaultSlideshowName :
					UIStrings.DefaultPlaylistName);

				string sPlaylistName = _default;
				string sPlaylistBaseName = _default;
				sPlaylistName += " " + pl_index;
				bool bRun = (UserPlaylistsList.Count != 0);
				// Each name hit bumps the number and rescans from the start. Example: with D 1 and
				// D 2 taken, the scan hits D 1, then D 2, then finds D 3 free.
				while (bRun)
				{
					bRun = false;
					foreach (PVMediaItemPlaylistM _playlist in UserPlaylistsList)
						if (_playlist.Name.Equals (sPlaylistName))
						{
							bRun = true;
							pl_index++;
							sPlaylistName = sPlaylistBaseName + " " + pl_index;
							break;
						}
				}

				PVMediaItemPlaylistM _newPlaylist = new PVMediaItemPlaylistM(sPlaylistName);

				// Containers are flattened through AddContainerToPlaylist; single items are kept
				// only when they match the current media type.
				foreach (PVMediaItemM item in list) {
					PVMediaItemContainerM c;
					if(item.IsContainer)
					{
						c = item as PVMediaItemContainerM;
						AddContainerToPlaylist (c, _newPlaylist);
					} else if (item.Type == _appController.CurrentMediaType) {
						_newPlaylist.Add (item);
					}
				}

				if (_newPlaylist.NumChildren > 0)
				{
					_newPlaylist.ParentServer = _appController.CurrentServer;
					_newPlaylist.Save ();
					UserPlaylistsList.Add (_newPlaylist);
				} else {
					MessageBox.Show ("Nothing to add");
				}
			}
		}
        #endregion

		#region Control Events
		/// <summary>
		/// With a single folder the first context-menu entry is turned off, so that last folder
		/// can't be hidden through it.
		/// </summary>
		private void listboxContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			int numItems = folderTreeListBox.Items.Count;

			MenuItem menuItem = folderTreeListBox.ContextMenu.Items[ 0 ] as MenuItem;
			if (numItems == 1)
			{
				// Disable "Hide"
				menuItem.IsEnabled = false;
			}
			else
			{
				menuItem.IsEnabled = true;
			}
		}

		/// <summary>
		/// A container picked here becomes the remembered folder with the current media type and
		/// replaces any remembered user playlist, which steers the next AutoSelectTreeItem toward
		/// this folder.
		/// </summary>
		private void folderTreeListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (m_ignoreSelectedItemChange)
				return;

			SelectedItem = folderTreeListBox.SelectedItem;

			DeselectOtherListBoxes(folderTreeListBox);

			if (SelectedItem != null)
			{
			    PVMediaItemContainerM container = SelectedItem as PVMediaItemContainerM;
				if (null != container)
				{
					// store the type of the folder for auto re-select when necessary
                    _prevFolder = SelectedItem as PVMediaItemContainerM;
					_prevFolderType = _appController.CurrentMediaType;
					_prevUserPlaylist = null;
			    }
            }
		}

        /// <summary>
        /// Removes the selected folder from view and records it as hidden for the current server
        /// and media type. The same index is then reselected, which now holds the next folder;
        /// example: hiding index 4 of five leaves four, so index 3 is chosen. With none left,
        /// auto-selection runs.
        /// </summary>
        private void hideFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = e.Source as MenuItem;
            if (menuItem != null)
            {
                PVMediaItemM item = folderTreeListBox.SelectedItem as PVMediaItemM;
                int selectedIndex = folderTreeListBox.SelectedIndex;

                if (item != null)
                {
                    FolderTreeList.Remove(item);
					HiddenServerItems.Add (item.UniqueID, _currentServer.UniqueId, _appController.CurrentMediaType); 
					m_hiddenFolders.Add (item);
                }

                // select another one
                if (selectedIndex < folderTreeListBox.Items.Count)
                {
                    folderTreeListBox.SelectedIndex = selectedIndex;
                }
                else if (folderTreeListBox.Items.Count > 0)
                {
                    folderTreeListBox.SelectedIndex = folderTreeListBox.Items.Count - 1;
                }
                else
                {
                    AutoSelectTreeItem();
                }
            }
        }

		/// <summary>
		/// Unhides every hidden folder and playlist for the current server and media type, rebuilds
		/// both lists under one auto-select pass, then reselects by UniqueID the item that was
		/// chosen before in its own list.
		/// </summary>
		private void showHiddenFoldersMenuItem_Click (object sender, RoutedEventArgs e)
		{
			foreach (PVMediaItemM item in m_hiddenFolders)
			{
				HiddenServerItems.Remove (item.UniqueID, _currentServer.UniqueId, _appController.CurrentMediaType);
			}
			m_hiddenFolders.Clear ();

			PVMediaItemM currentBeforeShowAll = null;
            ListBox lb = null;
            if (folderTreeListBox.SelectedItem != null)
            {
                lb = folderTreeListBox;
            }
            else if (smartlistsListBox.SelectedItem != null)
            {
                lb = smartlistsListBox;
            }
            else if (userPlaylistsListBox.SelectedItem != null)
            {
                lb = userPlaylistsListBox;
            }
            if (lb != null)
            {
                currentBeforeShowAll = lb.SelectedItem as PVMediaItemM;
            }
			m_disableAutoSelect = true;
			// LoadFolders and LoadPlaylists each refill their own part of m_hiddenFolders.
			// Auto-select is held off until both lists are rebuilt.
			LoadFolders (_appController.CurrentMediaTypeContainer.ContainerChildren);
			LoadPlaylists ();
            m_disableAutoSelect = false;
			AutoSelectTreeItem();
			if(null != lb)
            {
                foreach (PVMediaItemM item in lb.Items)
				{
					if (item.UniqueID == currentBeforeShowAll.UniqueID)
					{
                        lb.SelectedItem = item;
						break;
					}
				}
            }
        }

		/// <summary>
		/// Only a container selected in the folder list can be added to favorites from this menu.
		/// </summary>
		private void addToFavoritesMenuItem_Click(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = e.Source as MenuItem;
			if (menuItem != null)
			{
				PVMediaItemContainerM container = folderTreeListBox.SelectedItem as PVMediaItemContainerM;
				if (container != null)
				{
					AddItemToFavorites (container);
				}
			}
		}

		private void favoritesListBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			if (m_ignoreSelectedItemChange)
				return;

			int selectedIndex = -1;
			// attempt to get the index (if it was valid before) of the source item, so we can set it later if the source server is offline
			if(e.RemovedItems.Count > 0)
			{
				XmlNode oldItem = e.RemovedItems[0] as XmlNode;
				if(null != oldItem)
				{
					DependencyObject container = favoritesListBox.ItemContainerGenerator.ContainerFromItem(oldItem);
					if(null != container)
						selectedIndex = favoritesListBox.ItemContainerGenerator.IndexFromContainer (container);
				}
			}
			// if there is a selected item, make sure it is on the current server
			XmlNode node = favoritesListBox.SelectedItem as XmlNode;
			if(null == node)
				return;

			string uniqueId = node.SelectSingleNode ("UniqueID").InnerText;
			string serverId = node.SelectSingleNode ("ServerID").InnerText;
			string mediaTypeString = node.SelectSingleNode ("MediaType").InnerText;
			string itemName = node.SelectSingleNode ("Name").InnerText;

			PVMediaServerM favoriteServer = GetServerById (serverId);
			// The server is gone: restore the old selection quietly, then offer to delete the
			// favorite. clickedIndex keeps the clicked row, since SelectedIndex changes before the
			// dialog. ShowDialog returns bool?, so only an explicit true deletes.
			if (null == favoriteServer)
			{
				// let's see if we want to delete the favorite
				int clickedIndex = favoritesListBox.SelectedIndex;
				m_ignoreSelectedItemChange = true;
				favoritesListBox.SelectedIndex = selectedIndex;
				m_ignoreSelectedItemChange = false;
				SimpleDialog dlg = new SimpleDialog ();
				dlg.Title = Themes.ApplicationThemes.ProgramTitle;
				dlg.label.Text = string.Format (UIStrings.ItemServerOfflineMessage, itemName);
				dlg.button1.Content = UIStrings.MenuItemDeleteItem;
				dlg.button2.Content = UIStrings.OK;
				var deleteThisFavorite = dlg.ShowDialog ();
				if (deleteThisFavorite == true)
				{
					RemoveFavoriteAt (clickedIndex);
				}
				return;
			}
			// A favorite from another server needs confirmation; declining puts the previous row
			// back without re-entering this handler.
			if (favoriteServer != _appController.CurrentServer)
			{
				if (MessageBox.Show (UIStrings.ServerChangeConfirm, UIStrings.Confirmation, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				{
					_appController.CurrentServer = favoriteServer;
				} else {
					m_ignoreSelectedItemChange = true;
					favoritesListBox.SelectedIndex = selectedIndex;
					m_ignoreSelectedItemChange = false;
					return;
				}
			}
			// Changing the controller's media type reloads the lists; selection changes caused by
			// that are ignored here.
			m_ignoreSelectedItemChange = true;
			// make sure we have the correct display category setup based on the type of favorite
			switch (mediaTypeString)
			{
				case "MUSIC":
                    _appController.CurrentMediaType = MEDIA_ITEM_M_TYPE.MUSIC;
					break;
				case "PHOTO":
                    _appController.CurrentMediaType = MEDIA_ITEM_M_TYPE.PHOTO;
					break;
				case "VIDEO":
                    _appController.CurrentMediaType = MEDIA_ITEM_M_TYPE.VIDEO;
					break;
			}
			m_ignoreSelectedItemChange = false;
			DeselectOtherListBoxes(favoritesListBox);
			// May be null until the favorite has been resolved; HandleLoadedFavorite fills it in
			// when the item arrives.
			SelectedItem = GetLoadedFavoriteById(uniqueId);
		}

		/// <summary>
		/// Picking a smart playlist clears the other lists, forgets any remembered folder and user
		/// playlist, records the media type and marks the panel as the active view.
		/// </summary>
		private void smartlistsListBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			if (m_ignoreSelectedItemChange)
				return;

			DeselectOtherListBoxes(smartlistsListBox);
			SelectedItem = smartlistsListBox.SelectedItem;
			if (SelectedItem != null)
			{
				_prevUserPlaylist = null;
				_prevFolderType = _appController.CurrentMediaType;
				// since we are switching from a foldr to a playlist, we aren't in the non_folder view any longer
				//      therefore, null out the _prevfolder so we don't -try and find/use it again
				_prevFolder = null;
				m_folderViewVisible = true;
			}
		}

		private void userPlaylistsListBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			if (m_ignoreSelectedItemChange)
				return;

			DeselectOtherListBoxes(userPlaylistsListBox);
			SelectedItem = userPlaylistsListBox.SelectedItem;
			if (SelectedItem != null)
			{
				// The user playlist is remembered so AutoSelectTreeItem can find it again by name
				// after the playlists reload.
				_prevUserPlaylist = SelectedItem as PVMediaItemContainerM;
				_prevFolderType = _appController.CurrentMediaType;
				_prevFolder = null;
				m_folderViewVisible = true;
			}
		}

		private void userPlaylistsExpander_Collapsed(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Expanding the folder list re-publishes the folder selection when it differs from the
		/// controller's CurrentItem: setting SelectedItem to null and back raises two change
		/// notifications so listeners act on it again. With nothing selected, auto-selection is
		/// forced even outside the folder view.
		/// </summary>
		private void folderTreeExpander_Expanded(object sender, RoutedEventArgs e)
		{
			m_folderViewVisible = true;
		    if (SelectedItem != null &&
		        SelectedItem == folderTreeListBox.SelectedItem &&
		        SelectedItem != _appController.CurrentItem)
		    {
		        object selection = SelectedItem;
		        SelectedItem = null;
		        SelectedItem = selection;
            }
		    else if (SelectedItem == null)
		    {
		        AutoSelectTreeItem(true);
            }
		}

        private void deleteFavoriteItem_Click(object sender, RoutedEventArgs e)
        {
			RemoveFavoriteAt (favoritesListBox.SelectedIndex);
		}

		/// <summary>
		/// Starts an in-place rename of the selected user playlist; the row's template root is
		/// expected to hold the static text at child 1 and an editable TextBox at child 2. The box
		/// is shown with the current name, and the session ends on focus loss, Return or Escape.
		/// </summary>
		private void renameUserPlaylistItem_Click (object sender, RoutedEventArgs e)
		{
			ListBoxItem playlistItem = userPlaylistsListBox.ContainerFromElement (userPlaylistsListBox.ItemContainerGenerator.ContainerFromIndex (userPlaylistsListBox.SelectedIndex)) as ListBoxItem;
			if (playlistItem != null)
			{
				Visual itemGrid = (Visual)VisualTreeHelper.GetChild (playlistItem, 0);
				if (itemGrid != null)
				{
					_playlistStaticTextBox = VisualTreeHelper.GetChild (itemGrid, 1) as TextBlock;
					_playlistEditableTextBox = VisualTreeHelper.GetChild (itemGrid, 2) as TextBox;

					if (_playlistEditableTextBox != null)
					{
						_playlistEditableTextBox.Text = (userPlaylistsListBox.SelectedItem as PVMediaItemPlaylistM).Name;
						_playlistEditableTextBox.Visibility = Visibility.Visible;
						_playlistEditableTextBox.TextChanged += editableUserPlaylistTextBox_TextChanged;
						_playlistEditableTextBox.PreviewKeyUp += editableUserPlaylistTextBox_PreviewKeyUp;
						_playlistEditableTextBox.LostFocus += editableUserPlaylistTextBox_LostFocus;
						_playlistEditableTextBox.Focus ();
					}
				}
			}
		}

		private void editableUserPlaylistTextBox_LostFocus (object sender, RoutedEventArgs e)
		{
			PlaylistRenameSessionEnded ();
		}

		private void editableUserPlaylistTextBox_TextChanged (object sender, RoutedEventArgs e)
		{
		}

		private void editableUserPlaylistTextBox_PreviewKeyUp (object sender, KeyEventArgs e)
		{
			// Every key-up in the box is marked handled; Return and Escape both end the session
			// through PlaylistRenameSessionEnded.
			e.Handled = true;

			switch (e.Key)
			{
				case Key.Return:
					{
						PlaylistRenameSessionEnded ();
						break;
					}
				case Key.Escape:
					{
						PlaylistRenameSessionEnded ();
						break;
					}
			}
		}

		/// <summary>
		/// Handlers are removed before the box is collapsed, so a focus loss from collapsing
		/// doesn't run this again. The playlist comes from the box's Tag. A trimmed, non-empty name
		/// that differs is saved and the server flagged for a forced refresh; otherwise the old
		/// name is put back in the box.
		/// </summary>
		private void PlaylistRenameSessionEnded ()
		{
			_playlistEditableTextBox.TextChanged -= editableUserPlaylistTextBox_TextChanged;
			_playlistEditableTextBox.PreviewKeyUp -= editableUserPlaylistTextBox_PreviewKeyUp;
			_playlistEditableTextBox.LostFocus -= editableUserPlaylistTextBox_LostFocus;
			_playlistEditableTextBox.Visibility = Visibility.Collapsed;

			PVMediaItemPlaylistM userPlaylist = _playlistEditableTextBox.Tag as PVMediaItemPlaylistM;

			string oldName = userPlaylist.Name;
			string newName = _playlistEditableTextBox.Text.Trim ();

			bool nameChanged = false;

			if (newName != "" && newName != userPlaylist.Name)
				nameChanged = true;

			if (nameChanged)
			{
				userPlaylist.Name = newName;
				userPlaylist.Save ();
				_appController.CurrentServer.SetForceRefreshServer(true);

				_playlistStaticTextBox.Text = _playlistEditableTextBox.Text = newName;
			}
			else
			{
				_playlistEditableTextBox.Text = oldName;
			}
			_playlistStaticTextBox = null;
			_playlistEditableTextBox = null;
		}

		/// <summary>
		/// Read-only playlists are left alone; otherwise the playlist leaves the list and is
		/// deleted on its server.
		/// </summary>
		private void deleteUserPlaylistItem_Click (object sender, RoutedEventArgs e)
		{
			PVMediaItemPlaylistM playlist = userPlaylistsListBox.SelectedItem as PVMediaItemPlaylistM;

			if (playlist != null && !playlist.IsReadOnly)
			{
				UserPlaylistsList.Remove (playlist);
				playlist.ParentServer.DeletePlaylist (playlist, _appController.CurrentMediaType);
			}
		}

		private void hideSmartPlaylistMenuItem_Click(object sender, RoutedEventArgs e)
		{
			HideSelectedPlaylist (smartlistsListBox, SmartlistsList);
		}

		private void hideUserPlaylistMenuItem_Click(object sender, RoutedEventArgs e)
		{
			HideSelectedPlaylist (userPlaylistsListBox, UserPlaylistsList);
		}

		/// <summary>
		/// Shared by smart and user playlists: removes the selected playlist from its list, records
		/// it as hidden, then reselects the same index, the last row, or falls back to
		/// auto-selection, as hideFolderMenuItem_Click does for folders.
		/// </summary>
		private void HideSelectedPlaylist (ListBox lb, PVMediaItemListM itemList)
		{
			PVMediaItemPlaylistM playlist = lb.SelectedItem as PVMediaItemPlaylistM;

			if (playlist != null)
            {
				int selectedIndex = lb.SelectedIndex;
                itemList.Remove(playlist); 

				HiddenServerItems.Add (playlist.UniqueID, _currentServer.UniqueId, _appController.CurrentMediaType);
				m_hiddenFolders.Add (playlist);

				// select another one
				if (selectedIndex < lb.Items.Count)
				{
					lb.SelectedIndex = selectedIndex;
				}
				else if (lb.Items.Count > 0)
				{
					lb.SelectedIndex = lb.Items.Count - 1;
				}
				else
				{
					AutoSelectTreeItem();
				}
            }
        }

		/// <summary>
		/// Delete removes the selected playlist through the menu handler, which ignores its
		/// arguments; every key-up is marked handled.
		/// </summary>
		private void userPlaylistsListBox_KeyUp (object sender, KeyEventArgs e)
		{
			e.Handled = true;

			switch(e.Key)
			{
				case Key.Delete:
					deleteUserPlaylistItem_Click (null, null);
					break;
			}
		}

		/// <summary>
		/// Plays the resolved favorite: refused with a message when the current renderer can't play
		/// the current media type, otherwise the renderer's queue is replaced by this item.
		/// </summary>
		private void favoritesPlayOnSelectedDevice_Click (object sender, RoutedEventArgs e)
		{
            if (_appController.CurrentRenderer != null && !_appController.CurrentRenderer.IsMediaTypeSupported(_appController.CurrentMediaType))
            {
                MessageBox.Show(UIStrings.CannotPlayItem, Themes.ApplicationThemes.ProgramTitle);
                return;
            }

            PVMediaItemM item = SelectedItem as PVMediaItemM;

			if (item != null && _appController.CurrentRenderer != null)
			{
				_appController.CurrentRenderer.ClearQueue ();
				_appController.CurrentRenderer.AddItemToQueue (item, -1, true);
			}
		}

        /// <summary>
        /// Same renderer check as for favorites, after which the selected user playlist replaces
        /// the renderer's queue.
        /// </summary>
        private void userPlaylistPlayOnSelectedDevice_Click(object sender, RoutedEventArgs e)
		{
			if (_appController.CurrentRenderer != null && !_appController.CurrentRenderer.IsMediaTypeSupported(_appController.CurrentMediaType))
            {
                MessageBox.Show(UIStrings.CannotPlayItem, Themes.ApplicationThemes.ProgramTitle);
                return;
            }

            PVMediaItemPlaylistM playlist = userPlaylistsListBox.SelectedItem as PVMediaItemPlaylistM;

			if (playlist != null && _appController.CurrentRenderer != null)
			{
				_appController.CurrentRenderer.ClearQueue ();
				_appController.CurrentRenderer.AddItemToQueue (playlist, -1, true);
			}
		}

		private void smartPlaylistPlayOnSelectedDevice_Click(object sender, RoutedEventArgs e)
		{
			if (_appController.CurrentRenderer != null && !_appController.CurrentRenderer.IsMediaTypeSupported(_appController.CurrentMediaType))
            {
                MessageBox.Show(UIStrings.CannotPlayItem, Themes.ApplicationThemes.ProgramTitle);
                return;
            }

            PVMediaItemPlaylistM playlist = smartlistsListBox.SelectedItem as PVMediaItemPlaylistM;			

			if (playlist != null && _appController.CurrentRenderer != null)
			{
				_appController.CurrentRenderer.ClearQueue ();
				_appController.CurrentRenderer.AddItemToQueue (playlist, -1, true);
			}
		}
		#endregion

		#region Drag & Drop Methods

		private void newPlaylistDropTarget_DragEnter( object sender, DragEventArgs e )
		{
			NewPlaylist_GetDropInfo(e);
			e.Handled = true;
		}

		private void newPlaylistDropTarget_DragOver( object sender, DragEventArgs e )
		{
			NewPlaylist_GetDropInfo(e);
			e.Handled = true;
		}

		private void newPlaylistDropTarget_DragLeave( object sender, DragEventArgs e )
		{
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}

		/// <summary>
		/// A drop on the new-playlist target always creates a new playlist from the dragged items.
		/// </summary>
		private void newPlaylistDropTarget_Drop( object sender, DragEventArgs e )
		{
			if (UserPlaylists_CanDraggedDataBeDropped (e) && e.Data.GetDataPresent ("PVMediaItemList"))
			{
				PVMediaItemListM mediaItems = e.Data.GetData ("PVMediaItemList") as PVMediaItemListM;
				CreateNewPlaylist (mediaItems);
			}
		}

		/// <summary>
		/// The expander itself refuses drops; hovering media items over it only expands it, so the
		/// list box inside can take the drop.
		/// </summary>
		private void userPlaylistsExpander_DragEnter(object sender, DragEventArgs e)
		{
			e.Effects = DragDropEffects.None;

            PVMediaItemListM mediaItems = e.Data.GetData("PVMediaItemList") as PVMediaItemListM;
			if (null != mediaItems)
			{
				userPlaylistsExpander.IsExpanded = true;
			}
			e.Handled = true;
		}
		
		private void userPlaylistsExpander_DragLeave(object sender, DragEventArgs e)
		{
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}
		
		private void userPlaylistsExpander_DragOver(object sender, DragEventArgs e)
		{
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}
		
		private void userPlaylistsExpander_Drop(object sender, DragEventArgs e)
		{
			e.Handled = true;
		}

		/// <summary>
		/// Starts dragging the selected user playlists once the pointer, held down with the list
		/// captured, has moved past the system drag distance from the press point.
		/// </summary>
		private void userPlaylistsExpander_PreviewMouseMove (object sender, MouseEventArgs e)
		{
			if ( !userPlaylistsListBox.IsMouseCaptured )
				return;

			e.Handled = true;
			// Get the current mouse position
			Point mousePos = e.GetPosition( null );
			Vector diff = _dragStartPoint - mousePos;

			if ( e.LeftButton == MouseButtonState.Pressed )
			{
				// Test to ensure the mouse was actually moved enough to drag
				if ( Math.Abs( diff.X ) > SystemParameters.MinimumHorizontalDragDistance ||
					Math.Abs( diff.Y ) > SystemParameters.MinimumVerticalDragDistance )
				{
					// If we haven't started dragging yet do so
					if ( userPlaylistsListBox.SelectedItems.Count > 0 )
					{
						InitializeDragAndDrop( userPlaylistsListBox.SelectedItems, userPlaylistsListBox );
					}
				}
			}
		}

		private void userPlaylistsListBox_PreviewDragEnter( object sender, DragEventArgs e )
		{
			UserPlaylists_GetDropInfo(e);
			e.Handled = true;
		}

		private void userPlaylistsListBox_PreviewDragOver( object sender, DragEventArgs e )
		{
			UserPlaylists_GetDropInfo(e);
			e.Handled = true;
		}
		
		/// <summary>
		/// Leaving the list clears the target playlist, so a drop is no longer tied to the last row
		/// passed over.
		/// </summary>
		private void userPlaylistsListBox_PreviewDragLeave( object sender, DragEventArgs e )
		{
			_targetUserPlaylist = null;
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}
		
		/// <summary>
		/// Drops extend the playlist under the pointer, or create a new one over empty space. From
		/// a dropped container only its direct non-container children are added, and the target is
		/// saved once at the end.
		/// </summary>
		private void userPlaylistsListBox_PreviewDrop( object sender, DragEventArgs e )
		{
            if (UserPlaylists_CanDraggedDataBeDropped(e))
            {
                PVMediaItemListM mediaItems = e.Data.GetData("PVMediaItemList") as PVMediaItemListM;
                if (null == _targetUserPlaylist)
                {
                    CreateNewPlaylist(mediaItems);
                }
                else
                {
                    foreach (PVMediaItemM item in mediaItems)
                    {
                        if (item.IsContainer)
                        {
                            foreach (PVMediaItemM childItem in (item as PVMediaItemContainerM).NonContainerChildren)
                                if (!childItem.IsContainer)
                                    _targetUserPlaylist.Add(childItem);
                        }
                        else
                        {
                            _targetUserPlaylist.Add(item);
                        }
                    }
                    _targetUserPlaylist.Save();
                }
            }
            e.Handled = true;
		}

		/// <summary>
		/// While a favorite is being dragged the expander refuses the drop, so reordering happens
		/// only on the list box; other media drags expand the favorites list.
		/// </summary>
		private void favoritesExpander_DragEnter(object sender, DragEventArgs e)
		{
			if (_draggingFavorite)
			{
				e.Effects = DragDropEffects.None;
			}
			else
			{
				Favorites_GetDropInfo (e);
				if (e.Effects != DragDropEffects.None)
				{
					favoritesExpander.IsExpanded = true;
				}
			}
			e.Handled = true;
		}

		private void favoritesExpander_DragLeave(object sender, DragEventArgs e)
		{
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}

		private void favoritesExpander_DragOver(object sender, DragEventArgs e)
		{
			if (_draggingFavorite)
			{
				e.Effects = DragDropEffects.None;
			}
			else
			{
				Favorites_GetDropInfo (e);
			}
			e.Handled = true;
		}

		private void favoritesExpander_Drop(object sender, DragEventArgs e)
		{
			favoritesListBox_Drop (sender, e);
		}

		/// <summary>
		/// Starts a favorite drag from the selected rows after the pointer moves past the system
		/// drag distance, as for user playlists.
		/// </summary>
		private void favoritesExpander_PreviewMouseMove (object sender, MouseEventArgs e)
		{
			if ( !favoritesListBox.IsMouseCaptured )
				return;

			e.Handled = true;
			// Get the current mouse position
			Point mousePos = e.GetPosition( null );
			Vector diff = _dragStartPoint - mousePos;

			if ( e.LeftButton == MouseButtonState.Pressed )
			{
				// Test to ensure the mouse was actually moved enough to drag
				if ( Math.Abs( diff.X ) > SystemParameters.MinimumHorizontalDragDistance ||
					Math.Abs( diff.Y ) > SystemParameters.MinimumVerticalDragDistance )
				{
					// If we haven't started dragging yet do so
					if ( favoritesListBox.SelectedItems.Count > 0 )
					{
						InitializeFavoritesDragAndDrop( favoritesListBox.SelectedItems, favoritesListBox );
					}
				}
			}
		}

		/// <summary>
		/// Press point used by both drag-start checks.
		/// </summary>
		private void listView_PreviewMouseLeftButtonDown( object sender, MouseButtonEventArgs e )
		{
			// Remember the current mouse position
			_dragStartPoint = e.GetPosition( null );
		}

		/// <summary>
		/// Over a favorite row during a reorder an adorner is added to show the insertion side;
		/// DragOver updates it and DragLeave or Drop removes it.
		/// </summary>
		private void favoritesListBox_DragEnter(object sender, DragEventArgs e)
		{
			Favorites_GetDropInfo (e);

			if (null != _dragTargetItem)
			{
				AdornerLayer layer = AdornerLayer.GetAdornerLayer (_dragTargetItem);

				if (layer != null)
				{
					_adorner = new ListBoxItemDropAdorner (_dragTargetItem);

					layer.Add (_adorner);
				}
			}
			e.Handled = true;
		}

		private void favoritesListBox_DragOver(object sender, DragEventArgs e)
		{
			Favorites_GetDropInfo (e);
			if (null != _adorner)
			{
				_adorner.IsInFirstHalf = _isInFirstHalfOfItem;
				_adorner.InvalidateVisual ();
			}
			e.Handled = true;
		}

		private void favoritesListBox_DragLeave(object sender, DragEventArgs e)
		{
			RemoveAdorner ();
			e.Handled = true;
		}

		/// <summary>
		/// A reorder moves the selected row to _dropIndex. Otherwise every dropped item must be a
		/// container; a single non-container cancels the whole drop with a message before anything
		/// is added.
		/// </summary>
		private void favoritesListBox_Drop(object sender, DragEventArgs e)
		{
			RemoveAdorner ();
			if (Favorites_CanDraggedDataBeDropped (e))
			{
				PVMediaItemListM mediaItems = e.Data.GetData ("PVMediaItemList") as PVMediaItemListM;
				if (_draggingFavorite)
				{
					int fromIndex = favoritesListBox.SelectedIndex;
					MoveFavorite (fromIndex, _dropIndex);
				}
				else
				{
					// check for invalid types
					foreach (PVMediaItemM mediaItem in mediaItems)
					{
						if (!mediaItem.IsContainer)
                        {
							MessageBox.Show (UIStrings.NonContainersCannotBeFavorites, Themes.ApplicationThemes.ProgramTitle);
							e.Handled = true;
							return;
						}
					}
                    foreach (PVMediaItemContainerM container in mediaItems)
                    {
                        AddFavorite (container, _appController.CurrentMediaType);	
                    }
				}
			}
			e.Handled = true;
		}

		/// <summary>
		/// The adorner layer is looked up from the current drag target item.
		/// </summary>
		private void RemoveAdorner()
		{
			if (null != _adorner)
			{
				AdornerLayer layer = AdornerLayer.GetAdornerLayer (_dragTargetItem);

				if (layer != null)
				{
					layer.Remove (_adorner);
				}
				_adorner = null;
			}
		}

		/// <summary>
		/// Copies the selected items into a PVMediaItemList data object and runs the drag, with
		/// allowed effects depending on the source list. DoDragDrop blocks until the drag ends, so
		/// the internal-drag flags set here stay true for exactly its duration.
		/// </summary>
		private void InitializeDragAndDrop (System.Collections.IList iList, FrameworkElement source)
		{
			// create a List<PVMediaItemM> to hold the currently selected items
            PVMediaItemListM mediaItems = new PVMediaItemListM();
			// now copy into it the currently selected items
			foreach ( PVMediaItemM item in iList )
			{
				mediaItems.Add( item );
			}

			DataObject obj = new DataObject( "PVMediaItemList", mediaItems );

			DragDropEffects effects = DragDropEffects.None;

			if (source == userPlaylistsListBox)
			{
				_draggingUserPlaylist = true;
				effects = DragDropEffects.Copy;
			}
			else if (source == smartlistsListBox)
			{
				effects = DragDropEffects.Copy;
			}

			// if the source is our playlist control,
			// handle a move by removing the item.
			if (source == favoritesListBox)
			{
				_draggingFavorite = true;
				effects = DragDropEffects.Copy | DragDropEffects.Move;
			}
			DragDrop.DoDragDrop( source, obj, effects );
			_draggingUserPlaylist = false;
			_draggingFavorite = false;
		}

		/// <summary>
		/// Favorite drags carry the selected XmlNodes under their own format and, when the resolved
		/// favorite is a media item, also a one-item PVMediaItemList, so user-playlist targets can
		/// accept it too.
		/// </summary>
		private void InitializeFavoritesDragAndDrop( System.Collections.IList iList, FrameworkElement source )
		{
			// create a List<PVMediaItemM> to hold the currently selected items
			List<XmlNode> mediaItems = new List<XmlNode>();
			// now copy into it the currently selected items
			foreach ( XmlNode item in iList )
			{
				mediaItems.Add( item );
			}

			DataObject obj = new DataObject( "FavoritesDataPresentList", mediaItems );

			DragDropEffects effects = DragDropEffects.Copy | DragDropEffects.Move;

			PVMediaItemM selectedItem = SelectedItem as PVMediaItemM;
			if ( selectedItem != null )
			{
				PVMediaItemListM itemList = new PVMediaItemListM ();
				itemList.Add( selectedItem );
				obj.SetData( "PVMediaItemList", itemList );
			}

			_draggingFavorite = true;
			DragDrop.DoDragDrop( source, obj, effects );
			_draggingFavorite = false;
		}

		/// <summary>
		/// For a reorder with at least two rows, finds the row under the pointer and the insertion
		/// index: that row's index, plus one in its lower half. Example: the lower half of row 2
		/// gives 3. Below the rows the last row is the target and the index equals the row count.
		/// Foreign media drags get Copy with index 0, and unrecognised data gets None.
		/// </summary>
		private void Favorites_GetDropInfo( DragEventArgs e )
		{
			int itemCount = favoritesListBox.Items.Count;
			if ( Favorites_CanDraggedDataBeDropped( e ) )
			{
				if ( _draggingFavorite )
				{
					if ( itemCount > 1 )
					{
						_dragTargetItem = favoritesListBox.ContainerFromElement( e.OriginalSource as DependencyObject ) as ListBoxItem;

						if ( _dragTargetItem != null )
						{
							Point positionInItem = e.GetPosition( _dragTargetItem );
							_isInFirstHalfOfItem = (positionInItem.Y < _dragTargetItem.ActualHeight / 2);
							_dropIndex = favoritesListBox.ItemContainerGenerator.IndexFromContainer( _dragTargetItem );
							if ( false == _isInFirstHalfOfItem )
							{
								++_dropIndex;
							}
						}
						else
						{
							// must be dragging over the bottom of the list (not technically over the listbox)
							//  so pretend it is over the last item in the list!
							_dragTargetItem = (favoritesListBox.ItemContainerGenerator.ContainerFromIndex( itemCount - 1 ) as ListBoxItem);
							_isInFirstHalfOfItem = false;
							_dropIndex = itemCount;
						}
						e.Effects = DragDropEffects.Move;
					}
					else
					{
						// nothing to move if there is only 1 item
						_dragTargetItem = null;
						_dropIndex = 0;
					}
				}
				else
				{
					_dragTargetItem = null;
					_dropIndex = 0;
					e.Effects = DragDropEffects.Copy;
				}
			}
			else
			{
				e.Effects = DragDropEffects.None;
			}
		}

		/// <summary>
		/// Any internal favorite drag is accepted; other drags need a non-null PVMediaItemList.
		/// </summary>
		private bool Favorites_CanDraggedDataBeDropped( DragEventArgs e )
		{
            if (_draggingFavorite)
                return true;

            bool retVal = false;

			// this code needs fancied up to handle all datatypes...currently built for just PVMediaItem types
			if ( e.Data.GetDataPresent( "PVMediaItemList" ) )
			{
				PVMediaItemListM mediaItems = e.Data.GetData( "PVMediaItemList" ) as PVMediaItemListM;
				if(null != mediaItems)
				{
					retVal = true;
				}
			}
			return retVal;
		}

		private void NewPlaylist_GetDropInfo(DragEventArgs e)
		{
			if (UserPlaylists_CanDraggedDataBeDropped (e))
			{
				e.Effects = DragDropEffects.Copy;
			}
			else
			{
				e.Effects = DragDropEffects.None;
			}
		}

		/// <summary>
		/// Resets the target before the check, because UserPlaylists_CanDraggedDataBeDropped
		/// rejects drops while the target playlist is empty. Over a row, that row's playlist
		/// becomes the target and an empty one turns the effect to None; off the rows the target
		/// stays null with Copy, so a drop creates a new playlist.
		/// </summary>
		private void UserPlaylists_GetDropInfo(DragEventArgs e)
		{
			int itemCount = userPlaylistsListBox.Items.Count;
			_targetUserPlaylist = null;
			if (UserPlaylists_CanDraggedDataBeDropped (e))
			{
				e.Effects = DragDropEffects.Copy;
				if (itemCount > 0)
				{
					ListBoxItem testItem = userPlaylistsListBox.ContainerFromElement( e.OriginalSource as DependencyObject ) as ListBoxItem;
					if (null != testItem)
					{
						int targetIndex = userPlaylistsListBox.ItemContainerGenerator.IndexFromContainer (testItem);
						_targetUserPlaylist = UserPlaylistsList [targetIndex] as PVMediaItemPlaylistM;
						if (_targetUserPlaylist.NumChildren <= 0)
							e.Effects = DragDropEffects.None;
					}
					else
					{
						// we aren't dragging over a viable item...
						_targetUserPlaylist = null;
						return;
					}
				}
			}	// end of can drop data
			else
			{
				e.Effects = DragDropEffects.None;
			}
		}

		/// <summary>
		/// False while dragging from the user playlist list itself. Otherwise it needs a
		/// PVMediaItemList with at least one item, since the loop sets the result on its first
		/// element either way.
		/// </summary>
		private bool UserPlaylists_CanDraggedDataBeDropped(DragEventArgs e)
		{
			// don't allow copies within this listbox
			if (_draggingUserPlaylist)
				return false;

			bool retVal = false;

			if (null == _targetUserPlaylist || _targetUserPlaylist.NumChildren > 0)
			{
				// this code needs fancied up to handle all datatypes...currently built for
				// PVMediaItemList including PVMediaItemM types 
				if (e.Data.GetDataPresent ("PVMediaItemList"))
				{
					PVMediaItemListM mediaItems = e.Data.GetData ("PVMediaItemList") as PVMediaItemListM;
					if (null != mediaItems)
					{
						bool atLeastOne = false;
						foreach (PVMediaItemM item in mediaItems)
						{
							if (item.IsContainer && (item as PVMediaItemContainerM).NonContainerChildren.Count > 0)
							{
								atLeastOne = true;
								break;
							}
							else
							{
								atLeastOne = true;
								break;
							}
						}
						retVal = atLeastOne;
					}
				}
			}
			return retVal;
		}


		/// <summary>
		/// Keeps the four lists mutually exclusive: every list except lb loses its selection, with
		/// handler reactions suppressed meanwhile.
		/// </summary>
		private void DeselectOtherListBoxes(ListBox lb)
		{
			// ask to be left alone since we are deselecting which may trigger our changed event
			m_ignoreSelectedItemChange = true;

			if (lb != folderTreeListBox)
				folderTreeListBox.SelectedIndex = -1;
			if (lb != favoritesListBox)
				favoritesListBox.SelectedIndex = -1;
			if (lb != smartlistsListBox)
				smartlistsListBox.SelectedIndex = -1;
			if (lb != userPlaylistsListBox)
				userPlaylistsListBox.SelectedIndex = -1;

			m_ignoreSelectedItemChange = false;
		}
        #endregion

        #region Mouse Events

        /// <summary>
        /// Wheel input over an inner list scrolls the outer viewer; a delta of 120 lowers the
        /// offset by 120, moving the view up.
        /// </summary>
        private void listbox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            outsideScrollViewer.ScrollToVerticalOffset(outsideScrollViewer.VerticalOffset - e.Delta);
        }
		#endregion

		#region Favorites
		/// <summary>
		/// Appends a new favorite at the end of the root and writes the file; returns the element,
		/// or null when the item can't be turned into one.
		/// </summary>
		public XmlNode AddFavorite( object item, MEDIA_ITEM_M_TYPE type )
		{
			XmlNode node = CreateFavoriteXmlElement( item, type );
			if(null != node)
			{
				// insert node into xml favorites file
				m_favoritesXmlDoc.DocumentElement.AppendChild(node);
				SaveFavoritesXmlFile ();
			}
			return node;
		}

		/// <summary>
		/// Inserts before the node at index, or appends when index is past the last node. Example:
		/// with three favorites, index 1 inserts before the second and index 5 appends.
		/// </summary>
		public XmlNode AddFavoriteAt(object item, MEDIA_ITEM_M_TYPE type, int index)
		{
			int count = m_favoritesXmlDoc.DocumentElement.ChildNodes.Count;

			XmlNode newNode = null;

			if ( count == 0 || index > count - 1 )
			{
				newNode = AddFavorite( item, type );
			}
			else
			{
				newNode = CreateFavoriteXmlElement( item, type );
				if (null != newNode)
				{
					// insert node into xml favorites file
					m_favoritesXmlDoc.DocumentElement.InsertBefore(newNode, m_favoritesXmlDoc.DocumentElement.ChildNodes[index]);
					SaveFavoritesXmlFile ();
				}
			}
			return newNode;
		}

		/// <summary>
		/// Moves the node at startIndex so it lands before the node at endIndex, where endIndex
		/// equal to the count means after the last. Out-of-range or equal indexes and moving the
		/// last node to the end do nothing. Example: count 3, start 0, end 3 removes the first node
		/// and inserts it after the former last one.
		/// </summary>
		public void MoveFavorite(int startIndex, int endIndex)
		{
			int count = m_favoritesXmlDoc.DocumentElement.ChildNodes.Count;
			// does it make sense to do anything?
			if ( startIndex != endIndex &&
				!(startIndex == count - 1 && endIndex == count) &&
				startIndex >= 0 &&
				startIndex < count &&
				endIndex >= 0 &&
				endIndex <= count )
			{
				XmlNode endNode = null;
				XmlNode startNode = m_favoritesXmlDoc.DocumentElement.ChildNodes [startIndex];
				if ( endIndex == count )
				{
					endNode = m_favoritesXmlDoc.DocumentElement.ChildNodes [count - 1];
				}
				else
				{
					endNode = m_favoritesXmlDoc.DocumentElement.ChildNodes [endIndex];
				}
				// The end node was picked before this removal, so it still names the intended
				// neighbour after RemoveFavoriteAt has shifted the indexes.
				RemoveFavoriteAt (startIndex);
				if ( endIndex < count )
				{
					m_favoritesXmlDoc.DocumentElement.InsertBefore( startNode, endNode );
				}
				else
				{
					m_favoritesXmlDoc.DocumentElement.InsertAfter( startNode, endNode );
				}
				SaveFavoritesXmlFile ();
			}
		}

		/// <summary>
		/// Removes either by media item, taking the first Item with a matching UniqueID, or by the
		/// node itself, saving after a removal.
		/// </summary>
		public void RemoveFavorite(object item)
		{
			if(item is PVMediaItemM)
			{
				PVMediaItemM mediaItem = item as PVMediaItemM;
				if (null != mediaItem)
				{
					XmlNode node = m_favoritesXmlDoc.DocumentElement.SelectSingleNode("descendant::Item[UniqueID=" + ToXPathLiteral (mediaItem.UniqueID) + "]");
					if(null != node)
					{
						m_favoritesXmlDoc.DocumentElement.RemoveChild (node);
						SaveFavoritesXmlFile ();
					}
				}
			} else if (item is XmlNode)
			{
				XmlNode node = item as XmlNode;
				if (null != node)
				{
					m_favoritesXmlDoc.DocumentElement.RemoveChild (node);
					SaveFavoritesXmlFile ();
				}
			}
		}

		/// <summary>
		/// count holds the last valid index, -1 for an empty root, so any index from 0 to count is
		/// accepted. Auto-selection runs afterwards for every call that passes the range check.
		/// </summary>
		public void RemoveFavoriteAt(int index)
		{
			int count = m_favoritesXmlDoc.DocumentElement.ChildNodes.Count-1;
			// no nodes so get out now
			if(-1 == count || index < 0 || index > count)
				return;
			XmlNode node = m_favoritesXmlDoc.DocumentElement.ChildNodes[index];
			if(null != node)
			{
				m_favoritesXmlDoc.DocumentElement.RemoveChild (node);
				SaveFavoritesXmlFile ();
			}
			AutoSelectTreeItem();
		}

		/// <summary>
		/// Discards the queued lookups and re-queues the favorites of every server currently
		/// listed.
		/// </summary>
		public void UpdateServerFavorites()
		{
			m_favoritesLoadQueue.Clear ();

			PVMediaServerListM serverList = PVControlPointM.GetInstance().GetServerList();
			if(null != serverList)
			{
				for(int serverIdx = 0; serverIdx < serverList.Count(); ++serverIdx)
				{
					PVMediaServerM server = serverList.GetServer(serverIdx);
					if(null != server)
					{
						QueueFavoritesForServer (server.UniqueId);
					}
				}
			}
		}

		/// <summary>
		/// Added servers get their favorites queued; removed servers have theirs marked IsLoaded
		/// False.
		/// </summary>
		private void serverList_CollectionChanged (object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
			{
				foreach (PVMediaServerM item in e.NewItems)
				{
					if (null != item)
					{
						QueueFavoritesForServer (item.UniqueId);
					}
				}
			} else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
			{
				foreach (PVMediaServerM item in e.OldItems)
				{
					if (null != item)
					{
						MarkFavoritesForServerAsUnloaded (item.UniqueId);
					}
				}
			}
		}

		/// <summary>
		/// Queues every Item whose ServerID equals serverId and starts a lookup if none is pending.
		/// </summary>
		private void QueueFavoritesForServer(string serverId)
		{
			XmlNodeList items = m_favoritesXmlDoc.DocumentElement.SelectNodes("descendant::Item[ServerID=" + ToXPathLiteral (serverId) + "]");
			foreach (XmlElement item in items)
			{
				m_favoritesLoadQueue.Enqueue (item);
			}
			LoadNextQueuedFavorite ();
		}

		private void MarkFavoritesForServerAsUnloaded (string serverId)
		{
			XmlNodeList items = m_favoritesXmlDoc.DocumentElement.SelectNodes("descendant::Item[ServerID=" + ToXPathLiteral (serverId) + "]");
            foreach (XmlElement item in items)
            {
                item.SetAttribute ("IsLoaded", "False");
            }
        }

        /// <summary>
        /// Issues at most one lookup at a time; the next starts from MEDIA_RESULT_ALL_AVAILABLE, or
        /// straight away when the dequeued favorite is already resolved. A favorite whose server
        /// isn't listed is taken off the queue without a request.
        /// </summary>
        private void LoadNextQueuedFavorite()
        {
			if (m_favoritesLoadQueue.Count == 0 || m_lastFavoriteRequestId != -1)
				return;
			XmlElement node = m_favoritesLoadQueue.Dequeue ();
			string serverId = node.SelectSingleNode ("ServerID").InnerText;
			if (IsServerAvailable (serverId))
				GetSingleFavorite (node.FirstChild.ParentNode);
		}

		/// <summary>
		/// A favorite already in m_loadedFavorites is only marked loaded, through the dispatcher,
		/// and the queue moves on. Otherwise the server is subscribed to and asked for the single
		/// item; the returned id is what the event handler matches against.
		/// </summary>
		private void GetSingleFavorite(XmlNode node)
		{
			if (null == node)
				return;
			string itemId = node.SelectSingleNode ("UniqueID").InnerText;
			string serverId = node.SelectSingleNode("ServerID").InnerText;

            foreach (PVMediaItemM mediaItem in m_loadedFavorites)
            {
                if (itemId == mediaItem.UniqueID)
                {
                    this.Dispatcher.BeginInvoke (new System.Windows.Forms.MethodInvoker(
												    delegate
													{
													    (node as XmlElement).SetAttribute ("IsLoaded", "True");
                                                    }));
                    LoadNextQueuedFavorite ();
                    return;
                }
            }

            PVMediaServerM server = GetServerById(serverId);
			if(null != server)
			{
				m_lastFavoriteRequestServer = server;
				m_lastFavoriteRequestServer.MediaServerEvent += currentServer_MediaServerEvent;
				m_lastFavoriteRequestId = m_lastFavoriteRequestServer.GetSingleItem (itemId, (uint)Int32.MaxValue);
			}
		}

		/// <summary>
		/// Linear search of the control point's server list by UniqueId; null when no server
		/// matches.
		/// </summary>
		private PVMediaServerM GetServerById(string serverId)
		{
			PVMediaServerListM serverList = PVControlPointM.GetInstance().GetServerList();
			for(int serverIdx = 0; serverIdx < serverList.Count(); ++serverIdx)
			{
				PVMediaServerM server = serverList.GetServer(serverIdx);
				if (serverId == server.UniqueId)
					return server;
			}
			return null;
		}

		/// <summary>
		/// Same search as GetServerById, reporting only whether a match exists.
		/// </summary>
		private bool IsServerAvailable(string serverId)
		{
			bool retval = false;
			PVMediaServerListM serverList = PVControlPointM.GetInstance().GetServerList();
			for(int serverIdx = 0; serverIdx < serverList.Count(); ++serverIdx)
			{
				PVMediaServerM server = serverList.GetServer(serverIdx);
				if (serverId == server.UniqueId)
				{
					retval = true;
					break;
				}
			}

			return retval;
		}

		private PVMediaItemM GetLoadedFavoriteById(string itemId)
		{
            PVMediaItemM retVal = null;
            foreach (PVMediaItemM item in m_loadedFavorites)
            {
                if (itemId == item.UniqueID)
                {
                    retVal = item;
                    break;
                }
            }
            return retVal;
        }

		/// <summary>
		/// Records a resolved favorite and, if nothing is selected yet while a favorite row is,
		/// selects the resolved item for that row. Every Item with the same UniqueID is then marked
		/// loaded.
		/// </summary>
		private void HandleLoadedFavorite(PVMediaItemM mediaItem)
		{
			if (!m_loadedFavorites.Contains (mediaItem))
			{
				m_loadedFavorites.Add (mediaItem);
				if (SelectedItem == null)
				{
					XmlNode node = favoritesListBox.SelectedItem as XmlNode;
					if (null != node)
					{
						string uniqueId = node.SelectSingleNode ("UniqueID").InnerText;
                        SelectedItem = GetLoadedFavoriteById(uniqueId);
					}
				}
			}
			XmlNodeList items = m_favoritesXmlDoc.DocumentElement.SelectNodes ("descendant::Item[UniqueID=" + ToXPathLiteral (mediaItem.UniqueID) + "]");
			foreach (XmlElement item in items)
			{
				item.SetAttribute ("IsLoaded", "True");
			}
			m_loadedFavorites.Add (mediaItem);
		}

		/// <summary>
		/// Quotes a string for an XPath predicate. Without apostrophes it is wrapped in single
		/// quotes, without double quotes in double quotes, and with both it is split into concat
		/// pieces. Example: a'b"c becomes concat('a',"'",'b"c').
		/// </summary>
		private static string ToXPathLiteral(string value)
		{
			if (null == value)
				return "''";
			if (value.IndexOf ('\'') < 0)
				return "'" + value + "'";
			if (value.IndexOf ('"') < 0)
				return "\"" + value + "\"";
			return "concat('" + value.Replace ("'", "',\"'\",'") + "')";
		}

		/// <summary>
		/// Builds an Item element with UniqueID, ServerID, MediaType (the enum name) and Name
		/// children, marked IsLoaded True, and queues it for lookup when its server is listed. An
		/// XmlElement passed in is returned unchanged; anything else yields null.
		/// </summary>
		private XmlElement CreateFavoriteXmlElement( object item, MEDIA_ITEM_M_TYPE type )
		{
			if(item is PVMediaItemM)
			{
				PVMediaItemM mediaItem = item as PVMediaItemM;
				if(null != mediaItem)
				{
					string serverId = mediaItem.ServerID;
					XmlElement itemNode = m_favoritesXmlDoc.CreateElement("Item");
					itemNode.SetAttribute ("IsLoaded", "True");
					XmlNode node = m_favoritesXmlDoc.CreateElement("UniqueID", null);
					node.InnerText = mediaItem.UniqueID;
					itemNode.AppendChild (node);
					node = m_favoritesXmlDoc.CreateElement("ServerID", null);
					node.InnerText = serverId;
					itemNode.AppendChild(node);
					node = m_favoritesXmlDoc.CreateElement("MediaType", null);
					node.InnerText = type.ToString ();
					itemNode.AppendChild (node);
					node = m_favoritesXmlDoc.CreateElement("Name", null);
					node.InnerText = mediaItem.Name;
					itemNode.AppendChild (node);

					if (IsServerAvailable (serverId))
                    {
                        m_favoritesLoadQueue.Enqueue (itemNode);
					    LoadNextQueuedFavorite ();
                    }
					return itemNode;
				}
			}
			return item as XmlElement;
		}

		/// <summary>
		/// The stored file is used only when its root carries a version attribute between
		/// m_favoritesMinVersion and m_favoritesMaxVersion (now 1..1). Otherwise favorites start
		/// from an empty root. A parse error, including a non-numeric version, is logged and
		/// favorites then start from an empty root too.
		/// </summary>
		private void LoadFavoritesXmlFile ()
		{
			// Empty default document: a Favorites root carrying the current version and no Item
			// children.
			string xmlFavoritesString = String.Format ("<?xml version=\"1.0\"?><{0} version=\"{1}\"></{0}>", "Favorites", m_favoritesCurrentVersion);

			if (File.Exists (m_favoritesFileName))
			{
				try
				{
					bool useExistingFile = false;

					m_favoritesXmlDoc.Load (m_favoritesFileName);
					XmlElement doc = m_favoritesXmlDoc.DocumentElement;
					XmlAttributeCollection attributes = doc.Attributes;
					if (null != attributes)
					{
						XmlNode versionAtt = attributes.GetNamedItem ("version");
						if (null != versionAtt)
						{
							int version = Int32.Parse (versionAtt.InnerText);
							if (version >= m_favoritesMinVersion && version <= m_favoritesMaxVersion)
							{
								useExistingFile = true;
							}
						}
					}
					if (!useExistingFile)
					{
						m_favoritesXmlDoc.LoadXml (xmlFavoritesString);
					}
				}
				catch (Exception e)
				{
					Console.WriteLine ("Favorites.LoadFavoritesXmlFile():: " + e.Message);
					m_favoritesXmlDoc.LoadXml (xmlFavoritesString);
				}
			}
			else	// set up the basics to be used
			{
				m_favoritesXmlDoc.LoadXml (xmlFavoritesString);
			}
		}

		/// <summary>
		/// Writes the whole document after creating the folder above the file; failures are logged
		/// and reported as false.
		/// </summary>
		private bool SaveFavoritesXmlFile ()
		{
			bool retVal = false;
			if (null != m_favoritesXmlDoc.DocumentElement)
			{
				try
				{
					// The directory is everything before the last backslash of the file path.
					string filePath = m_favoritesFileName.Substring( 0, m_favoritesFileName.LastIndexOf( '\\' ) );
					Directory.CreateDirectory( filePath );
					m_favoritesXmlDoc.Save (m_favoritesFileName);
					retVal = true;
				}
				catch (Exception e)
				{
					Console.WriteLine ("Favorites.SaveFavoritesXmlFile():: " + e.Message);
				}
			}
			return retVal;
		}

		private void CleanUpFavoritesXmlFile()
		{
			foreach (XmlElement element in m_favoritesXmlDoc.DocumentElement.ChildNodes)
			{
				element.SetAttribute ("IsLoaded", "False");
			}
			SaveFavoritesXmlFile ();
		}
		#endregion
	}
}
