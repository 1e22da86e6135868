using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ThreadingComponent;
using PVControlPointManagedLibrary;
using System.Collections;
using System.Collections.Generic;
using MediaManager.Themes;
using MediaManager.Views;
using MediaManager.Controls;
using MediaManager.Events;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MediaManager.Windows;
using MediaManager.Locale;
using System.Windows.Media;
using System.Globalization;
using System.Threading;
using System.IO;
using System.Reflection;
using MediaManager.Properties;
using System.Windows.Data;
using System.Runtime.InteropServices;
using Drawing = System.Drawing;
using Win = System.Windows.Forms;

namespace MediaManager
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : System.Windows.Window
	{
		[DllImport("user32.dll")]
		public static extern bool PostMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
		[DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
		public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

		[DllImport("user32.dll")]
		static extern bool AllowSetForegroundWindow(Int32 dwProcessId);

		/// <summary>
		/// The Control Point instance
		/// </summary>
		private PVControlPointM m_cpm;

		/// <summary>
		/// Represents a collection of renderers, sorted with the local twonkyrenderer at the top
		/// </summary>
		private ObservableCollection<PVMediaRendererM> m_sortedRendererList = new ObservableCollection<PVMediaRendererM>();

		/// <summary>
		/// The application controller. Manages the current state of the app.
		/// </summary>
		private MMAppController m_appController;

		/// <summary>
		/// the previously selected renderer
		/// </summary>
		private string m_previouslySelectedRenderer;

		/// <summary>
		/// The display names for the renderers we know about. This list contains a string that is 
		/// the concatenation of the UniqueId of a renderer plus the name of that renderer. We store
		/// the custom displayname of renderers in the user settings and retain it for the next time
		/// the app opens by setting the renderer's name to the specified value.
		/// </summary>
		private List<string> m_rendererDisplayNames;

		/// <summary>
		/// List of indexes of icons for the renderers we know about. This list contains a string that is 
		/// the concatenation of the UniqueId of a renderer plus the icon index of that renderer. We store
		/// this in the user settings and retain it for the next time
		/// the app opens by setting the renderer's icon index to the specified value.
		/// </summary>
		private List<string> m_rendererIconIndexes;

		/// <summary>
		/// List of IDs for the renderers that we shouldn't display in the renderer list. A list 
		/// of these is saved in the user settings so the list remains hidden next time the app opens.
		/// </summary>
		private List<string> m_hiddenRendererIDs = new List<string>();

		/// <summary>
		/// The renderers that are currently hidden from the renderer list
		/// </summary>
		private List<PVMediaRendererM> m_hiddenRenderers = new List<PVMediaRendererM>();

		/// <summary>
		/// Controls whether the zoom mediapreview is zoomed into fullscreen or tucked away
		/// in the mainwindow
		/// </summary>
		private bool m_previewZoomed = false;

		/// <summary>
		/// Because the mouse down on the zoom button triggers an bubbling click event once mouse
		/// is lifted, there is a state variable to maintain whether the bubbling event should be
		/// handled or not. If the mouse lifted event was triggered within the button, then ignore
		/// the click event.
		/// </summary>
		private bool m_userInitiatedViewChange = false;

		/// <summary>
		/// Stores the position in the queue where the renderer is playing. This is used when 
		/// transferring a queue from one renderer to another
		/// </summary>
		private int m_postTransferPlaybackPosition = 0;

		/// <summary>
		/// The index in the queue that renderer was transfered to the other queue
		/// </summary>
		private int m_postTransferStartIndex = -1;

		/// <summary>
		/// Timer that helps to start RalvizaServer and RalvizaTray
		/// </summary>
		private DispatcherTimer m_checkServerTimer = null;

		/// <summary>
		/// Timer to retrieve current rescanning for local server
		/// </summary>
		private DispatcherTimer m_checkRescanTimer = null;

		/// <summary>
		/// Local renderer listener
		/// </summary>
		private PVMediaRendererM m_localRenderer;

		/// <summary>
		/// Set once the window has been fully constructed
		/// </summary>
		private bool m_initialized;

		/// <summary>
		/// Creates a new instance of the MainWindow class
		/// </summary>
		public MainWindow()
		{
			Thread.CurrentThread.CurrentCulture = new CultureInfo(Settings.Default.Language);
			// The comparison must come before LastLanguageInstalled is overwritten below, or a
			// language change would never be seen.
			if(Settings.Default.LastLanguageInstalled != Settings.Default.Language)
			{
				// localization change made, reset saved column sizes
				Settings.Default.GridColumnInfo = "";
			}
			Settings.Default.LastLanguageInstalled = Settings.Default.Language;
			// The localized strings are set before InitializeComponent, because the x:Static menu
			// headers in the XAML are read when it loads.
			UIStrings.Culture = Thread.CurrentThread.CurrentCulture;

			// Logging starts only with a non-empty path and non-zero flags; an empty path forces
			// the flags to 0.
			string logFile = Settings.Default.LogFilePath;
			uint logFlags = Settings.Default.LogFlags;
			uint logLevel = Settings.Default.LogMessageLevel;
			if (string.IsNullOrEmpty(logFile))
				logFlags = 0;

			if (logFlags != 0)
				PVControlPointM.StartLogging(logFile, logFlags, logLevel);

			// "0" here means no saved splitter height. Screens at least 1280 pixels wide get a 300
			// pixel players row, smaller ones 250. This runs before InitializeComponent so the
			// TwoWay row-height binding reads the chosen value.
			if (Settings.Default.RendererViewSplitter == "0")
			{
				// Position the splitter depending on the width of the window
				Settings.Default.RendererViewSplitter = Win.Screen.PrimaryScreen.Bounds.Width >= 1280 ? "300" : "250";
			}

			// The control point is subscribed before the controls exist. OnControlPointEvent drops
			// events until m_initialized is set at the end of the constructor.
			m_cpm = PVControlPointM.GetInstance();
			if (Settings.Default.DisableSharedQueues)
			{
				m_cpm.DisableSharedQueues();
			}
			else
			{
				m_cpm.EnableSharedQueues();
			}
			m_cpm.ControlPointEvent += OnControlPointEvent;

			// re-read the log stuff
			logFile = Settings.Default.NMCLogFilePath;
			// The NMC log uses its own settings but follows the same empty-path rule.
			logFlags = Settings.Default.NMCLogFlags;
			logLevel = Settings.Default.NMCLogMessageLevel;
			if (string.IsNullOrEmpty(logFile))
				logFlags = 0;
			if (logFlags != 0)
				m_cpm.StartNMCLogging(logFile, logFlags, logLevel);

			// This must follow the settings changes above. The XAML reads RendererViewSplitter and
			// LastSelectedViewIndex when it is loaded; the view index binding is OneTime.
			this.InitializeComponent();

			// use the previously saved window position and size
			if (!double.IsInfinity(Settings.Default.ApplicationTop))
				this.Top = Settings.Default.ApplicationTop;
			// An infinite stored value is skipped, leaving the XAML default of 1100 by 700 and the
			// system placement.
			if (!double.IsInfinity(Settings.Default.ApplicationLeft))
				this.Left = Settings.Default.ApplicationLeft;
			if (!double.IsInfinity(Settings.Default.ApplicationHeight))
				this.Height = Settings.Default.ApplicationHeight;
			if (!double.IsInfinity(Settings.Default.ApplicationWidth))
				this.Width = Settings.Default.ApplicationWidth;
			// Maximizing comes after the size is applied, so restoring the window returns to the
			// saved bounds. OnClosing saves RestoreBounds while maximized.
			if (Settings.Default.ApplicationMaximized)
				this.WindowState = WindowState.Maximized;

			// set up renderer list
			rendererListbox.ItemsSource = m_sortedRendererList;
			// The queue control shares this same collection instance, so hiding, showing and
			// rebuilding update both.
			lrQueueControl.RendererList = m_sortedRendererList;

			m_previouslySelectedRenderer = Settings.Default.LastSelectedRendererId;

			// read previously saved preferences 
			m_hiddenRendererIDs = new List<string>(Settings.Default.HiddenRenderers.Split('|'));
			// Splitting an empty setting yields one "" entry. Removing it keeps "" out of the
			// hidden ids.
			m_hiddenRendererIDs.Remove(""); // will be empty if no hidden renderers
			// Entries are stored as "uniqueId^value", for example "uuid:1^Kitchen". A "" entry
			// from an empty setting stays in the list, and OnClosing skips it when saving.
			m_rendererDisplayNames = new List<string>(Settings.Default.RendererDisplayNames.Split('|'));
			m_rendererIconIndexes = new List<string>(Settings.Default.RendererIconNames.Split('|'));

			// create the app controller and bind to it
			if (System.Windows.Application.Current is IMMAppController)
			{
				m_appController = (System.Windows.Application.Current as IMMAppController).Controller;
				m_appController.CurrentServerChanged += appController_CurrentServerChanged;
				m_appController.CurrentRendererChanged += appController_CurrentRendererChanged;
				m_appController.CurrentMediaTypeChanged += appController_CurrentMediaTypeChanged;

				// The preview's DataContext follows the controller's CurrentItem one way.
				Binding binding = new Binding("CurrentItem");
				binding.Source = m_appController;
				binding.Mode = BindingMode.OneWay;
				preview.SetBinding(MediaPreview.DataContextProperty, binding);


				// This is called once directly so the view buttons and enabled state match the
				// initial server before any change event. The default event args carry nothing,
				// and the handler doesn't read them.
				appController_CurrentServerChanged(this, new DependencyPropertyChangedEventArgs());
			}

			this.Title = ApplicationThemes.ProgramTitle;
			ProgressSpinner.Visibility = Visibility.Hidden;

			// The tick disables this timer, so the server check runs once, 12 seconds after
			// startup.
			m_checkServerTimer = new DispatcherTimer();
			m_checkServerTimer.Tick += checkServerTimer_Tick;
			
			// Ralviza's asynch server startup is super slow...and consistent testing is needed to determine this value
			// 10 is usually enough...but throwing in 12 just in case
			m_checkServerTimer.Interval = new TimeSpan(0, 0, 12);
			m_checkServerTimer.Start();

			// Timer for local Server, to check current rescanning state and display spindle icon
			m_checkRescanTimer = new DispatcherTimer();
			m_checkRescanTimer.Tick += checkRescanTimer_Tick;
			// The rescan check runs every second for the life of the window.
			m_checkRescanTimer.Interval = new TimeSpan(0, 0, 1);
			m_checkRescanTimer.Start();

			updateRendererList();
			// tie up our renderer list: renderers that come and go from here on are taken in
			// through its notifications
			m_cpm.GetRendererList().CollectionChanged += rendererList_CollectionChanged;
			serverSelector.UpdateServerList();
			// and the server list, which the selector watches and shows again after hiding
			serverSelector.ServerList = m_cpm.GetServerList();
			serverAccordion.UpdateServerFavorites();

			// From here on, control point events are marshalled to the UI.
			m_initialized = true;
		}

		private void updateRendererList()
		{
			m_sortedRendererList.Clear();
			m_hiddenRenderers.Clear();

			PVMediaRendererListM rendererList = m_cpm.GetRendererList();
			for (int i = 0; i < rendererList.Count(); i++)
			{
				AddToSortedRendererList(rendererList.GetRenderer(i));
			}

			SelectRenderer();
		}

		/// <summary>
		/// Gives a renderer its saved name and icon and places it: hidden, at the top if it is the
		/// local Renderer, else at the end. The local renderer is tracked for
		/// localRenderer_PropertyChanged.
		/// </summary>
		private void AddToSortedRendererList(PVMediaRendererM renderer)
		{
			// is it our local renderer? keep track of it and hook notification
			if (renderer.IsLocal && renderer.IsRalvizaRenderer && m_localRenderer == null)
			{
				m_localRenderer = renderer;
				m_localRenderer.PropertyChanged += localRenderer_PropertyChanged;
			}

			// see if this renderer is in the list of custom renderer names and assign the renderer its name if it is
			foreach (string rendererDisplayName in m_rendererDisplayNames)
			{
				// The name is everything after the first '^', so a name may itself contain
				// '^'. For example, "uuid:1^Den^2" gives "Den^2". When several entries match,
				// the last one wins.
				if(rendererDisplayName.Contains(renderer.UniqueId))
					renderer.Name = rendererDisplayName.Substring(rendererDisplayName.IndexOf('^') + 1);
			}

			// see if this renderer has an icon setting
			foreach (string rendererIconNumber in m_rendererIconIndexes)
			{
				// Int32.Parse throws FormatException if the text after '^' isn't a number. For
				// example, "uuid:1^4" gives icon index 4.
				if(rendererIconNumber.Contains(renderer.UniqueId))
					renderer.IconIndex = Int32.Parse(rendererIconNumber.Substring(rendererIconNumber.IndexOf('^') + 1));
			}

			// Hidden renderers still get their saved name and icon above, so they look right
			// once shown again.
			if (m_hiddenRendererIDs.Contains(renderer.UniqueId))
			{
				m_hiddenRenderers.Add(renderer);
			}
			else if (renderer.IsLocal && renderer.IsRalvizaRenderer)
			{
				// the offline placeholder at the top gives way to it
				if (m_sortedRendererList.Count > 0 && m_sortedRendererList[0] == m_cpm.GetOfflineRenderer())
				{
					m_sortedRendererList.RemoveAt(0);
				}
				// add twonkyrenderer to the top of the list
				m_sortedRendererList.Insert(0, renderer);
			}
			else
			{
				m_sortedRendererList.Add(renderer);
			}
		}

		private void SelectRenderer()
		{
			// make sure twonkyrenderer is by default the active render, or the first local
			// renderer found will be set active
			PVMediaRendererM firstRenderer = m_sortedRendererList.Count > 0 ? m_sortedRendererList[0] : null;
			// When index 0 isn't the local renderer of that kind, or the list is empty, the
			// offline renderer goes to index 0. Index 0 is therefore always one of those two.
			if (firstRenderer == null || !firstRenderer.IsLocal || !firstRenderer.IsRalvizaRenderer)
			{
				// insert a local renderer for the offline renderer
				PVMediaRendererM offlineRenderer = m_cpm.GetOfflineRenderer();
				m_sortedRendererList.Insert(0, offlineRenderer);
			}

			// select the previously selected renderer (which was saved in the settings file.)
			if (m_previouslySelectedRenderer != null)
			{
				foreach (PVMediaRendererM renderer in m_sortedRendererList)
				{
					// A match selects that renderer and returns. The SelectionChanged that follows
					// clears m_previouslySelectedRenderer, so the saved id is honoured only until
					// a selection takes effect.
					if (renderer.UniqueId == m_previouslySelectedRenderer)
					{
						rendererListbox.SelectedItem = renderer;
						return;
					}
				}
			}

			// select the first renderer if nothing else is selected
			if (rendererListbox.SelectedItem == null && m_sortedRendererList.Count > 0)
			{
				// Setting SelectedItem raises rendererListbox_SelectionChanged, which nulls
				// m_previouslySelectedRenderer. Putting the saved id back means a later change of
				// the renderer list can still select the saved renderer once it appears.
				string temp = m_previouslySelectedRenderer;
				rendererListbox.SelectedItem = m_sortedRendererList[0];
				m_previouslySelectedRenderer = temp; // don't let this selection change our preferences
			}
		}

		/// <summary>
		/// Keeps the sorted renderer list in step with the control point's list: removed renderers
		/// go, added ones are placed by AddToSortedRendererList.
		/// </summary>
		private void rendererList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// The control point changes its list on its own thread; the bound list is changed on
			// the UI thread.
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(new Win.MethodInvoker(() => rendererList_CollectionChanged(sender, e)));
				return;
			}

			if (e.OldItems != null)
			{
				foreach (PVMediaRendererM removed in e.OldItems)
				{
					m_sortedRendererList.Remove(removed);

					// is it our local renderer that went away?
					if (removed.IsLocal && removed.IsRalvizaRenderer && m_localRenderer != null)
					{
						// unhook from notification
						m_localRenderer.PropertyChanged -= localRenderer_PropertyChanged;
						// clear it
						m_localRenderer = null;
					}
				}
			}

			if (e.NewItems != null)
			{
				foreach (PVMediaRendererM added in e.NewItems)
				{
					AddToSortedRendererList(added);
				}
			}

			SelectRenderer();
		}

		~MainWindow()
		{
			PVControlPointM.StopLogging();
		}

		private PVMediaRendererM CurrentRenderer
		{
			get { return m_appController.CurrentRenderer; }
			set { m_appController.CurrentRenderer = value; }
		}

		/// <summary>
		/// The control point is told to close first. Settings are then written, the views and
		/// controller are cleaned up, and the control point subscription is dropped last.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			m_cpm.Closing();

			// save the application window size and position
			if (this.WindowState == System.Windows.WindowState.Maximized)
			{
				// Use the RestoreBounds as the current values will be 0, 0 and the size of the screen
				Settings.Default.ApplicationTop = this.RestoreBounds.Top;
				Settings.Default.ApplicationLeft = this.RestoreBounds.Left;
				Settings.Default.ApplicationHeight = this.RestoreBounds.Height;
				Settings.Default.ApplicationWidth = this.RestoreBounds.Width;
				Settings.Default.ApplicationMaximized = true;
			}
			else
			{
				Settings.Default.ApplicationTop = this.Top;
				Settings.Default.ApplicationLeft = this.Left;
				Settings.Default.ApplicationHeight = this.Height;
				Settings.Default.ApplicationWidth = this.Width;
				Settings.Default.ApplicationMaximized = false;
			}

			// save the last renderer selected
			if (this.rendererListbox.SelectedItem != null)
			{
				// When nothing is selected, the value last written by SelectionChanged stays.
				Settings.Default.LastSelectedRendererId = ((PVMediaRendererM)this.rendererListbox.SelectedItem).UniqueId;
			}

			// saved any renderers that are hidden to the settings file
			string hiddenRendererString = "";
			// Ids are joined with '|' and the trailing '|' is cut, for example ["a","b"] gives
			// "a|b" and no ids give "". The constructor's Split reverses this, so ids must not
			// contain '|'.
			foreach (string id in m_hiddenRendererIDs)
			{
				hiddenRendererString += id + "|";
			}

			// remove the trailing delimiter
			if (hiddenRendererString != "")
				hiddenRendererString = hiddenRendererString.Substring(0, hiddenRendererString.Length - 1);
			
			Settings.Default.HiddenRenderers = hiddenRendererString;

			// saved any renderer's with display names that are different from the renderer's name to the settings file
			string customRenderNameString = "";
			// Empty entries are skipped so the "" from splitting an empty setting isn't written
			// back.
			foreach (string id in m_rendererDisplayNames)
			{
				if (!string.IsNullOrEmpty(id))
					customRenderNameString += id + "|";
			}

			if (customRenderNameString != "")
				customRenderNameString = customRenderNameString.Substring(0, customRenderNameString.Length - 1);

			Settings.Default.RendererDisplayNames = customRenderNameString;

			// saved any renderer's with set icon themes to the settings file
			string rendererIconNamesString = "";
			foreach (string id in m_rendererIconIndexes)
			{
				if (!string.IsNullOrEmpty(id))
					rendererIconNamesString += id + "|";
			}

			if (rendererIconNamesString != "")
				rendererIconNamesString = rendererIconNamesString.Substring(0, rendererIconNamesString.Length - 1);

			Settings.Default.RendererIconNames = rendererIconNamesString;

			PVMediaRendererListM rendererList = m_cpm.GetRendererList();
			for (int i = 0; i < rendererList.Count(); i++)
			{
				PVMediaRendererM renderer = rendererList.GetRenderer(i);
				if (renderer.IsLocal)
				{
					break;
				}
			}

			// The message goes to the first running renderer process's main window. Nothing is
			// sent when none is running.
			PostRendererMessage(0x8002);

			// necessary to release instance
			this.folderView.Cleanup();
			this.flowView.Cleanup();
			this.serverSelector.Cleanup();
			this.serverAccordion.Cleanup();
			this.playlistEditor.Cleanup();
			// The controller is cleaned up after the views that use it.
			this.m_appController.Cleanup();

			// Detaching ItemsSource clears the selection and raises SelectionChanged with no
			// renderer. That handler saves only non-null renderers, so the LastSelectedRendererId
			// written above is kept.
			rendererListbox.ItemsSource = null;
			// release ref to triple de in PTE
			m_appController.CurrentRenderer = null;

			m_cpm.ControlPointEvent -= OnControlPointEvent;
			m_cpm.GetRendererList().CollectionChanged -= rendererList_CollectionChanged;
			m_cpm = null;

			 base.OnClosing(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			// The static control point is released only after the window has closed and OnClosing
			// has dropped this window's reference.
			PVControlPointM.Cleanup();
		}

		/// <summary>
		/// Dispatcher.Invoke blocks the raising thread until the UI work is done. Events before
		/// construction finishes are ignored.
		/// </summary>
		private void OnControlPointEvent(PVControlPointEventM cpEvent)
		{
			if (!m_initialized)
				return;

			switch (cpEvent.EventType)
			{
				case CONTROL_POINT_M_EVENT.SERVER_ADDED:
				case CONTROL_POINT_M_EVENT.SERVER_REMOVED:
					this.Dispatcher.Invoke(new Win.MethodInvoker(() => 
						{ 
							// in case an icon changed
							this.serverSelector.UpdateServerList();
							this.serverAccordion.UpdateServerFavorites();
						}));
					break;

				case CONTROL_POINT_M_EVENT.RENDERER_ADDED:
				case CONTROL_POINT_M_EVENT.RENDERER_REMOVED:
					// The renderer list itself is kept by rendererList_CollectionChanged; only the
					// transfer menu is rebuilt here.
					this.Dispatcher.Invoke(new Win.MethodInvoker(() =>
					{
						UpdateTransferQueueRendererList();
					}));
					break;

				case CONTROL_POINT_M_EVENT.SERVER_RESCAN:
					{
						PVMediaServerM server = cpEvent.GetServerForEvent();
						this.Dispatcher.Invoke((Win.MethodInvoker)delegate
						{
							// This is a reference comparison: only events for the current server
							// refresh the UI.
							if (m_appController.CurrentServer != null && m_appController.CurrentServer == server)
							{
								RefreshUI();
							}
						});
					}
					break;
			}
		}

		private void OnServerEvent(PVMediaServerM server, PVMediaServerEventM serverEvent)
		{
			if (serverEvent.EventType != MEDIA_SERVER_M_EVENT.MEDIA_RESULT_AVAILABLE)
				return;

			if (server != null)
			{
				PVMediaServerResultM result = serverEvent.GetMediaResultForEvent();
				if (result != null)
				{
					server.GetFullResultSize(result.RequestID);

					PVMediaItemListM items = server.GetItemsForRequest(result.RequestID, result.StartIndex, result.NumItems);
					if (items != null)
					{
						var count = items.Count;
					}
				}
			}
		}

		// traverse a visual tree to locate a scrollviewer control
		public static DependencyObject GetScrollViewer(DependencyObject o)
		{
			// base case
			if (o is ScrollViewer)
			{
				return o;
			}

			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
			{
				var child = VisualTreeHelper.GetChild(o, i);

				var result = GetScrollViewer(child);
				if (result != null)
				{
					return result;
				}
			}
			return null;
		}

		private void viewButton_Click(object sender, RoutedEventArgs e)
		{
			// The tab is already switched here, since the TwoWay IsChecked binding updates before
			// Click. The saved index is read OneTime at the next start. Tab order is 0 flow, 1
			// thumbnail, 2 folder, 3 playlist editor.
			Settings.Default.LastSelectedViewIndex = this.mainTabControl.SelectedIndex;

			if (sender != this.folderViewRadioButton)
			{
				this.serverAccordion.SwitchToNonFolderViewState();
			}
		}
		
		private void viewButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// This flag tells viewButton_Checked that a check came from the mouse; mouse-up clears
			// it.
			m_userInitiatedViewChange = true;

			if (sender == this.folderViewRadioButton)
			{
				this.serverAccordion.SwitchToFolderViewState();
			}
		}

		private void viewButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			m_userInitiatedViewChange = false;
		}

		private void viewButton_Checked(object sender, RoutedEventArgs e)
		{
			// when the we're resetting the state of the button to the saved state, then simulate user
			// behavior to send a fake click messages to the button
			if (!m_userInitiatedViewChange)
			{
				// The null mouse args are never read by that handler.
				this.viewButton_PreviewMouseLeftButtonDown(sender, null);
				this.viewButton_Click(sender, e);
			}
		}

		private void serverAccordion_GotFocus(object sender, RoutedEventArgs e)
		{
			if (serverAccordion.SelectedItem is PVMediaItemPlaylistM && mainTabControl.SelectedItem != playlistEditorTabItem)
			{
				mainTabControl.SelectedItem = playlistEditorTabItem;
			}
		}

		private void serverAccordion_SelectedItemChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			PVMediaItemContainerM container = serverAccordion.SelectedItem as PVMediaItemContainerM;
			if (container != null)
			{
				if (container.Type == MEDIA_ITEM_M_TYPE.PLAYLIST)
				{
					this.playlistEditor.CurrentPlaylist = container as PVMediaItemPlaylistM;
					this.mainTabControl.SelectedItem = playlistEditorTabItem;
				}
				else
				{
					mainTabControl.SelectedItem = folderViewTabItem;
					folderView.TopContainer = container;
				}
			}
			else
			{
				this.folderView.TopContainer = null;
				playlistEditor.CurrentPlaylist = null;
			}

			if (this.serverAccordion.SelectedItem == null)
				playlistEditor.CurrentPlaylist = null;
		}

		private void searchBox_SearchTextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			flowView.SearchText = searchBox.SearchText;

			if (mainTabControl.SelectedItem != flowViewTabItem)
			{
				mainTabControl.SelectedItem = flowViewTabItem;
				this.serverAccordion.SwitchToNonFolderViewState();
			}
		}

		private void EnableViewsForServer(PVMediaServerM server, MEDIA_ITEM_M_TYPE mediaType)
		{
			// Thumbnails need the albums folder and album art needs the all-items folder. For
			// pictures and videos both names become the same folder, so both buttons pass or fail
			// together.
			bool thumbnailView = false;
			bool sortFolderView = false; // do we have to show the special albumview icon because we have a album object available to sort and view

			if (server != null)
			{
				string musicAlbumsBookmarkName = PVMediaServerM.SPECIAL_FOLDER_MUSIC_ALBUMS_M;
				string allMusicBookmarkName = PVMediaServerM.SPECIAL_FOLDER_ALL_MUSIC_M;

				// use the source type to help identify what object to look for to determine which view buttons to enable
				switch (mediaType)
				{
					case MEDIA_ITEM_M_TYPE.PHOTO:
						musicAlbumsBookmarkName = allMusicBookmarkName = PVMediaServerM.SPECIAL_FOLDER_ALL_PHOTOS_M;
						break;
					case MEDIA_ITEM_M_TYPE.VIDEO:
						musicAlbumsBookmarkName = allMusicBookmarkName = PVMediaServerM.SPECIAL_FOLDER_ALL_VIDEOS_M;
						break;
				}

				// try to find the special folder objects we expect on servers
				string musicAlbumsBookmark = server.GetContainerBookmark(musicAlbumsBookmarkName);
				if (musicAlbumsBookmark != null)
				{
					thumbnailView = true;
				}

				string allMusicBookmark = server.GetContainerBookmark(allMusicBookmarkName);
				if (allMusicBookmark != null)
				{
					sortFolderView = true;
				}
			}

			// if we loose our capabilities and previously had selected it then go to the default view
			if ((!sortFolderView && albumArtViewRadioButton.IsChecked == true) || (!thumbnailView && thumbnailViewRadioButton.IsChecked == true))
			{
				folderViewRadioButton.IsChecked = true;
				this.serverAccordion.SwitchToFolderViewState();
			}

			albumArtViewRadioButton.IsEnabled = sortFolderView;
			thumbnailViewRadioButton.IsEnabled = thumbnailView;
		}

		private void appController_CurrentMediaTypeChanged(Object sender, DependencyPropertyChangedEventArgs e)
		{
			EnableViewsForServer(m_appController.CurrentServer, m_appController.CurrentMediaType);
		}

		private void appController_CurrentServerChanged(Object sender, DependencyPropertyChangedEventArgs e)
		{
			searchBox.ClearSearchText();
			// Without a server, the centre column and accordion can't be used.
			this.centerColumn.IsEnabled = m_appController.CurrentServer != null;
			this.serverAccordion.IsEnabled = m_appController.CurrentServer != null;
			EnableViewsForServer(m_appController.CurrentServer, m_appController.CurrentMediaType);
		}

		private bool checkforServerProcessRunning()
		{
			// see if our server is running
			Process[] procSvr = Process.GetProcesses();
			// Process names are matched by substring, so any process whose name contains the text
			// counts.
			foreach (Process p in procSvr)
			{
				if (p.ProcessName.Contains("twonkyserver"))
					return true;
			}
			return false;
		}

		private bool checkforServerTrayRunning()
		{
			// see if our server Tray is running
			Process[] procTray = Process.GetProcesses();
			foreach (Process p in procTray)
			{
				if (p.ProcessName.Contains("twonkytray"))
					return true;
			}
			return false;
		}

		private void checkServerTimer_Tick(object sender, EventArgs e)
		{
			bool twonkyserverExists = false;

			// turn off timer
			m_checkServerTimer.IsEnabled = false;

			PVMediaServerListM serverList = PVControlPointM.GetInstance().GetServerList();
			for (int i = 0; i < serverList.Count(); i++)
			{
				PVMediaServerM server = serverList.GetServer(i);
				// The server counts as present only if it is local, not a beam server, and its
				// manufacturer string contains the expected text.
				if (server.Manufacturer.Contains("PriroRix") && server.IsLocal && !server.IsBeamServer)
				{
					// server exists...
					twonkyserverExists = true;
				}
			}

			// Launch RalvizaServer from any valid Installed Path if it is not already running
			if (!twonkyserverExists && !checkforServerProcessRunning())
			{
				// In a 32-bit process on 64-bit Windows this returns the x86 Program Files folder.
				// Process.Start throws Win32Exception if the executable isn't there.
				System.String P_Files = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
				string szRalvizaServerProgram = System.IO.Path.Combine(P_Files, @"Ralviza\RalvizaServer\twonkystarter.exe");
				Process proc = new Process();
				proc.StartInfo.FileName = szRalvizaServerProgram;
				proc.StartInfo.Arguments = "-start";
				proc.Start();
			}

			if (!checkforServerTrayRunning())
			{
				// Launch RalvizaTray from any valid Installed Path if it is not already running
				System.String P_Files = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
				string szRalvizaServerTrayProgram = System.IO.Path.Combine(P_Files, @"Ralviza\RalvizaServer\twonkytray.exe");
				Process procTray = new Process();
				procTray.StartInfo.FileName = szRalvizaServerTrayProgram;
				// The tray gets -nosplash only under the one theme named here.
				if ("galrotro" == ApplicationThemes.CurrentTheme)
					procTray.StartInfo.Arguments = "-nosplash";
				procTray.Start();
			}
		}

		/// <summary>
		/// The spinner follows only the current server's ScanContentInProgress. If that server
		/// isn't listed, the spinner keeps its last state.
		/// </summary>
		private void checkRescanTimer_Tick(object sender, EventArgs e)
		{
			// Get twonkyserver to check if it is rescanning
			PVMediaServerListM serverList = PVControlPointM.GetInstance().GetServerList();
			for (uint i = 0; i < serverList.Count(); i++)
			{
				PVMediaServerM server = serverList.GetServer((int)i);
				if (m_appController.CurrentServer != null && m_appController.CurrentServer == server)
				{
					// it is the right server
					Boolean rescanning = server.ScanContentInProgress;
					// set visibility
					if (rescanning == true)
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

		private void folderView_AddToFavoritesRequested(object sender, RoutedEventArgs e)
		{
			var containerEventArgs = e as AddToFavoritesEventArgs;
			if (containerEventArgs != null)
			{
				this.serverAccordion.AddItemToFavorites(containerEventArgs.Container);
			}
		}

		private int BrowseServer(PVMediaServerM server, string strParentID, int startIndex = 0, int numItemsRequested = 0,
			int pageSize = 100, int preFetchSize = 2, uint requestedData = 0x7FFFFFFF,
			string strSortCriteria = null)
		{
			return server.Browse(strParentID, startIndex, numItemsRequested, pageSize, preFetchSize,
				MEDIA_SERVER_CHILD_TYPE.ALL, requestedData, strSortCriteria);
		}

		private void RefreshUI()
		{
			// The views refresh only when Reload reports success. The controller's cached data is
			// invalidated first so the views read fresh data.
			if(m_appController.CurrentServer != null)
				if(m_appController.CurrentServer.Reload())
				{
					// first, refresh all data stored in the app controller
					m_appController.InvalidateData();

					// update accordion, flow view, & thumbnail view
					serverAccordion.RefreshUI();
					flowView.RefreshUI();
					thumbnailView.RefreshUI();

					// update folderView
					folderView.RefreshUI();
				}
		}

		private void appController_CurrentRendererChanged(Object sender, DependencyPropertyChangedEventArgs e)
		{
			if (m_appController.CurrentRenderer != null)
			{	
				// The slideshow interval is a property of each renderer, so it is applied whenever
				// the current renderer changes.
				m_appController.CurrentRenderer.PhotoSlideshowTimeout = Settings.Default.SlideshowInterval;
			}
			else
			{
				// With no renderer the queue buttons are disabled here, since
				// UpdateTransferQueueRendererList only sets them when a renderer exists.
				transferQueueButton.IsEnabled = false;
				clearQueueButton.IsEnabled = false;
				createPlaylistButton.IsEnabled = false;
			}
		}

		private void rendererListbox_SelectionChanged(Object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Don't save the previously selected renderer if this change was initiated from outside this class
			m_previouslySelectedRenderer = null;

			PVMediaRendererM renderer = (PVMediaRendererM)this.rendererListbox.SelectedItem;

			// The PropertyChanged handler moves from the old renderer to the new one, so only the
			// current renderer's HasQueue changes update the buttons.
			if (renderer != CurrentRenderer)
			{
				if (CurrentRenderer != null)
				{
					CurrentRenderer.PropertyChanged -= currentRenderer_PropertyChanged;
				}

				// change the renderer
				CurrentRenderer = renderer;

				if (renderer != null)
				{
					// save the change
					Settings.Default.LastSelectedRendererId = renderer.UniqueId;

					// Progress monitoring is switched on when a renderer is selected and isn't
					// switched off here.
					renderer.MonitorPlaybackProgress = true;
					renderer.PropertyChanged += currentRenderer_PropertyChanged;
				}

				UpdateTransferQueueRendererList();
			}
		}

		private void localRenderer_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// bring focus to the twonkyrenderer if we little it's playing something
			if (e.PropertyName == "IsPlaying" ||
				( e.PropertyName == "CurrentlyPlayingIndexInQueue" && m_localRenderer.CurrentlyPlayingIndexInQueue == 0) )
			{
				// A message is posted only while the local renderer is playing, after IsPlaying
				// changes or playback reaches queue index 0.
				if (m_localRenderer.IsLocal && m_localRenderer.IsPlaying)
				{
					PostRendererMessage(0x8004);
				}
			}
		}

		private void currentRenderer_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "HasQueue")
			{
				UpdateTransferQueueRendererList();
			}
		}

		private void UpdateTransferQueueRendererList()
		{
			// BeginInvoke queues the rebuild, so it runs later on the UI thread and reads
			// CurrentRenderer at that time. This makes it callable from any thread.
			this.Dispatcher.BeginInvoke(new Win.MethodInvoker(() =>
			{
				ContextMenu transferContextMenu = this.transferQueueButton.ContextMenu;
				transferContextMenu.Items.Clear();
				foreach (PVMediaRendererM ren in m_sortedRendererList)
				{
					if (ren != CurrentRenderer)
					{
						MenuItem item = new MenuItem();
						item.Header = ren.Name;
						item.Tag = ren;
						item.Click += transferQueue_Click;
						transferContextMenu.Items.Add(item);
					}
				}

				if (CurrentRenderer != null)
				{
					// Transfer needs at least one other renderer and a queue on the current one.
					this.transferQueueButton.IsEnabled = transferContextMenu.Items.Count > 0 && CurrentRenderer.HasQueue;
					this.clearQueueButton.IsEnabled = CurrentRenderer.HasQueue;
					this.createPlaylistButton.IsEnabled = CurrentRenderer.HasQueue;
				}
			}));
		}

		private void renamePlayer_Click(object sender, RoutedEventArgs e)
		{
			SimpleStringInputDialog inputDialog = new SimpleStringInputDialog();
			// Names are capped at 50 characters. A cancelled or empty input leaves the name
			// unchanged.
			inputDialog.MaxLength = 50;
			inputDialog.Owner = this;
			inputDialog.Title = UIStrings.RenamePlayer;
			inputDialog.Label = UIStrings.RenameRendererLabel;

			inputDialog.InputString = CurrentRenderer.Name;
			if (inputDialog.ShowDialog() == true && !string.IsNullOrEmpty(inputDialog.InputString))
			{
				CurrentRenderer.Name = inputDialog.InputString;

				// remove the previously set custom name if there is one
				for (int i = 0; i < m_rendererDisplayNames.Count; i++)
				{
					// Only the first matching entry is removed before the new one is appended. For
					// example, id "uuid:1" renamed to "Den" is stored as "uuid:1^Den".
					if(m_rendererDisplayNames[i].Contains(CurrentRenderer.UniqueId))
					{
						m_rendererDisplayNames.RemoveAt(i);
						break;
					}
				}

				// save renderer id and save name so it will be persisted when exiting the program
				m_rendererDisplayNames.Add(CurrentRenderer.UniqueId + '^' + CurrentRenderer.Name);
			}
		}

		private void assignIconToPlayer_Click(object sender, RoutedEventArgs e)
		{
			AssignIconDialog assignIconDialog = new AssignIconDialog();
			assignIconDialog.Owner = this;
			assignIconDialog.RendererName = CurrentRenderer.Name;
			assignIconDialog.IconIndex = CurrentRenderer.IconIndex;
			// The icon is saved only on OK with a changed index, stored as, for example,
			// "uuid:1^4".
			if (assignIconDialog.ShowDialog() == true && assignIconDialog.IconIndex != CurrentRenderer.IconIndex)
			{
				CurrentRenderer.IconIndex = assignIconDialog.IconIndex;

				// remove the previously set icon if there is one
				for (int i = 0; i < m_rendererIconIndexes.Count; i++)
				{
					if (m_rendererIconIndexes[i].Contains(CurrentRenderer.UniqueId))
					{
						m_rendererIconIndexes.RemoveAt(i);
						break;
					}
				}

				// save renderer id and save label so it will be persisted when exiting the program
				m_rendererIconIndexes.Add(CurrentRenderer.UniqueId + '^' + assignIconDialog.IconIndex);
			}
		}

		private void hidePlayerMenuItem_Click(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = e.Source as MenuItem;
			if (menuItem != null)
			{
				// The renderer comes from the menu item's inherited DataContext, not from the list
				// selection.
				PVMediaRendererM renderer = menuItem.DataContext as PVMediaRendererM;
				if (renderer != null)
				{
					m_sortedRendererList.Remove(renderer);
					m_hiddenRenderers.Add(renderer);
					// Recording the id keeps the renderer hidden across rebuilds and, through
					// OnClosing, across restarts.
					m_hiddenRendererIDs.Add(renderer.UniqueId);
				}
			}
		}

		private void showAllHiddenPlayersMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// Local renderers go to index 0, so several of them end up in reverse order; the
			// others are appended. Clearing the ids empties the hidden setting on close.
			foreach (PVMediaRendererM renderer in m_hiddenRenderers)
			{
				if (renderer.IsLocal)
				{
					// add local renderer(s) to the top of the list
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
				this.UpdateTransferQueueRendererList();
		}

		private void Renderer_ItemsDroppedOnRenderer(object sender, RoutedEventArgs e)
		{
			// select the renderer when items are dropped on a renderer.
			// Ideally, the items should be transferred to the queue of the selected renderer...
			// but that can't be granted from this class
			rendererListbox.SelectedItem = (sender as Renderer).DataContext;
		}

		private void Renderer_DoubleClicked(object sender, RoutedEventArgs e)
		{
			var renderer = ((sender as Renderer).DataContext as PVMediaRendererM);

			// Only the local renderer of that kind responds: offline, its process is started;
			// online, a message is posted to its window.
			if (renderer.IsLocal && renderer.IsRalvizaRenderer)
			{
				if (renderer.IsOffline)
				{
					LaunchRendererProc(ProcessWindowStyle.Normal);
				}
				else
				{
					PostRendererMessage(0x8003);
				}
			}
		}

		private void saveQueueAsPlaylist_Click(object sender, RoutedEventArgs e)
		{
			serverAccordion.SaveRendererQueueAsPlaylist(CurrentRenderer);
		}

		private void transferRenderQueue_click(object sender, RoutedEventArgs e)
		{
			var destRenderer = e.OriginalSource as PVMediaRendererM;
			this.TransferQueueToRenderer(m_appController.CurrentRenderer, destRenderer);
		}

		private void transferQueueButton_Click(object sender, RoutedEventArgs e)
		{
			// A left click opens the menu below the button. Right-click opening is blocked in
			// transferQueueButton_ContextMenuOpening.
			transferQueueButton.ContextMenu.PlacementTarget = sender as UIElement;
			transferQueueButton.ContextMenu.Placement = PlacementMode.Bottom;
			ContextMenuService.SetPlacement(this.transferQueueButton, PlacementMode.Bottom);
			transferQueueButton.ContextMenu.IsOpen = true;
		}

		private void clearQueueButton_Click(object sender, RoutedEventArgs e)
		{
			if (CurrentRenderer != null)
				CurrentRenderer.ClearQueue();
		}

		private void newQueueAtRenderer(object sender, RoutedEventArgs e)
		{
			var destRenderer = e.OriginalSource as PVMediaRendererM;

			if (destRenderer != null)
			{
				// change the active renderer
				rendererListbox.SelectedItem = destRenderer;
			}
		}

		private void rendererListbox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			var renderer = sender as Renderer;
			if (renderer == null)
				return;

			// look for the menu item on the context menu
			MenuItem copyMenu = null;
			MenuItem transferMenu = null;
			MenuItem RenamePlayerMenu = null;
			MenuItem AssignPlayerIconMenu = null;
			MenuItem HidePlayerMenu = null;

			foreach (object i in renderer.ContextMenu.Items)
			{
				// Items are found by comparing their headers with the same localized strings the
				// XAML uses. The hard-coded "Show All Hidden Players" item is never matched.
				if (i is MenuItem && (i as MenuItem).Header.ToString() == UIStrings.MenuItemCopyQueue)
				{
					copyMenu = i as MenuItem;
				}
				else if (i is MenuItem && (i as MenuItem).Header.ToString() == UIStrings.MenuItemTransferQueue)
				{
					transferMenu = i as MenuItem;
				}
				else if (i is MenuItem && (i as MenuItem).Header.ToString() == UIStrings.RenamePlayer)
				{
					RenamePlayerMenu = i as MenuItem;
				}
				else if (i is MenuItem && (i as MenuItem).Header.ToString() == UIStrings.AssignPlayerIcon)
				{
					AssignPlayerIconMenu = i as MenuItem;
				}
				else if (i is MenuItem && (i as MenuItem).Header.ToString() == UIStrings.HidePlayer)
				{
					HidePlayerMenu = i as MenuItem;
				}
			}

			// the items we looking for don't exist?...maybe it got changed to a different menu item
			// for item items like "HidePlayer", we still want the context menu to open
			if (copyMenu == null || transferMenu == null)
				return;

			// get the data context of the menu
			var sourceRenderer = renderer.DataContext as PVMediaRendererM;
			if (sourceRenderer == null)
			{
				copyMenu.IsEnabled = false;
				transferMenu.IsEnabled = false;
				return;
			}
			
			// Copy and transfer need a queue and at least one other renderer. Both submenus are
			// rebuilt on every opening, skipping the source by UniqueId.
			bool queueExists = sourceRenderer.HasQueue && m_sortedRendererList.Count > 1;
			copyMenu.IsEnabled = queueExists;
			transferMenu.IsEnabled = queueExists;
			copyMenu.Items.Clear();
			transferMenu.Items.Clear();

			// go through the list of renderers
			if (queueExists)
			{
				foreach (PVMediaRendererM destRenderer in m_sortedRendererList)
				{
					if (destRenderer.UniqueId != sourceRenderer.UniqueId)
					{
						MenuItem item = new MenuItem();
						item.Header = destRenderer.Name;
						item.Tag = destRenderer;
						item.Click += copyQueue_Click;
						copyMenu.Items.Add(item);

						item = new MenuItem();
						item.Header = destRenderer.Name;
						item.Tag = destRenderer;
						item.Click += transferQueue_Click;
						transferMenu.Items.Add(item);
					}
				}
			}

			if (RenamePlayerMenu != null)
			{
				// These read the controller's current renderer rather than sourceRenderer. Hide is
				// disabled for the local renderer of the own kind.
				RenamePlayerMenu.IsEnabled = m_appController.CurrentRenderer.IsOnline;
			}

			if (AssignPlayerIconMenu != null)
			{
				AssignPlayerIconMenu.IsEnabled = m_appController.CurrentRenderer.IsOnline;
			}

			if (HidePlayerMenu != null)
			{
				HidePlayerMenu.IsEnabled = !m_appController.CurrentRenderer.IsLocal || !m_appController.CurrentRenderer.IsRalvizaRenderer;
			}
		}

		// copy the queue from a context menu
		private void copyQueue_Click(object sender, RoutedEventArgs e)
		{
			MenuItem item = e.Source as MenuItem;
			if (item == null)
				return;

			// The source is the clicked item's DataContext; the destination is the Tag set when
			// the submenu was built.
			PVMediaRendererM sourceRenderer = item.DataContext as PVMediaRendererM;
			if (sourceRenderer != null)
			{
				PVMediaRendererM destRenderer = (sender as MenuItem).Tag as PVMediaRendererM;
				if (destRenderer != null)
				{
					CopyQueueToRenderer(sourceRenderer, destRenderer);
				}
			}
		}

		private bool CopyQueueToRenderer(PVMediaRendererM sourceRenderer, PVMediaRendererM destRenderer)
		{
			// The check uses the controller's current media type, not the types of the queued
			// items. False means the copy was refused.
			if (!destRenderer.IsMediaTypeSupported(m_appController.CurrentMediaType))
			{
				MessageBox.Show(UIStrings.CannotPlayItem, ApplicationThemes.ProgramTitle);
				return false;
			}

			PVMediaItemListM itemList = new PVMediaItemListM();
			foreach (PVMediaItemM item in sourceRenderer.Queue)
			{
				itemList.Add(item);
			}

			// The destination queue is cleared first, so a copy replaces it rather than appending.
			destRenderer.ClearQueue();
			destRenderer.AddItemsToQueue(itemList, -1, false);

			// make that new renderer the current renderer
			rendererListbox.SelectedItem = destRenderer;
			return true;
		}

		// transfer the queue from the context menu
		private void transferQueue_Click(object sender, RoutedEventArgs e)
		{
			MenuItem item = e.Source as MenuItem;
			if (item == null)
				return;

			PVMediaRendererM sourceRenderer = item.DataContext as PVMediaRendererM;
			PVMediaRendererM destRenderer = (sender as MenuItem).Tag as PVMediaRendererM;
			this.TransferQueueToRenderer(sourceRenderer, destRenderer);
		}

		// source is from context menu, so it's not always the current transfer queue
		private void TransferQueueToRenderer(PVMediaRendererM srcRenderer, PVMediaRendererM destRenderer)
		{
			if (srcRenderer != null && srcRenderer.HasQueue)
			{
				// save our spot
				m_postTransferStartIndex = srcRenderer.HasQueue ? srcRenderer.CurrentlyPlayingIndexInQueue : -1;
				m_postTransferPlaybackPosition = srcRenderer.PlaybackPosition;

				// transfer the queue for old renderer to the new renderer
				if (destRenderer != null)
				{
					// The handler is attached before CopyQueueToRenderer runs, so the
					// QUEUE_CHANGED raised by that copy is caught. It is attached only when a
					// start index was saved.
					if (m_postTransferStartIndex != -1)
						destRenderer.MediaRendererEvent += this.transferRenderer_MediaRendererEvent;

					// A refused copy keeps the source queue and drops the handler again.
					if (!CopyQueueToRenderer(srcRenderer, destRenderer))
					{
						destRenderer.MediaRendererEvent -= this.transferRenderer_MediaRendererEvent;
						return;
					}

					// get rid of the queue in the src renderer
					srcRenderer.ClearQueue();
				}
			}
		}

		// event handler to determine when the playback of the renderer has been notified after a transfer
		// renderer is RendererM that will handle the event
		private void transferRenderer_MediaRendererEvent(PVMediaRendererM renderer, PVMediaRendererEventM ev)
		{
			// The handler detaches itself on the first QUEUE_CHANGED, so it acts once per
			// transfer. It reads the shared m_postTransfer fields, so a second transfer before
			// that event overwrites the saved spot.
			if (ev.EventType != MEDIA_RENDERER_M_EVENT.QUEUE_CHANGED)
				return;

			// remove this event handler
			renderer.MediaRendererEvent -= this.transferRenderer_MediaRendererEvent;

			// resume playback of the queue.
			// Note, streaming doesn't have a seekable item unless it's a playlist and even then the stored playlist items don't have
			// their seekable values set.
			if (m_postTransferStartIndex != -1)
			{
				// Playback restarts at the saved index. Seeking happens only for non-picture items
				// with a non-zero saved position.
				renderer.Play(m_postTransferStartIndex);
				var item = renderer.Queue[m_postTransferStartIndex] as PVMediaItemM;
				if (item != null && item.Type != MEDIA_ITEM_M_TYPE.PHOTO && m_postTransferPlaybackPosition != 0)
				{
					renderer.Seek(m_postTransferPlaybackPosition);
				}
			}
		}

		private void Renderer_GotFocus(object sender, RoutedEventArgs e)
		{
			this.rendererListbox.SelectedItem = (sender as FrameworkElement).DataContext;
		}

		private void transferQueueButton_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			// Marking this handled stops the menu opening on a right click, so it opens only from
			// Click.
			e.Handled = true;
		}

		private void OnMediaItemDoubleClicked(object sender, RoutedEventArgs e)
		{
			// A double click either previews or adds to the current queue, replacing it when
			// ClearQueueOnDragAndDrop is set. List providers supply up to NumItemsToAutoAddToQueue
			// items.
			if (Settings.Default.PreviewOnDoubleClick)
			{
				preview.StartPreview();
			}
			else
			{
			// get the renderer to play the items
				if (CurrentRenderer != null)
				{
					PVMediaItemListM items = null;

					// does the item know how to give us a list of items?
					if (e.OriginalSource is IMediaListProvider)
					{
						items = (e.OriginalSource as IMediaListProvider).GetListOfItems(Settings.Default.NumItemsToAutoAddToQueue);
					}
					else if (m_appController.CurrentItem != null)
					{
						items = new PVMediaItemListM();
						items.Add(m_appController.CurrentItem);
					}

					if (items != null && items.Count > 0 )
					{
						MMAppController controller = ((App)System.Windows.Application.Current).Controller;
						if (!CurrentRenderer.IsMediaTypeSupported(controller.CurrentMediaType))
						{
							MessageBox.Show(UIStrings.CannotPlayItem, ApplicationThemes.ProgramTitle);
							return;
						}
						// The third argument is true here but false in CopyQueueToRenderer.
						if (Settings.Default.ClearQueueOnDragAndDrop)
						{
							CurrentRenderer.ClearQueue();
						}
						CurrentRenderer.AddItemsToQueue(items, -1, true);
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
			if (m_previewZoomed == true)
			{
				// An element can have only one logical parent, so the preview is removed before it
				// is added to the other panel.
				this.zoomContainer.Children.Remove(preview);
				this.zoomLayout.Visibility = System.Windows.Visibility.Hidden;
				Grid.SetRow(preview, 2);
				this.leftColumn.Children.Add(preview);
			}
			else
			{
				this.leftColumn.Children.Remove(preview);
				Grid.SetColumn(preview, 0);
				Grid.SetRow(preview, 0);
				this.zoomContainer.Children.Add(preview);
				this.zoomLayout.Visibility = System.Windows.Visibility.Visible;
				this.zoomBorder.Focus();

			}
			// The flag and the control's IsZoomed flip together after the move.
			preview.IsZoomed = m_previewZoomed = !m_previewZoomed;
		}

		private void zoomBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Handling the click keeps it from passing through the dimmed background.
			e.Handled = true;
		}

		#region CopyToFromServer

		private void OnCopyItemsToServerRequested(Object sender, RoutedEventArgs e)
		{
			MediaItemListEventArgs ev = (MediaItemListEventArgs)e;
			MMAppController controller = ((App)System.Windows.Application.Current).Controller;
			// Only one copy runs at a time. The copy panel is hosted in this window, collapsed
			// until a copy starts.
			if(controller.CopyInProgress)
			{//we don't want to issue another copy if one is in progress
				return;
			}

			copyToServer.StartCopy(m_appController.CurrentServer, ev.Server, ev.ItemsList);
		}

		#endregion CopyToFromServer

		private void settingsButton_Click(object sender, RoutedEventArgs e)
		{
			// CTRL + Click
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				DiagnosticsWindow diag = new DiagnosticsWindow();
				diag.Owner = this;
				diag.ShowDialog();
			}
			else
			{
				SettingsWindow dlg = new SettingsWindow();
				dlg.Owner = this;
				if (dlg.ShowDialog() == true)
				{
					if (((App)System.Windows.Application.Current).RestoreAppDefaultSettings)
					{
						string restoreDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"RalvizaMedia\TalmeDor");
						// The file is the entry assembly's name plus ".settings" under AppData.
						// File.Delete doesn't throw if the file is absent but does if the folder
						// is missing.
						string filePath = restoreDir + @"\" + System.IO.Path.GetFileNameWithoutExtension(Win.Application.ExecutablePath) + ".settings";
						File.Delete(filePath);
						this.Close();
					}
					else if (m_appController.CurrentRenderer != null)
					{
						m_appController.CurrentRenderer.PhotoSlideshowTimeout = Settings.Default.SlideshowInterval;
					}
				}
			}
		}

		private void helpButton_Click(object sender, RoutedEventArgs e)
		{
			HelpWindow help = new HelpWindow();
			help.Owner = this;
			help.ShowDialog();
		}

		private void reloadButton_Click(object sender, RoutedEventArgs e)
		{
			RefreshUI();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// launch twonkyrenderer
			ThreadPool.QueueUserWorkItem((WaitCallback)LaunchRendererProc, this);
		}

		private void Window_Activated(object sender, EventArgs e)
		{
			// The renderer process is granted the right to take the foreground each time this
			// window is activated.
			AllowSetForegroundWindow(RendererProcessID);
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.F5:
					RefreshUI();
					break;
			}
		}

		//technically in MainWindow loaded event, runs in separate thread 
		private static void LaunchRendererProc(object stateInfo)
		{
			LaunchRendererProc(ProcessWindowStyle.Minimized);
		}

		public static void LaunchRendererProc(ProcessWindowStyle windowsStyle)
		{
			try
			{
				// The launch is skipped while a renderer process is running. With UseShellExecute
				// at its default, the bare file name is found by the shell's search, and any start
				// failure is swallowed.
				if (RendererProcessID != -1)
					return;

				// launch the ralviza renderer
				Process proc = new Process();
				proc.StartInfo.FileName = "twonkyrenderer.exe";
				proc.StartInfo.WindowStyle = windowsStyle;
				proc.Start();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// This re-enumerates processes on every read. It returns the first match's Id, or -1 when
		/// none is running.
		/// </summary>
		public static int RendererProcessID
		{
			get
			{
				int rendererproc = -1;
				Process[] ps = Process.GetProcessesByName("twonkyrenderer");
				if ((ps != null) && (ps.Length > 0)) rendererproc = ps[0].Id;

				return rendererproc;
			}
		}

		/// <summary>
		/// The message goes only to the first matching process; nothing is sent when none is
		/// running.
		/// </summary>
		public static void PostRendererMessage(int msg)
		{
			Process[] ps = Process.GetProcessesByName("twonkyrenderer");
			if ((ps != null) && (ps.Length > 0))
				PostMessage(ps[0].MainWindowHandle,msg,0,0);
		}
	}
}
