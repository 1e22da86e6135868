using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

using MediaManager;
using MediaManager.Locale;
using MediaManager.Properties;

using PVControlPointManagedLibrary;

namespace MediaManager.Controls
{
    /// <summary>
    /// Interaction logic for ServerSelector.xaml
    /// </summary>
    public partial class ServerSelector : UserControl
    {
        #region Properties

        public static readonly DependencyProperty ServerListProperty = DependencyProperty.Register(
          "ServerList",
          typeof(PVMediaServerListM),
          typeof(ServerSelector),
          new PropertyMetadata(null, OnServerListChanged)
    );

        public static readonly DependencyProperty SelectedServerProperty = DependencyProperty.Register(
            "SelectedServer",
            typeof(PVMediaServerM),
            typeof(ServerSelector),
            new PropertyMetadata(null, OnSelectedServerChanged)
            );
        #endregion
    
        private MMAppController _appController;

        private bool _cleaningUp = false;

        private string _savedLastSelectedServerId;

        private string _hiddenServerIDs;

        private ObservableCollection<PVMediaServerM> _filteredServerList = new ObservableCollection<PVMediaServerM>();

        private List<PVMediaServerM> _expiredServers = new List<PVMediaServerM>();
        private bool _ignoreServerSelectionChange = false;

        private bool _defaultSelInProgress = false;

        /// <summary>
        /// Constructor
        /// </summary>
        public ServerSelector()
        {
            _hiddenServerIDs = Settings.Default.HiddenServers;

            try
            {
                InitializeComponent();
            }
            catch (Exception)
            {
            }

            // The dropdown only shows _filteredServerList. Every add, remove or hide goes through
            // this collection.
            comboBox.ItemsSource = _filteredServerList;

            // Save off the App controller (if it exists).
            if (Application.Current is IMMAppController)
            {
                _appController = (Application.Current as IMMAppController).Controller;
                _appController.CurrentServerChanged += new DependencyPropertyChangedEventHandler(controller_CurrentServerChanged);
                _appController.ExpiredServerDetected += new EventHandler(controller_ExpiredServerDetected);
            }

            _savedLastSelectedServerId = Settings.Default.LastSelectedServerId;
        }

        public void Cleanup()
        {
            // Hidden ids are written to the settings object here. They are read only in the
            // constructor.
            MediaManager.Properties.Settings.Default.HiddenServers = _hiddenServerIDs;

            _cleaningUp = true;
            SelectedServer = null;
            // Clearing ServerList unhooks CollectionChanged from the old list through
            // OnServerListChanged.
            ServerList = null;
            _cleaningUp = false;
        }

        #region Property accessors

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

        #endregion

        /// <summary>
        /// Fires when the ServerList property is set. Hook into CollectionChanged for the list.
        /// </summary>
        private static void OnServerListChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var instance = sender as ServerSelector;

            if (instance != null)
            {
                instance.OnServerListChanged(e);
            }
        }

        private void OnServerListChanged(DependencyPropertyChangedEventArgs e)
        {
            var oldCollection = e.OldValue as PVMediaServerListM;
            var newCollection = e.NewValue as PVMediaServerListM;
            if (oldCollection != null)
            {
                // Unhooking stops a replaced list from still adding servers to the dropdown.
                oldCollection.CollectionChanged -= this.OnServerListCollectionChanged;
            }

            if (newCollection != null)
            {
                newCollection.CollectionChanged += this.OnServerListCollectionChanged;
            }
        }

        private static void OnSelectedServerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var instance = sender as ServerSelector;

