/*
 * Tree node for a media-type container under a server node. It lazily lists the container's child
 * containers as bookmark nodes, lets some of them be hidden, and adds extra ones by unique ID.
 * Hidden and added IDs round-trip as %-separated strings through HiddenItemIDs and AddedItemIDs.
 * Added IDs are fetched one at a time: AddNextChild sends a single-item request to the parent's
 * server, and ParentServer_MediaServerEvent handles the result or the error before starting the
 * next request. Loaded children arrive either at once or through collection-change events on the
 * container's lazily loaded list.
 */
using System;
using System.Windows.Forms;
using Disc;
using System.Windows;
using System.ComponentModel;
using PVControlPointManagedLibrary;
using System.Collections.Generic;
using TalmeDor;

namespace MediaManager.Views
{
    class TreeViewMediaTypeViewModel : TreeViewItemViewModel
    {
        PVControlPointManagedLibrary.PVMediaItemContainerM _item;
        PVControlPointManagedLibrary.PVLazyLoadedMediaItemListM _containerChildren = null;

        /// <summary>
        /// Requires a server-node parent. The server is copied from that parent so ParentServer
        /// also works on this node.
        /// </summary>
        public TreeViewMediaTypeViewModel(PVControlPointManagedLibrary.PVMediaItemContainerM item,
            TreeViewServerViewModel parentModel)
            : base(parentModel, true)
        {
            _data = _mediaTypeContainer = _item = item;
            _label = _item.Name;
            _server = parentModel.ParentServer; 
            _isMediaTypeContainerNode = true;
            // The UniqueID markers are checked in the order audio, video, image, and the first
            // match wins. A container with none of them keeps its own Type.
            if (item.UniqueID.IndexOf(",0$1,") != -1)
            {
                _mediaType = MEDIA_ITEM_M_TYPE.M_AUDIO;
            }
            else if (item.UniqueID.IndexOf(",0$2,") != -1)
            {
                _mediaType = MEDIA_ITEM_M_TYPE.M_VIDEO;
            }
            else if (item.UniqueID.IndexOf(",0$3,") != -1)
            {
                _mediaType = MEDIA_ITEM_M_TYPE.M_IMAGE;
            }
            else
            {
                _mediaType = item.Type;    
            }
        }

        public PVControlPointManagedLibrary.PVMediaItemContainerM Container
        {
            get
            {
                return _item;
            }
        }

        #region Bookmarks (hiding a child)
        public override void HideChild(TreeViewItemViewModel child)
        {
            // The child is recorded as hidden even when it is not in Children yet. This is how
            // AddChildInternal keeps newly built nodes out of the visible list.
            _hiddenChildren.Add(child);
            if (this.Children.Contains(child))
            {
                this.Children.Remove(child);
            }
        }

        public override void UnhideChild(TreeViewItemViewModel child)
        {
            if (_hiddenChildren.Contains(child))
            {
                _hiddenChildren.Remove(child);
                // The child goes back at the end of Children, not at its former position.
                this.Children.Add(child);
            }
        }

        /// <summary>
        /// Restores every hidden child, in the order it was hidden, and empties the hidden list.
        /// The stored previously hidden IDs are kept, so children created later are still hidden.
        /// </summary>
        public void UnhideAllChildren()
        {
            foreach (TreeViewItemViewModel child in _hiddenChildren)
            {
                this.Children.Add(child);
            }
            _hiddenChildren.Clear();
        }

        List<TreeViewItemViewModel> _hiddenChildren = new List<TreeViewItemViewModel>();
        string _previouslyHiddenChildrenIDs = "";
        /// <summary>
        /// Returns the ids of hidden items, separated by "%".
        /// </summary>
        public string HiddenItemIDs
        {
            // Example: hidden children with IDs a and b give "a%b", and no hidden children give an
            // empty string. The foreach casts each hidden child to a bookmark node, so every entry
            // must be one.
            get
            {
                string ret = "";
                foreach (TreeViewBookmarksViewModel child in _hiddenChildren)
                {
                    ret += child.UniqueID + "%";
                }
                if (ret != "")
                {
                    ret = ret.Substring(0, ret.Length - 1);
                }
                return ret;
            }
            set
            {
                // The string is kept so that children created later by AddChildInternal are hidden
                // as well. Matching checks whether the child's ID occurs anywhere in the stored
                // string.
                _previouslyHiddenChildrenIDs = value;
                // i advances only when the child stays, because HideChild removes the current
                // child and shifts the next one into slot i.
                for (int i = 0; i < this.Children.Count; )
                {
                    TreeViewBookmarksViewModel curr = this.Children[i] as TreeViewBookmarksViewModel;
                    if (curr != null && _previouslyHiddenChildrenIDs.Contains(curr.UniqueID))
                    {
                        this.HideChild(curr);
                    }
                    else
                    {
                        ++i;
                    }
                }
            }
        }
        #endregion

