/*
 * Builds a bookmark node under a media-type node, copying the server, container and media type
 * from its parent. When the node's name equals the server's translated "playlists" or "slideshows"
 * string, it subscribes to server events, asks for playlists, and replaces itself among the
 * parent's children with one bookmark node per returned container. The replacement runs queued on
 * the dispatcher after construction, or on a BOOKMARKS_RETRIEVED event while subscribed. Hiding
 * goes through the parent's HideChild and UnhideChild, and expanding never fetches children.
 */
using System;

using PVControlPointManagedLibrary;

using System.Windows;
using System.Windows.Controls;

namespace MediaManager.Views
{
    /// <summary>
    /// For StandAlone Player instead of using TreeViewBookmarkViewModel
    /// </summary>
    class TreeViewBookmarksViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// The same object the base class holds in _data, kept here with its container type for
        /// Name and UniqueID.
        /// </summary>
        private PVMediaItemContainerM _item;
        private bool _isHidden;

        public TreeViewBookmarksViewModel(PVMediaItemContainerM item, TreeViewMediaTypeViewModel parentModel)
            : base(parentModel, true)
        {
            _data = _item = item;
            _label = _item.Name;
            _server = parentModel.ParentServer;
            _mediaTypeContainer = parentModel.Data as PVMediaItemContainerM;
            _mediaType = parentModel.MediaType;
            _isBookmarkNode = true;
                        
            // check to see if this is the "last selected bookmark" (the one controlled by the App and stored in settings
            if (Properties.Settings.Default.LastSelectedBookmarkId == _item.UniqueID ||
                    (Properties.Settings.Default.LastSelectedBookmarkId == "" && _item.UniqueID.IndexOf(",0$1$8,") != -1))
            {
                // Selection follows the parent's AutoExpandChildren, so a matching bookmark is
                // selected only when the parent auto-expands. When no ID is stored, any bookmark
                // whose ID contains the fixed marker also counts as a match.
                IsSelected = parentModel.AutoExpandChildren;
            }

            // get the playlists & slideshows lazily
            if (_server != null)
            {
                if (_item.Name == _server.GetTranslatedStringForKey("playlists") ||
                    _item.Name == _server.GetTranslatedStringForKey("slideshows"))
                {
                    // The subscription stays in place until ReplaceSelfWithList removes it, so a
                    // null list here leaves the node waiting for BOOKMARKS_RETRIEVED.
                    _server.MediaServerEvent += new MediaServerEventHandler(_server_MediaServerEvent);
                    PVMediaItemListM list = _server.GetPlaylists(_mediaType);
                    if (list != null)
                    {
                        // Queued, because the caller puts this node among Parent.Children only
                        // after the constructor returns.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => ReplaceSelfWithList(list)));
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when the value changes, and moves the node through its parent, so Parent must
        /// be set before this is assigned.
        /// </summary>
        public bool IsHidden
        {
            get { return _isHidden; }
            set
            {
                if (_isHidden != value)
                {
                    _isHidden = value;
                    if (_isHidden)
                    {
                        Parent.HideChild(this);
                    }
                    else
                    {
                        Parent.UnhideChild(this);
                    }
                }
            }
        }
        public string UniqueID
        {
            get { return _item.UniqueID; }
        }

        /// <summary>
        /// Only BOOKMARKS_RETRIEVED is handled, and it replaces the node at once rather than
        /// queuing like the constructor; other event types are ignored.
        /// </summary>
        private void _server_MediaServerEvent(PVMediaServerM server, PVMediaServerEventM ev)
        {
            switch (ev.EventType)
            {
                case MEDIA_SERVER_M_EVENT.BOOKMARKS_RETRIEVED:
                    {
                        PVMediaItemListM list;
                        if (_server != null)
                        {
                            list = _server.GetPlaylists(_mediaType);
                            if (list != null)
                            {
                                ReplaceSelfWithList(list);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Finds this node in the parent's children by reference, removes it, and inserts the new
        /// nodes at its index in list order. For example, children [A, self, B] with a two-item
        /// list become [A, n0, n1, B]. An empty list just removes the node, and a node no longer
        /// among the children changes nothing beyond dropping the subscription.
        /// </summary>
        private void ReplaceSelfWithList(PVMediaItemListM list)
        {
            _server.MediaServerEvent -= new MediaServerEventHandler(_server_MediaServerEvent);

            for (int i = 0; i < Parent.Children.Count; ++i)
            {
                if (Parent.Children[i] == this)
                {
                    Parent.Children.RemoveAt(i);  // remove self
                    for (int j = 0; j < list.Count; ++j)  // add children in their place
                    {
                        TreeViewBookmarksViewModel newModel =
                                new TreeViewBookmarksViewModel((PVMediaItemContainerM)list[j], (TreeViewMediaTypeViewModel)Parent);

                        Parent.Children.Insert(i + j, newModel);
                    }
                    break;  // break out of for
                }
            }
        }

        public override void LoadChildren()
        {
            _loadedChildren = true;  // so that we don't go loading the child items (won't change user title)
        }
    }
}
