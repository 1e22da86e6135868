/*
 * Keeps an observable list of server nodes in step with a library server list, for binding as the
 * roots of the tree. The constructor subscribes to the list's collection changes. Each added
 * server gets a new node, placed first if the server is local and last otherwise. Other code can
 * also add or remove nodes directly, either by node or by server unique ID.
 */
using System.Collections.ObjectModel;
using System;
using System.Windows.Forms;
using Disc;
using System.Windows;
using PVControlPointManagedLibrary;
using System.Collections.Generic;
using System.Xml;
using TalmeDor;

namespace MediaManager.Views
{
    class TreeViewNetworkViewModel
    {
        PVControlPointManagedLibrary.PVMediaServerListM _pvmslm;
        ObservableCollection<TreeViewServerViewModel> _servers;
        public TreeViewNetworkViewModel(PVControlPointManagedLibrary.PVMediaServerListM pvmslm)
        {
            _servers = new ObservableCollection<TreeViewServerViewModel>();
            _pvmslm = pvmslm;

            // Only later Add notifications create nodes. Servers already in the list at
            // construction time are not added here.
            _pvmslm.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(OnServerListChanged);
        }
        public ObservableCollection<TreeViewServerViewModel> Servers
        {
            get
            {
                return _servers;
            }
        }

        public void RemoveServer(TreeViewServerViewModel server)
        {
            _servers.Remove(server);
        }
        /// <summary>
        /// Removes only the first node whose server ID matches and returns it, or returns null when
        /// none matches.
        /// </summary>
        public TreeViewServerViewModel RemoveServer(string uniqueID)
        {
            TreeViewServerViewModel ret = null;
            for (int i = 0; i < _servers.Count; i++)
            {
                if (_servers[i].ParentServer.UniqueId == uniqueID)
                {
                    ret = _servers[i];
                    _servers.RemoveAt(i);
                    break;
                }
            }
            return ret;
        }

        public void AddServer(TreeViewServerViewModel server)
        {
            _servers.Add(server);
        }

        void OnServerListChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    // Only the first new item is used, so an Add notification that carries several
                    // servers creates just one node.
                    PVMediaServerM result = e.NewItems[0] as PVMediaServerM;

                    if (result != null)
                    {
                        TreeViewServerViewModel item = new TreeViewServerViewModel(result);
                        // Local servers are inserted at index 0, so the most recently added local
                        // server ends up on top.
                        if (result.IsLocal == true)
                        {
                            _servers.Insert(0, item);
                        }
                        else
                        {
                            _servers.Add(item);
                        }

                    }
                    break;
                default:
                    break;
            }
        }
    }
}
