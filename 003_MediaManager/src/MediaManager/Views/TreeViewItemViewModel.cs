/*
 * Base view model for the nodes of a tree of media servers and their containers, exposing label,
 * data, server and media type for binding. A node that loads lazily starts with a single shared
 * placeholder child labelled "Loading...". Expanding such a node calls the virtual LoadChildren,
 * which derived classes override to replace the placeholder with real children. Expanding a node
 * also expands every ancestor up to the root. Derived classes fill the protected fields in their
 * constructors and may override HideChild and UnhideChild.
 */
using System;
using System.Windows.Forms;
using Disc;
using System.Windows;
using System.ComponentModel;
using PVControlPointManagedLibrary;
using System.Collections.Generic;

namespace MediaManager.Views
{
    class TreeViewItemViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// One static instance is shared by every lazily loaded node, and HasDummyChild recognises
        /// it by reference. It is built with the private constructor, so its Children is null and
        /// it has no parent.
        /// </summary>
        static readonly TreeViewItemViewModel DummyChild = new TreeViewItemViewModel("Loading...");

        ObservableTreeViewCollection<TreeViewItemViewModel> _children;
        TreeViewItemViewModel _parent;

        bool _isExpanded;
        bool _isSelected;
        bool _autoExpandChildren;
        protected string _label = "";
        protected PVMediaItemContainerM _mediaTypeContainer = null;
        protected bool _isServerNode;
        protected bool _isMediaTypeContainerNode;
        protected bool _loadedChildren = false;

        protected PVMediaServerM _server = null;
        protected MEDIA_ITEM_M_TYPE _mediaType = MEDIA_ITEM_M_TYPE.M_UNKNOWN;
        protected object _data;

        /// <summary>
        /// With lazyLoadChildren set, the placeholder is added so the tree shows an expander before
        /// any real children exist.
        /// </summary>
        protected TreeViewItemViewModel(TreeViewItemViewModel parent, bool lazyLoadChildren)
        {
            _parent = parent;
            _children = new ObservableTreeViewCollection<TreeViewItemViewModel>();
            if (lazyLoadChildren)
            {
                _children.Add(DummyChild);
            }
        }

        /// <summary>
        /// Used only for the placeholder. It creates no Children collection.
        /// </summary>
        private TreeViewItemViewModel(string label)
        {
            _label = label;
        }

        public object Data
        {
            get
            {
                return _data;
            }
        }
        public string Label
        {
            get
            {
                return _label;
            }
        }
        public PVControlPointManagedLibrary.PVMediaServerM ParentServer
        {
            get
            {
                return _server;
            }
        }

        public PVControlPointManagedLibrary.PVMediaItemContainerM ParentMediaContainer
        {
            get
            {
                return _mediaTypeContainer;
            }
        }
        public PVControlPointManagedLibrary.MEDIA_ITEM_M_TYPE MediaType
        {
            get
            {
                return _mediaType;
            }
        }

        public bool IsMediaTypeContainerNode
        {
            get
            {
                return _isMediaTypeContainerNode;
            }
        }

        public bool IsBookmarkNode
        {
            get
            {
                return _isBookmarkNode;
            }
        }

        public bool IsServerNode
        {
            get
            {
                return _isServerNode;
            }
        }

        /// <summary>
        /// Returns the server's icon index only for a server node whose server is set. Every other
        /// node gets -1.
        /// </summary>
        public int IconIndex
        {
            get
            {
                TreeViewServerViewModel myServer = this as TreeViewServerViewModel;
                if (myServer != null && _server != null)
                {
                    return _server.IconIndex;
                }
                return -1;
            }
        }

        public bool AutoExpandChildren
        {
            get
            {
                return _autoExpandChildren;
            }
            set
            {
                _autoExpandChildren = value;
            }
        }
        /// <summary>
        /// Removes the placeholder only while it is the sole child, which is the condition
        /// HasDummyChild checks.
        /// </summary>
        protected void RemoveDummyChild()
        {
            if (HasDummyChild)
            {
                this.Children.Remove(DummyChild);
            }
        }

        #region TEST
        protected bool _isBookmarkNode = false;
        /// <summary>
        /// Empty in the base class, so nodes without a hidden-children list ignore hide and unhide
        /// requests.
        /// </summary>
        public virtual void HideChild(TreeViewItemViewModel child)
        {
        }

        public virtual void UnhideChild(TreeViewItemViewModel child)
        {
        }
        #endregion

        public ObservableTreeViewCollection<TreeViewItemViewModel> Children
        {
            get
            {
                return _children;
            }
        }

        public bool HasDummyChild
        {
            get
            {
                // True only when the placeholder is the single child. Once any other child sits
                // beside it, the placeholder is no longer detected.
                return this.Children.Count == 1 && this.Children[0] == DummyChild;
            }
        }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            // Setting true recurses through the parent's setter, so every ancestor that is not yet
            // expanded expands and raises its own notification. Setting false leaves the ancestors
            // alone.
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    this.OnPropertyChanged("IsExpanded");

                    // Expand all the way up to the root.
                    if (_isExpanded && _parent != null)
                    {
                        _parent.IsExpanded = true;
                    }

                    // Lazy load the child items, if necessary.
                    if (this.HasDummyChild)
                    {
                        // Runs on any change of IsExpanded while the placeholder is present,
                        // including a collapse.
                        this.LoadChildren();
                    }
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                }
            }
        }

        public TreeViewItemViewModel Parent
        {
            get
            {
                return _parent;
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// The base version only marks the children as loaded. Overrides check _loadedChildren so
        /// that loading happens once.
        /// </summary>
        public virtual void LoadChildren()
        {
            _loadedChildren = true;
        }
    }
}