            if (instance != null)
            {
                instance.OnSelectedServerChanged(e);
            }
        }

        /// <summary>
        /// Process SelectedServer changes. Drive the UI and current controller server based on them.
        /// </summary>
        private void OnSelectedServerChanged(DependencyPropertyChangedEventArgs e)
        {
            // If we're in the middle of cleanup, don't do any of this.
            if (_cleaningUp || _ignoreServerSelectionChange)
            {
                // During Cleanup this also skips the combo box and controller update, so clearing
                // SelectedServer there leaves the controller's CurrentServer as it was.
                return;
            }

            // Set the combo-box's selection based on this.
            PVMediaServerM item = comboBox.SelectedItem as PVMediaServerM;
            if (item != SelectedServer)
            {
                // Setting SelectedItem raises SelectionChanged, which can set SelectedServer
                // again. The flag makes that nested OnSelectedServerChanged return early.
                _ignoreServerSelectionChange = true;

                comboBox.SelectedItem = SelectedServer;

                _ignoreServerSelectionChange = false;
            }

            // Set the current controller server based on this.
            PVMediaServerM server = e.NewValue as PVMediaServerM;
            // SelectedServer and the controller's CurrentServer update each other. Comparing
            // before assigning ends that cycle after one round.
            if (server != _appController.CurrentServer)
            {
                _appController.CurrentServer = server;
            }
            // The null check comes first because Manufacturer is read only when there is a server.
            serverSettingsButton.IsEnabled = (null != server && server.Manufacturer.Contains("PriroRix"));
        }

        private void controller_CurrentServerChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var newServer = e.NewValue as PVMediaServerM;
            // The inequality check breaks the loop with OnSelectedServerChanged, which writes
            // CurrentServer back.
            if (SelectedServer != newServer)
            {
                SelectedServer = newServer;
            }
        }

        private void controller_ExpiredServerDetected(object sender, EventArgs e)
        {
            var args = e as ExpiredServerEventArgs;

            if (args != null)
            {
                // Only give the use the "current server has expired" message if it's NOT a local server,
                // or if it's a local server that is NOT a PriroRix/Ralviza local server. PV Local servers
                // are just local transcoders, and have no UI for ownership, so we don't want to trigger
                // "Your server has expired" messages when a server is removed.
                if (!args.Server.IsLocal || !args.Server.Manufacturer.Contains("PriroRix"))
                {
                    MessageBox.Show(String.Format(UIStrings.ExpiredServerMessage, args.Server.Name));

                    _expiredServers.Add(args.Server);
                    // The expired server leaves the dropdown. SelectedServer = null then clears
                    // the combo box and the controller's CurrentServer.
                    _filteredServerList.Remove(args.Server);

                    SelectedServer = null;

                    _appController.CurrentServer = null;
                }
            }
        }

        /// <summary>
        /// Process selection changes on the server selector. Set the selected server field based
        /// on these; all other server management is driven off of the selected server.
        /// </summary>
        private void serverSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_defaultSelInProgress)
            {
                return;
            }

            if (e.AddedItems.Count > 0)
            {
                // A null added item is ignored and SelectedServer is kept.
                if (e.AddedItems[0] == null)
                {
                    return;
                }
                
                PVMediaServerM newServer = e.AddedItems[0] as PVMediaServerM;
                // Servers are compared by UniqueId, so choosing the same server again changes
                // nothing.
                if (null == SelectedServer || newServer.UniqueId != SelectedServer.UniqueId)
                {
                    SelectedServer = newServer;
                    // This is the id used to pick the server again when UpdateServerList or a
                    // later Add sees it.
                    _savedLastSelectedServerId = SelectedServer.UniqueId;
                }
            }
        }

        public void AddServerToDropdownList(PVMediaServerM addedServer)
        {
            // A server already shown is skipped: both the ServerList notifications and
            // UpdateServerList add servers here.
            if (null != addedServer && !addedServer.IsBeamServer && !_hiddenServerIDs.Contains(addedServer.UniqueId)
                && !_filteredServerList.Contains(addedServer))
            {
                // Add local servers to the top of the list
                if (addedServer.IsLocal)
                {
                    // Local servers go to the top, so the newest one comes first. Locals A and
                    // then B give [B, A, ...].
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

        public void UpdateServerList()
        {
            // Clearing drops the combo box selection. SelectionChanged then has no added item, so
            // SelectedServer is kept.
            _filteredServerList.Clear();

            PVMediaServerListM unfilteredList = PVControlPointM.GetInstance().GetServerList();
            int unfilteredCount = unfilteredList.Count();

            for (int i = 0; i < unfilteredCount; i++)
            {
                PVMediaServerM server = unfilteredList.GetServer(i);
                AddServerToDropdownList(server);
            }

            // Look at unfiltered results... it's possible that the "savedLastSelectedServerId" is a server we don't show
            // in the UI (e.g. a "beam" server), so doing this test on the filtered set won't work because the index
            // won't show what we expect, and we won't retain the past selection properly.
            for (int i = 0; i < unfilteredCount; i++)
            {
                PVMediaServerM server = unfilteredList.GetServer(i);
                if (server.UniqueId == _savedLastSelectedServerId || ("" == _savedLastSelectedServerId && server.IsLocal))
                {
                    // An item that is not in the dropdown, such as a beam server, leaves
                    // SelectedIndex at -1, and the fallback below handles that.
                    comboBox.SelectedItem = server;
                    break;
                }
            }

            // Select the first server in the list, if there aren't any servers, or we can't find the previously
            // selected server.
            if (-1 == comboBox.SelectedIndex && 0 < unfilteredCount)
            {
                // Setting the selected item will overwrite the saved server ID with this new server, so save that off,
                // then set it again after this. We don't want a first run to completely wipe out the last selected server.
                string savedIDBackup = _savedLastSelectedServerId;
                // A change of selection index here goes through serverSelect_SelectionChanged,
                // which records the new server's id.
                comboBox.SelectedIndex = 0;
                _savedLastSelectedServerId = savedIDBackup;
            }
        }

        private void OnServerListCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The control point changes its list on its own thread; the dropdown list is changed
            // on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so the control point thread waits until the UI thread has
                // handled the change. The re-entered call passes CheckAccess.
                Dispatcher.Invoke(new Action(() => OnServerListCollectionChanged(sender, e)));
                return;
            }

            if (NotifyCollectionChangedAction.Add == e.Action)
            {
                // Only the first item of an Add or Remove is handled. Reset, Replace and Move
                // changes are ignored.
                var added = e.NewItems[0] as PVMediaServerM;
                AddServerToDropdownList(added);
            }
            else if (NotifyCollectionChangedAction.Remove == e.Action)
            {
                var removed = e.OldItems[0] as PVMediaServerM;
                if (null != removed)
                {
                    // Removing the item can move the combo box selection, and a selection change
                    // with a new item makes serverSelect_SelectionChanged overwrite the saved id.
                    // The id is restored so the removed server is picked again if it comes back.
                    string savedId = _savedLastSelectedServerId;
                    _filteredServerList.Remove(removed);
                    _savedLastSelectedServerId = savedId;

                    if (SelectedServer == removed)
                    {
                        // Going through null first clears the combo box selection and the
                        // controller's CurrentServer before the fallback is chosen.
                        SelectedServer = null;
                        if (0 < _filteredServerList.Count())
                        {
                            // While this flag is set, serverSelect_SelectionChanged returns at
                            // once, so this fallback pick does not replace the saved favorite id.
                            _defaultSelInProgress = true;
                            SelectedServer = _filteredServerList[0];
                            comboBox.SelectedItem = _filteredServerList[0];
                            _defaultSelInProgress = false;
                        }
                    }
                }
            }
        }

        private void hideServer_Click(object sender, RoutedEventArgs e)
        {
            PVMediaServerM itemToHide = (sender as MenuItem).DataContext as PVMediaServerM;
            if (null != itemToHide)
            {
                if (comboBox.SelectedItem == itemToHide)
                {
                    // The selection moves off the hidden item before it is removed. Index 0 moves
                    // to 1, and any other index moves to 0. That change also replaces the saved
                    // favorite id.
                    comboBox.SelectedIndex = comboBox.SelectedIndex == 0 ? 1 : 0;
                }
                // Hidden ids are kept as one string with a ';' after each id. Hiding "a" and then
                // "b" gives "a;b;".
                _hiddenServerIDs += itemToHide.UniqueId + ";";
                _filteredServerList.Remove(itemToHide);
            }
        }

        private void showServers_Click(object sender, RoutedEventArgs e)
        {
            _hiddenServerIDs = "";
            // Servers that come back are appended at the end without any selection. Local servers
            // are not moved to the top.
            foreach (PVMediaServerM server in ServerList)
            {
                if (!server.IsBeamServer && !_filteredServerList.Contains(server))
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
            string url;
            ServerVersionInfo versionInfo = new ServerVersionInfo();
            server.GetVersion(versionInfo);

            // Server versions 6.1 and later need to launch at http://<ip:port>/webconfig, older ones at /config.
            if (versionInfo.majorVersion > 6 ||
                (6 == versionInfo.majorVersion && versionInfo.minorVersion >= 1))
            {
                // Worked example: version 6.1 or 7.0 gives "/webconfig", and 6.0 gives "/config".
                url = server.BaseURL + "/webconfig";
            }
            else
            {
                url = server.BaseURL + "/config";
            }

            Uri settingsUri;
            // Only absolute http or https URLs reach Process.Start. Any other BaseURL does
            // nothing.
            if (!Uri.TryCreate(url, UriKind.Absolute, out settingsUri) ||
                (settingsUri.Scheme != Uri.UriSchemeHttp && settingsUri.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }

            // The shell opens the URL in the default browser. A launch failure is swallowed, so
            // the click then does nothing.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(settingsUri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }
}
