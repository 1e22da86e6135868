using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using MediaManager;
using MediaManager.Locale;
using MediaManager.Properties;
using PVControlPointManagedLibrary;


namespace MediaManager.Controls
{
    public partial class ServerSelector : UserControl
    {


        #region Dependency Properties

        // PVMediaServerListM
        public static readonly DependencyProperty ServerListProperty =
            DependencyProperty.Register("ServerList", typeof(PVMediaServerListM),
            typeof(ServerSelector), new PropertyMetadata(null, OnServerListChanged));


        // PVMediaServer
        public static readonly DependencyProperty SelectedServerProperty =
            DependencyProperty.Register("SelectedServer", typeof(PVMediaServerM),
            typeof(ServerSelector),
            new PropertyMetadata(null, OnSelectedServerChanged));
		
		#endregion

        #region Private Data Members
        private MMAppController _appController = null;
        private ObservableCollection<PVMediaServerM> _filteredServerList = new ObservableCollection<PVMediaServerM>();
        private bool _cleaningUp = false;
        private string _savedLastSelectedServerId = null;
        private string _hiddenServerIDs; // keep track of hidden servers so they stay hidden upon restart
        private List<PVMediaServerM> _expiredServers = new List<PVMediaServerM>();
        private bool _ignoreServerSelectionChange = false;
        private bool _defaultSelInProgress = false;
        #endregion

        #region ServerSelector Implementation
        public ServerSelector()
        {
            _hiddenServerIDs = Settings.Default.HiddenServers;
			InitializeComponent();

            comboBox.ItemsSource = _filteredServerList;   // better to keep full list and filter elements in view, since it could
                                                          // be difficult for Blend users to set up a filtered collection in their project

            // handle event raised when media server list is updated in controller
            MMAppController appController = ((Application.Current as IMMAppController) != null) ? (Application.Current as IMMAppController).Controller : null;
            // Outside an IMMAppController application, _appController stays null and no controller
            // events are subscribed.
            if (appController != null)
            {
                _appController = appController;
                _appController.CurrentServerChanged += new DependencyPropertyChangedEventHandler(controller_CurrentServerChanged);
                _appController.ExpiredServerDetected += controller_ExpiredServerDetected;
            }

            _savedLastSelectedServerId = Settings.Default.LastSelectedServerId;
        }

        public void Cleanup()
        {
            Settings.Default.HiddenServers = _hiddenServerIDs;
            // The flag makes OnSelectedServerChanged skip the combo box sync and the controller
            // update. Setting ServerList to null also detaches the collection handler from the old
            // list.
            _cleaningUp = true;
            SelectedServer = null;
            ServerList = null;
            _cleaningUp = false;
        }


        public PVMediaServerListM ServerList
        {
            get { return (PVMediaServerListM)GetValue(ServerListProperty); }
            set { SetValue(ServerListProperty, value); }
        }

        public PVMediaServerM SelectedServer
        {
            get { return (PVMediaServerM)GetValue(SelectedServerProperty); }
            set { SetValue(SelectedServerProperty, value); }
        }

        private static void OnServerListChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ServerSelector ctrl = sender as ServerSelector;
            if (ctrl != null)
            {
                ctrl.OnServerListChanged(e);
            }
        }

        private void OnServerListChanged(DependencyPropertyChangedEventArgs e)
        {
            PVMediaServerListM oldServerList = e.OldValue as PVMediaServerListM;
            PVMediaServerListM newServerList = e.NewValue as PVMediaServerListM;

            // configure collection changed callback
            if (oldServerList != null)
            {
                oldServerList.CollectionChanged -= OnServerListCollectionChanged;
            }
            if (newServerList != null)
            {
                // Only Add notifications fill _filteredServerList, so servers already in
                // newServerList are not copied in.
                newServerList.CollectionChanged += OnServerListCollectionChanged;
            }
        }

