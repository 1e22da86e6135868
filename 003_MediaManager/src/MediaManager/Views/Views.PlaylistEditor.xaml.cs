/*
 * Lets the user edit the playlist bound to CurrentPlaylist through the grid control. Assigning a
 * playlist moves a collection-changed handler from the previous playlist to the new one, turns
 * grid editing on or off depending on whether the playlist is read-only, and pushes its item count
 * to the application controller. The delete and clear buttons and the grid's remove, reorder and
 * add requests change the playlist by index, then save it and mark the current server for a forced
 * refresh. Cleanup detaches the handler and clears the grid while the change callback is
 * suppressed.
 */
using System.Collections.Specialized;
using PVControlPointManagedLibrary;
using System.Windows.Controls;
using System.Windows;
using MediaManager.Controls;

namespace MediaManager.Views
{
    public partial class PlaylistEditor : UserControl
    {

        public static readonly DependencyProperty CurrentPlaylistProperty = DependencyProperty.Register("CurrentPlaylist", typeof(PVMediaItemPlaylistM), typeof(PlaylistEditor), new PropertyMetadata(null, CurrentPlaylistChanged));
        
        /// <summary>
        /// While true, the CurrentPlaylist change callback returns at once, so Cleanup can set the
        /// property to null without changing edit mode or the controller's count.
        /// </summary>
        private bool _cleaningUp = false;
        /// <summary>
        /// Holds the playlist whose AllChildren currently carries
        /// CurrentPlaylist_CollectionChanged, so the handler can be removed from it on the next
        /// change.
        /// </summary>
        private PVMediaItemPlaylistM _prevPlaylist = null;

        public void Cleanup()
        {
            // The change callback returns early while cleaning up, so the handler is detached
            // from the shown playlist here.
            if (null != _prevPlaylist && null != _prevPlaylist.AllChildren)
            {
                _prevPlaylist.AllChildren.CollectionChanged -= CurrentPlaylist_CollectionChanged;
            }
            _prevPlaylist = null;

            // The flag is set before CurrentPlaylist is nulled so that the callback triggered by
            // that assignment does nothing.
            _cleaningUp = true;

            CurrentPlaylist = null;
            gridControl.Cleanup();

            _cleaningUp = false;
        }

        public PlaylistEditor()
        {      
            InitializeComponent();
        }

        public PVMediaItemPlaylistM CurrentPlaylist
        {
            get
            {
                return (PVMediaItemPlaylistM)this.GetValue(CurrentPlaylistProperty);
            }
            set
            {
                this.SetValue(CurrentPlaylistProperty, value);
            }
        }

        private static void CurrentPlaylistChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PlaylistEditor c = (PlaylistEditor)d;
            c.CurrentPlaylistChanged(e);
        }

        private void CurrentPlaylistChanged(DependencyPropertyChangedEventArgs e)
        {
            if (_cleaningUp)
            {
                return;
            }

            // Detaching first means edits to the old playlist stop updating the item count once
            // another playlist is shown.
            if (null != _prevPlaylist && null != _prevPlaylist.AllChildren)
            {
                _prevPlaylist.AllChildren.CollectionChanged -= CurrentPlaylist_CollectionChanged;
            }

            if (null != CurrentPlaylist && null != CurrentPlaylist.AllChildren)
            {
                CurrentPlaylist.AllChildren.CollectionChanged += CurrentPlaylist_CollectionChanged;
            }

            _prevPlaylist = CurrentPlaylist;

            // If the current playlist could not be found, or we cannot edit it..
            if (null == CurrentPlaylist || CurrentPlaylist.IsReadOnly) // turn off editing
            {
                gridControl.EditMode = GridControlWithDataGrid.GridControlWithDataGridEditMode.OFF;
            }
            else 
            {
                gridControl.EditMode = GridControlWithDataGrid.GridControlWithDataGridEditMode.ON;
            }
            // If the current playlist is not null
            if (null != CurrentPlaylist)
            {
                // Update the bottom edge item count
                MMAppController controller = (Application.Current as IMMAppController).Controller;
                // For example, a playlist with 5 children sets CurrentItemCount to 5.
                controller.CurrentItemCount = CurrentPlaylist.AllChildren.Count;
            }
        }

        void CurrentPlaylist_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            MMAppController controller = (Application.Current as IMMAppController).Controller;
            // Every add, remove or move re-reads the full count instead of applying the change
            // event's delta.
            controller.CurrentItemCount = CurrentPlaylist.AllChildren.Count;
        }

        // Triggers a refresh of the current server
        private void SavePlaylist()
        {
            // The playlist is saved first; then the current server is flagged so its next refresh
            // is forced.
            CurrentPlaylist.Save();

            MMAppController controller = (Application.Current as IMMAppController).Controller;
            PVMediaServerM server = controller.CurrentServer;

            server.SetForceRefreshServer(true);
        }

        private void deleteItem_Click(object sender, RoutedEventArgs e)
        {
            // A SelectedIndex of -1 means no row is selected, so nothing is removed or saved.
            if (null != CurrentPlaylist && gridControl.SelectedIndex != -1)
            {
                int index = gridControl.SelectedIndex;

                CurrentPlaylist.RemoveAt(index);

                SavePlaylist();
            }
        }
        
        private void clearPlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (null != CurrentPlaylist)
            {
                int Length = gridControl._dataGrid.Items.Count;
                CurrentPlaylist.RemoveRange(0, Length - 1);

                SavePlaylist();
            }
        }

        private void gridControl_ItemRemovalRequested(object sender, RoutedEventArgs e)
        {
            if (null == CurrentPlaylist)
            {
                return;
            }

            GridControlEditEventArgs args = e as GridControlEditEventArgs;

            // An ItemIndex of -1 means no row to remove; the event is still marked handled.
            if (args.ItemIndex != -1)
            {
                CurrentPlaylist.RemoveAt(args.ItemIndex);
                SavePlaylist();
            }

            // Marking the event handled stops it from routing further; when CurrentPlaylist is
            // null the early return leaves it unhandled.
            e.Handled = true;
        }

        private void gridControl_ItemReorderRequested(object sender, RoutedEventArgs e)
        {
            if (null == CurrentPlaylist)
            {
                return;
            }

            GridControlEditEventArgs args = e as GridControlEditEventArgs;
            
            // Saving and the server refresh happen only when MoveItem reports that the playlist
            // changed.
            bool HasBeenModified = CurrentPlaylist.MoveItem(args.OldIndex, args.NewIndex);
            if (HasBeenModified)
            {
                SavePlaylist();
            }

            e.Handled = true;
        }

        private void gridControl_ItemAddRequested(object sender, RoutedEventArgs e)
        {
            if (null == CurrentPlaylist)
            {
                return;
            }

            GridControlEditEventArgs args = e as GridControlEditEventArgs;

            // The added item is placed at the index the grid supplied, and then the playlist is
            // saved.
            CurrentPlaylist.Insert(args.NewIndex, args.AddedItem);
            SavePlaylist();

            e.Handled = true;
        }
    }
}
