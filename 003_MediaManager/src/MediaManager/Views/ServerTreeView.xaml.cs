/*
 * Shows the media servers of a network as a WPF tree and passes the user's choice of server, media
 * type and container on to the application controller. Assigning ServerList builds the root view
 * model, makes it the DataContext and subscribes to the list, so each newly added server can be
 * hidden, preselected or given its saved hidden and added item IDs. Selection events set the
 * dependency properties, and their change callbacks forward the values to the controller unless
 * Cleanup is running. The hidden servers and per-server item IDs are read from settings in the
 * constructor and written back in Cleanup. IconConverter cuts a 16x16 icon out of a sprite strip.
 */
using MediaManager.Views;
using PVControlPointManagedLibrary;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MediaManager.Views
{
    /// <summary>
    /// Interaction logic for ServerTreeView.xaml
    /// </summary>
    public partial class ServerTreeView : UserControl
    {
  
        /// <summary>
        /// Each property registers a static callback that casts the sender to ServerTreeView and
        /// forwards to an instance handler, so assigning a property is enough to update the
        /// controller.
        /// </summary>
        public static readonly DependencyProperty ServerListProperty = DependencyProperty.Register("ServerList", typeof(PVMediaServerListM), typeof(ServerTreeView), new PropertyMetadata(null, new PropertyChangedCallback(OnServerListChanged)));
        public static readonly DependencyProperty SelectedServerProperty = DependencyProperty.Register("SelectedServer", typeof(PVMediaServerM), typeof(ServerTreeView), new PropertyMetadata(null, new PropertyChangedCallback(OnSelectedServerChanged)));
        public static readonly DependencyProperty SelectedMediaContainerProperty = DependencyProperty.Register("SelectedMediaContainer", typeof(PVMediaItemContainerM), typeof(ServerTreeView), new PropertyMetadata(null, new PropertyChangedCallback(OnSelectedMediaContainerChanged)));
        /// <summary>
        /// Unlike the other properties, this defaults to the image media type rather than null, so
        /// the controller is only told about a type once a tree node supplies one.
        /// </summary>
        public static readonly DependencyProperty SelectedMediaTypeProperty = DependencyProperty.Register("SelectedMediaType", typeof(MEDIA_ITEM_M_TYPE), typeof(ServerTreeView), new PropertyMetadata(MEDIA_ITEM_M_TYPE.M_TYPE_IMAGE, new PropertyChangedCallback(OnSelectedMediaTypeChanged)));
        public static readonly DependencyProperty SelectedContainerProperty = DependencyProperty.Register("SelectedContainer", typeof(PVMediaItemContainerM), typeof(ServerTreeView), new PropertyMetadata(null, new PropertyChangedCallback(OnSelectedContainerChanged)));
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(ServerTreeView), new PropertyMetadata(null, new PropertyChangedCallback(OnSelectedItemChanged)));
        /// <summary>
        /// Raised from the SelectedItem change callback with this control as sender, after server,
        /// container and media type have already been set for the same node.
        /// </summary>
        public event DependencyPropertyChangedEventHandler SelectedItemChanged;

        /// <summary>
        /// Stays null when the running application does not implement IMMAppController.
        /// </summary>
        private MMAppController _appController;
        /// <summary>
        /// Server to preselect when it appears; an empty string means the first local server is
        /// taken instead.
        /// </summary>
        private string _savedLastSelectedServerId;
        /// <summary>
        /// Cleared once a server has been preselected, so later additions do not move the
        /// selection.
        /// </summary>
        private bool _restoreLastSelectedServer;
        /// <summary>
        /// Set only while Cleanup resets the properties, so their callbacks do not push nulls to
        /// the controller.
        /// </summary>
        private bool _cleaningUp;
        /// <summary>
        /// View models removed from the tree by the user or by the saved list; kept so they can be
        /// shown again and saved.
        /// </summary>
        private List<TreeViewServerViewModel> _hiddenServers = new List<TreeViewServerViewModel>();
        /// <summary>
        /// Comma-separated UniqueIds from settings; checked for every server that is added.
        /// </summary>
        private string _hiddenServerIDs;
        private TreeViewNetworkViewModel _rootViewModel;
        private TreeViewItemViewModel _rightClickedViewModel;
        /// <summary>
        /// Entries of the form "id^items", split on '&amp;'; an empty setting yields one empty
        /// entry, which the loops skip.
        /// </summary>
        private string[] _hiddenServerItemArrayFromSettings;
        private string[] _addedServerItemArrayFromSettings;

        public ServerTreeView()
        {
            InitializeComponent();

            if (Application.Current is IMMAppController)
            {
                _appController = (Application.Current as IMMAppController).Controller;
            }

            // Read once here, so settings changed later in the session are not picked up.
            _savedLastSelectedServerId = MediaManager.Properties.Settings.Default.LastSelectedServerId;
            _restoreLastSelectedServer = (null != _savedLastSelectedServerId);
            _hiddenServerIDs = MediaManager.Properties.Settings.Default.HiddenServers;
            _hiddenServerItemArrayFromSettings = MediaManager.Properties.Settings.Default.HiddenServerItems.Split('&');
            _addedServerItemArrayFromSettings = MediaManager.Properties.Settings.Default.AddedServerItems.Split('&');
        }

        /// <summary>
        /// Must run before the settings are saved, since it only writes values into
        /// Settings.Default. Setting ServerList to null unsubscribes and drops the DataContext but
        /// leaves _rootViewModel in place, which is what lets the loops below still read each
        /// server's hidden and added item IDs.
        /// </summary>
        public void Cleanup()
        {
            _cleaningUp = true;

            ServerList = null;
            SetValue(SelectedServerProperty, null);
            SetValue(SelectedMediaContainerProperty, null);
            SetValue(SelectedContainerProperty, null);

            serverTree.ItemsSource = null;

            _cleaningUp = false;

            //save our self to the settings
            string hiddenServerIDs = "";
            // Builds "id,id,...,"; the trailing comma is cut off below. For example, hidden A and
            // B plus an earlier-session ID C that never appeared gives "A,B,C".
            foreach (var server in _hiddenServers)
            {
                hiddenServerIDs = hiddenServerIDs + server.ParentServer.UniqueId + ",";
            }
            // A server hidden in an earlier session that has not appeared in this one stays hidden.
            foreach (string savedID in _hiddenServerIDs.Split(','))
            {
                // A saved ID is kept only when it is not already written from _hiddenServers and
                // the server is not currently shown, so no ID is written twice.
                if (savedID != "" && !_hiddenServers.Any(s => s.ParentServer.UniqueId == savedID) && (_rootViewModel == null || !_rootViewModel.Servers.Any(s => s.ParentServer.UniqueId == savedID)))
                    hiddenServerIDs = hiddenServerIDs + savedID + ",";
            }
            if (hiddenServerIDs != "")
            {
                // Removes the final separator; an empty result stays empty.
                hiddenServerIDs = hiddenServerIDs.Substring(0, hiddenServerIDs.Length - 1);
            }
            MediaManager.Properties.Settings.Default.HiddenServers = hiddenServerIDs;

            string hiddenServerHiddenItemIDs = "";
            string hiddenServerAddedItemIDs = "";

            // Each visible server writes "id^hidden&" and "id^added&", even when its item lists
            // are empty.
            if (_rootViewModel != null)
            {
                foreach (TreeViewServerViewModel serverViewModel in this._rootViewModel.Servers)
                {
                    hiddenServerHiddenItemIDs += serverViewModel.ParentServer.UniqueId + "^" + serverViewModel.HiddenItemIDs + "&";
                    hiddenServerAddedItemIDs += serverViewModel.ParentServer.UniqueId + "^" + serverViewModel.AddedItemIDs + "&";
                }
            }
            // A server not in the tree now, hidden or offline, keeps the entries saved for it.
            foreach (string serverItemPair in _hiddenServerItemArrayFromSettings)
            {
                // The "^" is appended so one ID that merely starts another does not count as a
                // match; entries for servers in the tree were already written above from their
                // current state.
                if (serverItemPair != "" && (_rootViewModel == null || !_rootViewModel.Servers.Any(s => serverItemPair.StartsWith(s.ParentServer.UniqueId + "^"))))
                    hiddenServerHiddenItemIDs += serverItemPair + "&";
            }
            foreach (string serverItemPair in _addedServerItemArrayFromSettings)
            {
                if (serverItemPair != "" && (_rootViewModel == null || !_rootViewModel.Servers.Any(s => serverItemPair.StartsWith(s.ParentServer.UniqueId + "^"))))
                    hiddenServerAddedItemIDs += serverItemPair + "&";
            }

            if (hiddenServerHiddenItemIDs != "")
            {
                // Example: "A^x&B^y&" becomes "A^x&B^y".
                hiddenServerHiddenItemIDs = hiddenServerHiddenItemIDs.Substring(0, hiddenServerHiddenItemIDs.Length - 1);
            }
            if (hiddenServerAddedItemIDs != "")
            {
                hiddenServerAddedItemIDs = hiddenServerAddedItemIDs.Substring(0, hiddenServerAddedItemIDs.Length - 1);
            }

            MediaManager.Properties.Settings.Default.HiddenServerItems = hiddenServerHiddenItemIDs;
            MediaManager.Properties.Settings.Default.AddedServerItems = hiddenServerAddedItemIDs;

        }

        public PVMediaServerListM ServerList
        {
            get { return (PVMediaServerListM)this.GetValue(ServerListProperty); }
            set { this.SetValue(ServerListProperty, value); }
        }

        public PVMediaServerM SelectedServer
        {
            get { return (PVMediaServerM)this.GetValue(SelectedServerProperty); }
            set { this.SetValue(SelectedServerProperty, value); }
        }

        public PVMediaItemContainerM SelectedMediaContainer
        {
            get { return (PVMediaItemContainerM)this.GetValue(SelectedMediaContainerProperty); }
            set { this.SetValue(SelectedMediaContainerProperty, value); }
        }

        public MEDIA_ITEM_M_TYPE SelectedMediaType
        {
            get { return (MEDIA_ITEM_M_TYPE)this.GetValue(SelectedMediaTypeProperty); }
            set { this.SetValue(SelectedMediaTypeProperty, value); }
        }

        public PVMediaItemContainerM SelectedContainer
        {
            get { return (PVMediaItemContainerM)this.GetValue(SelectedContainerProperty); }
            set { this.SetValue(SelectedContainerProperty, value); }
        }

        public object SelectedItem
        {
            get { return this.GetValue(SelectedItemProperty); }
            set { this.SetValue(SelectedItemProperty, value); }
        }

        /// <summary>
        /// Looks only under the selected server and the media type node matching mediaType; returns
        /// false when there is no root model, the selected server has no node, or no container of
        /// that name exists. Children are cast to TreeViewMediaTypeViewModel by the foreach.
        /// </summary>
        public bool SelectContainer(string containerName, MEDIA_ITEM_M_TYPE mediaType)
        {
            if (_rootViewModel == null)
            {
                return false;
            }
            foreach (var serverViewModel in _rootViewModel.Servers)
            {
                if (serverViewModel.ParentServer == this.SelectedServer)
                {
                    foreach (TreeViewMediaTypeViewModel mediaTypeViewModel in serverViewModel.Children)
                    {
                        if (mediaTypeViewModel.MediaType == mediaType)
                        {
                            if (SelectContainer(mediaTypeViewModel, containerName))
                            {
                                return true;
                            }
                        }
                    }
                    // The selected server was found but nothing matched, so other servers are not
                    // searched.
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Depth-first search by container name; only container children are descended into, and
        /// the first match in child order wins.
        /// </summary>
        private bool SelectContainer(TreeViewItemViewModel parentModel, string containerName)
        {
            foreach (var item in parentModel.Children)
            {
                PVMediaItemContainerM container = item.Data as PVMediaItemContainerM;
                if (container != null)
                {
                    if (container.Name == containerName)
                    {
                        // Every ancestor is expanded before the node is selected, so the selected
                        // item is visible in the tree.
                        for (var p = item.Parent; p != null; p = p.Parent)
                        {
                            p.IsExpanded = true;
                        }
                        item.IsSelected = true;
                        return true;
                    }
                    else
                    {
                        if (SelectContainer(item, containerName))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private static void OnServerListChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as ServerTreeView)?.OnServerListChanged(e);
        }

        /// <summary>
        /// The old list is unsubscribed before the new one is hooked up, so only one list feeds
        /// OnServerListChanged at a time. A null list clears the DataContext but keeps the last
        /// _rootViewModel.
        /// </summary>
        private void OnServerListChanged(DependencyPropertyChangedEventArgs e)
        {
            var oldList = e.OldValue as PVMediaServerListM;
            var newList = e.NewValue as PVMediaServerListM;

            if (oldList != null)
            {
                oldList.CollectionChanged -= OnServerListChanged;
            }

            if (newList != null)
            {
                // A fresh root view model per list, so servers hidden earlier in _hiddenServers
                // refer to the previous model's nodes.
                _rootViewModel = new TreeViewNetworkViewModel(newList);
                DataContext = _rootViewModel;
                newList.CollectionChanged += OnServerListChanged;
            }
            else
            {
                DataContext = null;
            }
        }

        private static void OnSelectedServerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as ServerTreeView)?.OnSelectedServerChanged(e);
        }

        private void OnSelectedServerChanged(DependencyPropertyChangedEventArgs e)
        {
            if (!_cleaningUp)
            {
                // A null value is forwarded as is, so deselecting clears the controller's current
                // server.
                _appController.CurrentServer = e.NewValue as PVMediaServerM;
            }
        }

        private static void OnSelectedMediaContainerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as ServerTreeView)?.OnSelectedMediaContainerChanged(e);
        }

        private void OnSelectedMediaContainerChanged(DependencyPropertyChangedEventArgs e)
        {
            if (!_cleaningUp)
            {
                _appController.CurrentMediaTypeContainer = e.NewValue as PVMediaItemContainerM;
            }
        } 

        private static void OnSelectedMediaTypeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as ServerTreeView)?.OnSelectedMediaTypeChanged(e);
        }

        private void OnSelectedMediaTypeChanged(DependencyPropertyChangedEventArgs e)
        {
            // The boxed enum is unboxed into a nullable; a value of any other type gives null and
            // is ignored.
            var newValue = e.NewValue as MEDIA_ITEM_M_TYPE?;
            if (newValue != null && !_cleaningUp)
            {
                _appController.CurrentMediaType = newValue.Value;
            }
        } 

        private static void OnSelectedContainerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as ServerTreeView)?.OnSelectedContainerChanged(e);
        }

        private static void OnSelectedItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as ServerTreeView)?.OnSelectedItemChanged(e);
        }

        /// <summary>
        /// Sets the controller's bookmark to the new container, or to null when there is none or
        /// when its UniqueID contains one of the three excluded segments.
        /// </summary>
        private void OnSelectedContainerChanged(DependencyPropertyChangedEventArgs e)
        {
            if (_cleaningUp)
            {
                return;
            }
            PVMediaItemContainerM newContainer = e.NewValue as PVMediaItemContainerM;
            if (newContainer != null)
            {
                //Special Ralviza container IDs for: 0$1, 0$2 and 0$3 are not valid ones.
                if (newContainer.UniqueID.IndexOf(",0$1,") != -1 || newContainer.UniqueID.IndexOf(",0$2,") != -1 || newContainer.UniqueID.IndexOf(",0$3,") != -1)
                {
                    _appController.CurrentBookmark = null;
                    return;
                }
            }
            _appController.CurrentBookmark = newContainer;
        }

        private void OnSelectedItemChanged(DependencyPropertyChangedEventArgs e)
        {
          // Re-raised with this control as sender so listeners do not depend on the dependency
          // property system.
          SelectedItemChanged?.Invoke(this, new DependencyPropertyChangedEventArgs(ServerTreeView.SelectedItemProperty, e.OldValue, e.NewValue));
        }

        /// <summary>
        /// Server, container and media type are assigned before SelectedItem, so handlers of
        /// SelectedItemChanged read values that match the new node. A server node clears
        /// SelectedContainer and reports the server itself as the selected item.
        /// </summary>
        private void serverTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItemViewModel viewModel = e.NewValue as TreeViewItemViewModel;
            if (viewModel != null)
            {
                SelectedServer = viewModel.ParentServer;
                SelectedMediaContainer = viewModel.ParentMediaContainer;
                SelectedMediaType = viewModel.MediaType;
                if (viewModel.IsServerNode)
                {
                    SelectedContainer = null;
                    SelectedItem = SelectedServer;
                }
                else
                {
                    SelectedContainer = viewModel.Data as PVMediaItemContainerM;
                    SelectedItem = SelectedContainer;
                }
            }
        }

        /// <summary>
        /// Updates server, parent container and media type from the expanded node without touching
        /// SelectedContainer or SelectedItem.
        /// </summary>
        private void serverTreeView_Expanded(object sender, RoutedEventArgs e)
        {
            TreeViewItemViewModel viewModel = e.OriginalSource as TreeViewItemViewModel;
            if (viewModel != null)
            {
                SelectedServer = viewModel.ParentServer;
                SelectedMediaContainer = viewModel.ParentMediaContainer;
                SelectedMediaType = viewModel.MediaType;
            }
        }

        /// <summary>
        /// Reacts only to Add and reads only the first of the new items; removals and resets are
        /// ignored here.
        /// </summary>
        private void OnServerListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            //Workaround for preselecting server which received last at startup
            //and ignoring any newly added servers.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                PVMediaServerM server = e.NewItems[0] as PVMediaServerM;
                if (server != null)
                {
                    // A server listed as hidden is taken out of the root model at once and kept
                    // for showing again or saving.
                    if (_hiddenServerIDs.Contains(server.UniqueId))
                    {
                        var removingServer = this._rootViewModel.RemoveServer(server.UniqueId);
                        if (removingServer != null)
                           _hiddenServers.Add(removingServer);
                    }
                    else
                    {
                        // && binds tighter than ||, so this matches either the saved server while
                        // a restore is pending, or, when the saved ID is empty, any local server.
                        // In the second case the ID is set below, so only the first local server
                        // is chosen.
                        if (_restoreLastSelectedServer && server.UniqueId == _savedLastSelectedServerId || ("" == _savedLastSelectedServerId && server.IsLocal))
                        {
                            _savedLastSelectedServerId = server.UniqueId;
                            //expand te server to get it data!
                            foreach (var viewModel in this.serverTree.ItemsSource)
                            {
                                // Looks up the server's node in the tree's items; if none is there
                                // yet, nothing is expanded, but the restore flag is still cleared.
                                if (_savedLastSelectedServerId == ((TreeViewItemViewModel)viewModel).ParentServer.UniqueId)
                                {
                                    ((TreeViewItemViewModel)viewModel).AutoExpandChildren = true;
                                    ((TreeViewItemViewModel)viewModel).IsExpanded = true;
                                    // AutoExpandChildren is set before IsExpanded so the expansion
                                    // that loads the server's data can open its children as well.
                                    break;
                                }
                            }
                            _restoreLastSelectedServer = false;
                        }

                        //restore hidden items:
                        foreach (string serverItemPair in _hiddenServerItemArrayFromSettings)
                        {
                            if (serverItemPair.StartsWith(server.UniqueId)) //found! restroing hidden items.
                            {
                                // Skips the ID and the '^' separator; for "A^x,y" and ID "A" this
                                // leaves "x,y".
                                string hiddenItems = serverItemPair.Substring(server.UniqueId.Length + 1);
                                foreach (TreeViewServerViewModel serverViewModel in this.serverTree.ItemsSource)
                                {
                                    if (serverViewModel.ParentServer.UniqueId == server.UniqueId)
                                    {
                                        serverViewModel.HiddenItemIDs = hiddenItems;
                                    }
                                }
                            }
                        }

                        //restore bookmarks item:
                        foreach (string serverItemPair in _addedServerItemArrayFromSettings)
                        {
                            // Same form and handling as the hidden items above, but filling
                            // AddedItemIDs from the added-items setting.
                            if (serverItemPair.StartsWith(server.UniqueId)) //found! restoring added items.
                            {
                                string addedItems = serverItemPair.Substring(server.UniqueId.Length + 1);
                                foreach (TreeViewServerViewModel serverViewModel in this.serverTree.ItemsSource)
                                {
                                    if (serverViewModel.ParentServer.UniqueId == server.UniqueId)
                                    {
                                        serverViewModel.AddedItemIDs = addedItems;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts on the node found by the last right-click: a server node is moved out of the tree
        /// into _hiddenServers, a bookmarks node is only flagged hidden, and any other node is left
        /// as it is.
        /// </summary>
        private void hideItemMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (this._rightClickedViewModel is TreeViewServerViewModel)
            {
                var viewModel = this._rightClickedViewModel as TreeViewServerViewModel;
                _hiddenServers.Add(viewModel);
                this._rootViewModel.RemoveServer(viewModel);
            }
            else if (this._rightClickedViewModel is TreeViewBookmarksViewModel)
            {
                var viewModel = this._rightClickedViewModel as TreeViewBookmarksViewModel;
                viewModel.IsHidden = true;
            }
        }

        /// <summary>
        /// Re-adds every hidden server to the current root model and clears the hidden item IDs of
        /// all servers in the tree.
        /// </summary>
        private void showAllHiddenItemsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            foreach (TreeViewServerViewModel serverViewModel in this._hiddenServers)
            {
                this._rootViewModel.AddServer(serverViewModel);
            }
            this._hiddenServers.Clear();
            // Servers hidden in an earlier session that are not here now are shown too, and lose
            // their saved hidden items, once they appear or at the next start.
            _hiddenServerIDs = "";
            _hiddenServerItemArrayFromSettings = new string[0];
            foreach (TreeViewServerViewModel serverViewModel in this._rootViewModel.Servers)
            {
                serverViewModel.HiddenItemIDs = "";
            }
        }

        /// <summary>
        /// Runs before the context menu opens, so the menu handlers know which node was clicked;
        /// clicking outside any TreeViewItem stores null.
        /// </summary>
        private void serverTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem treeViewItem = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;
            this._rightClickedViewModel = treeViewItem != null ? treeViewItem.Header as TreeViewItemViewModel : null;
        }

        /// <summary>
        /// Walks up the visual tree until an element of exactly type T is found; derived types do
        /// not match, and null is returned when the root is passed.
        /// </summary>
        static DependencyObject VisualUpwardSearch<T>(DependencyObject source)
        {
            while (source != null && source.GetType() != typeof(T))
                source = VisualTreeHelper.GetParent(source);

            return source;
        }

        private void serverTree_PreviewDragEnter(object sender, DragEventArgs e)
        {
        }

        private void serverTree_PreviewDragLeave(object sender, DragEventArgs e)
        {
        }

        /// <summary>
        /// Allows a copy only when every dragged item is a container; the first non-container
        /// leaves the effect at None. An empty list still allows a copy.
        /// </summary>
        private void serverTree_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent("PVMediaItemList"))
            {
                var itemList = e.Data.GetData("PVMediaItemList") as PVMediaItemListM;
                if (itemList != null)
                {
                    foreach (PVMediaItemM mediaObject in itemList)
                    {
                        if (!mediaObject.IsContainer) 
                        {
                            return;
                        }
                    }
                    e.Effects = DragDropEffects.Copy;
                }
            }

        }

        /// <summary>
        /// Only a drop that DragOver accepted as Copy, with a server selected, is handled; each
        /// dropped item is added under that server's node with the current media type.
        /// </summary>
        private void serverTree_Drop(object sender, DragEventArgs e)
        {
            if (e.Effects == DragDropEffects.Copy && this.SelectedServer != null)
            {
                if (e.Data.GetDataPresent("PVMediaItemList"))
                {
                    foreach (TreeViewServerViewModel serverViewModel in this.serverTree.Items)
                    {
                        if (serverViewModel.ParentServer == SelectedServer)
                        {
                            var itemList = e.Data.GetData("PVMediaItemList") as PVMediaItemListM;
                            if (itemList != null)
                            {
                               foreach (PVMediaItemM mediaObject in itemList)
                               {
                                   // The cast gives null for a non-container item, which DragOver
                                   // kept out by refusing the drop.
                                   serverViewModel.AddChild(mediaObject as PVMediaItemContainerM, SelectedMediaType);
                               }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A one-way converter from an icon index to a 16x16 cut-out of the server bitmap strip.
    /// </summary>
    [ValueConversion(typeof(Int32), typeof(CroppedBitmap))]
    public class IconConverter : IValueConverter
    {
        /// <summary>
        /// The strip is loaded anew for each call. Index 3 gives the square starting at x = 48, and
        /// negative indexes are clamped to the first icon.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            BitmapImage _bitmapSource = new BitmapImage();
            _bitmapSource.BeginInit();
            _bitmapSource.UriSource = new Uri("pack://application:,,,/Images/ServerBitmaps16.png");
            _bitmapSource.EndInit();
            CroppedBitmap croppedBitmap = new CroppedBitmap(_bitmapSource, new Int32Rect(Math.Max((int)value, 0) * 16, 0, 16, 16));
            return croppedBitmap;
        }

        /// <summary>
        /// Not supported, so bindings using this converter have to be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