        private static void OnSelectedServerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ServerSelector ctrl = sender as ServerSelector;
            if (ctrl != null)
            {
                ctrl.OnSelectedServerChanged(e);
            }
        }

        private void OnSelectedServerChanged(DependencyPropertyChangedEventArgs e)
        {
            if (_cleaningUp || _ignoreServerSelectionChange)
                return;
            
            PVMediaServerM newMediaServer = comboBox.SelectedItem as PVMediaServerM;
            if (newMediaServer != SelectedServer)
            {
                // this can be the case if controller updates selection, e.g. due to server rediscovery
                _ignoreServerSelectionChange = true;
                comboBox.SelectedItem = SelectedServer;
                _ignoreServerSelectionChange = false;
            }

            PVMediaServerM server = e.NewValue as PVMediaServerM;
            
            _appController.CurrentServer = server;
            // Only servers whose Manufacturer contains "PriroRix" enable the settings button.
            serverSettingsButton.IsEnabled = server != null && server.Manufacturer.Contains("PriroRix");
        }

        void controller_CurrentServerChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // We listen to the controller's notification so the control can react to selection changes made in the controller 
            // (e.g. from the implicit server search)
            PVMediaServerM server = e.NewValue as PVMediaServerM;
            // OnSelectedServerChanged writes to CurrentServer, which raises this event again.
            // Comparing first ends that round trip.
            if (SelectedServer != server)
            {
                SelectedServer = server;
            }
        }

        void controller_ExpiredServerDetected(object sender, EventArgs e)
        {
            ExpiredServerEventArgs args = e as ExpiredServerEventArgs;
            if (args != null)
            {
                // don't remove the PC Engine from the list due to expiration
                if (!(args.Server.IsLocal && args.Server.Manufacturer.Contains("PriroRix")))
                {
                    System.Windows.MessageBox.Show(String.Format(UIStrings.ExpiredServerMessage, args.Server.Name));
                    // The server leaves only the view, not ServerList, so showServers_Click can
                    // bring it back.
                    _expiredServers.Add(args.Server);
                    _filteredServerList.Remove(args.Server);
                    SelectedServer = null;
                    _appController.CurrentServer = null;
                }
            }
        }


        private void serverSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_defaultSelInProgress)
            {
                // user didn't select a server explicitly, so don't save it
                return;
            }

            if (e.AddedItems.Count > 0)
            {
                SelectedServer = e.AddedItems[0] as PVMediaServerM;
                // Only a choice that reaches here is remembered as the last selected server.
                _savedLastSelectedServerId = SelectedServer.UniqueId;
            }
        }


        // watch changes to the server list so the selector items can be updated
        private void OnServerListCollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                PVMediaServerM addedServer = e.NewItems[0] as PVMediaServerM;
                if (addedServer != null && !addedServer.IsBeamServer && !_hiddenServerIDs.Contains(addedServer.UniqueId))
                {
                    // if local, put first in list, otherwise just append
                    if (addedServer.IsLocal)
                    {
                        // Keeps a local server at index 0. Items added by showServers_Click are
                        // appended instead.
                        _filteredServerList.Insert(0, addedServer);
                    }
                    else
                    {
                        _filteredServerList.Add(addedServer);
                    }

                    // if it's our favorite server, select it
                    if (addedServer.UniqueId == _savedLastSelectedServerId || ("" == _savedLastSelectedServerId && addedServer.IsLocal))
                    {
                        // This goes through serverSelect_SelectionChanged, which sets
                        // SelectedServer and saves the same id again.
                        comboBox.SelectedItem = addedServer;
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // if SelectedServer is removed, set it to null in order to fire events appropriately
                PVMediaServerM removedServer = e.OldItems[0] as PVMediaServerM;
                if (removedServer != null)
                {
                    // Removing the item can change the combo box selection and run
                    // serverSelect_SelectionChanged, which overwrites the remembered id. Restoring
                    // it keeps the user's choice so the server is reselected if it is discovered
                    // again.
                    string saveSel = _savedLastSelectedServerId;
                    _filteredServerList.Remove(removedServer);
                    _savedLastSelectedServerId = saveSel;

                    if (SelectedServer == removedServer)
                    {
                        SelectedServer = null;
                        if (0 < _filteredServerList.Count())
                        {
                            // user didn't select
                            _defaultSelInProgress = true;
                            SelectedServer = _filteredServerList[0];
                            comboBox.SelectedItem = _filteredServerList[0];
                            _defaultSelInProgress = false;
                        }
                    }
                }
            }
        }


        private void hideServer_Click(Object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            PVMediaServerM server = mi.DataContext as PVMediaServerM;
            if (server != null)
            {
                if (comboBox.SelectedItem == server)
                {
                    // The selection moves to another entry before removal: index 0, or 1 if the
                    // hidden server was at 0. The move comes through
                    // serverSelect_SelectionChanged, so it is saved as the favourite.
                    comboBox.SelectedIndex = (comboBox.SelectedIndex != 0) ? 0 : 1;
                }

                // Ids are kept as one semicolon-terminated string, e.g. "a;b;", and are checked
                // with Contains when servers are added.
                _hiddenServerIDs += (server.UniqueId + ";");
                _filteredServerList.Remove(server);
            }
        }

        private void showServers_Click(Object sender, RoutedEventArgs e)
        {
            // Every server in ServerList that is not shown is appended, without the IsBeamServer
            // and local-first rules used on Add.
            _hiddenServerIDs = "";
            foreach (PVMediaServerM server in ServerList)
            {
                if (!_filteredServerList.Contains(server))
                {
                    _filteredServerList.Add(server);
                }
            }
        }

		private void serverSettingsButton_Click(object sender, RoutedEventArgs e)
		{
            PVMediaServerM server = _appController.CurrentServer;

            LaunchServerSettings(server);
		}

		public void LaunchServerSettings(PVMediaServerM server)
		{
            string settingsURL;
			ServerVersionInfo info = new ServerVersionInfo();
			server.GetVersion(info);

			// Version 6.1 or later uses /webconfig, e.g. 6.1 or 7.0 gives /webconfig and 6.0 or
			// 5.9 gives /config.
			if (info.majorVersion > 6 || (info.majorVersion == 6 && info.minorVersion >= 1))
			{
				settingsURL = server.BaseURL + "/webconfig";
			}
			else
			{
				settingsURL = server.BaseURL + "/config";
			}

			Uri settingsUri;
			// Only absolute http or https URLs reach Process.Start. Any other BaseURL does
			// nothing.
			if (!Uri.TryCreate(settingsURL, UriKind.Absolute, out settingsUri) ||
				(settingsUri.Scheme != Uri.UriSchemeHttp && settingsUri.Scheme != Uri.UriSchemeHttps))
			{
				return;
			}

			// A launch failure is swallowed, so the click then does nothing.
			try
			{
				System.Diagnostics.Process.Start(settingsUri.AbsoluteUri);
			}
			catch (System.Exception)
			{
			}
		}

        #endregion
     }
}