        #region Inserting Child
        List<TreeViewBookmarksViewModel> _addedChildren = new List<TreeViewBookmarksViewModel>();
        int _addedChildRequestID = -1;
        /// <summary>
        /// Skips a container whose UniqueID is already among the added children. Otherwise it
        /// builds the node, hidden or shown, and records it.
        /// </summary>
        public void AddChild(PVControlPointManagedLibrary.PVMediaItemContainerM container)
        {
            foreach (TreeViewBookmarksViewModel curr in _addedChildren)
            {
                if (curr.UniqueID == container.UniqueID)
                {
                    // Do not add duplicates
                    return;
                }
            }

            _addedChildren.Add(AddChildInternal(container));
        }
        /// <summary>
        /// Returns the ids of added items, separated by "%".
        /// </summary>
        public string AddedItemIDs
        {
            // Joined the same way as HiddenItemIDs. Only children that came through AddChild
            // appear here; children loaded from the container do not.
            get
            {
                string ret = "";
                foreach (TreeViewBookmarksViewModel child in _addedChildren)
                {
                    ret += child.UniqueID + "%";
                }
                if (ret != "")
                {
                    ret = ret.Substring(0, ret.Length - 1);
                }
                return ret;
            }
            set
            {
                if (value != null)
                {
                    // A null value is ignored. The IDs are queued, but fetching only starts once
                    // loading has removed the placeholder.
                    _childrenToAdd = value.Split(new char[] { '%' });
                    this.AddNextChild();
                }
            }
        }
        string[] _childrenToAdd;
        #endregion
        #region LazyLoadChild
        /// <summary>
        /// Runs only once. While the container's list has nothing loaded, the placeholder stays and
        /// children arrive through OnContainerChildrenChanged. Otherwise the loaded children are
        /// built at once and the queued additions start.
        /// </summary>
        public override void LoadChildren()
        {
            if (_loadedChildren)
            {
                return;
            }
            _loadedChildren = true;
            _containerChildren = _item.ContainerChildren;
            if (_containerChildren.LoadedCount == 0)
            {
                _containerChildren.CollectionChanged += OnContainerChildrenChanged;
            }
            else
            {
                this.RemoveDummyChild();
                // Just create what we have.
                foreach (PVControlPointManagedLibrary.PVMediaItemContainerM curr in _containerChildren)
                {
                    AddChildInternal(curr);
                }
                this.AddNextChild();
            }
        }

        private void AddNextChild()
        {
            // Sends a request only when the placeholder is gone, a queue exists, and no request is
            // pending (ID -1). So at most one single-item request runs at a time.
            if (!this.HasDummyChild && _childrenToAdd != null && _addedChildRequestID == -1)
            {
                for (int i = 0; i < _childrenToAdd.Length; ++i)
                {
                    if (_childrenToAdd[i] != null)
                    {
                        // Parent here is the server node. The handler is subscribed for each
                        // request and removed again when that request finishes or fails.
                        Parent.ParentServer.MediaServerEvent += this.ParentServer_MediaServerEvent;
                        _addedChildRequestID = Parent.ParentServer.GetSingleItem(_childrenToAdd[i], (uint)int.MaxValue);
                        // The slot is set to null so the next call moves on to the following ID,
                        // and the loop stops after sending one request.
                        _childrenToAdd[i] = null;
                        break;
                    }
                }
            }
        }

        void ParentServer_MediaServerEvent(PVMediaServerM server, PVMediaServerEventM ev)
        {
            switch (ev.EventType)
            {
                case MEDIA_SERVER_M_EVENT.M_EVENT_SEARCH_RESULTS:
                    // Events for other requests on the same server are ignored by comparing
                    // request IDs.
                    if (ev.GetMediaResultForEvent().RequestID == _addedChildRequestID)
                    {
                        // Only the first result is read, and it is added only if it is a
                        // container. AddChild also drops it if a child with that ID was already
                        // added.
                        PVMediaItemListM childItem = Parent.ParentServer.GetItemsForRequest(_addedChildRequestID, 0, 1);
                        if (childItem != null && childItem.Count > 0 && childItem[0] as PVMediaItemContainerM != null)
                        {
                            PVMediaItemContainerM container = (PVMediaItemContainerM)childItem[0];
                            AddChild(container);
                        }
                        // The request is done, so it is released as on failure and the next ID
                        // is started.
                        this.Parent.ParentServer.CancelMediaRequest(_addedChildRequestID);
                        _addedChildRequestID = -1;
                        Parent.ParentServer.MediaServerEvent -= this.ParentServer_MediaServerEvent;
                        this.AddNextChild();
                    }
                    break;
                case MEDIA_SERVER_M_EVENT.M_EVENT_SEARCH_RESULTS_ERROR:
                    if (ev.GetMediaResultForEvent().RequestID == _addedChildRequestID)
                    {
                        // On an error the ID is dropped and the queue moves on, so one failing ID
                        // does not stop the remaining ones.
                        this.Parent.ParentServer.CancelMediaRequest(_addedChildRequestID);
                        _addedChildRequestID = -1;
                        Parent.ParentServer.MediaServerEvent -= this.ParentServer_MediaServerEvent;
                        this.AddNextChild();
                    }
                    break;
                default:
                    break;
            }
        }

        void OnContainerChildrenChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                // Only Replace actions are handled, each taken to carry a newly loaded container
                // as its first new item. All other actions are ignored.
                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                    PVControlPointManagedLibrary.PVMediaItemContainerM replaceResult =
                    e.NewItems[0] as PVControlPointManagedLibrary.PVMediaItemContainerM;

                    if (replaceResult != null)
                    {
                        this.RemoveDummyChild();

                        AddChildInternal(replaceResult);

                        // If this is the last child, request more.  Otherwise rely on node expanded event
                        if (this.Children.Count + _hiddenChildren.Count == _containerChildren.LoadedCount)
                        {
                            this.AddNextChild();
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        #endregion
        /// <summary>
        /// Hides the new node when its ID occurs in the previously hidden IDs string, and otherwise
        /// appends it to Children. It returns the node either way so AddChild can record it.
        /// </summary>
        TreeViewBookmarksViewModel AddChildInternal(PVControlPointManagedLibrary.PVMediaItemContainerM container)
        {
            TreeViewBookmarksViewModel newChild = new TreeViewBookmarksViewModel(container, this);
            if (_previouslyHiddenChildrenIDs.Contains(container.UniqueID))
            {
                this.HideChild(newChild);
            }
            else
            {
                this.Children.Add(newChild);
            }
            return newChild;
        }
    }
}
