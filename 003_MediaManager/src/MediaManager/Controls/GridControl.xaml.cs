using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using PVControlPointManagedLibrary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MediaManager.Properties;
using MediaManager.Themes;
using MediaManager.Locale;
using System.Windows.Markup;

namespace MediaManager.Controls
{
	/// <summary>
	/// Interaction logic for GridControl.xaml
	/// </summary>
	public partial class GridControl : UserControl
	{
		#region Fields

		// Using a DependencyProperty as the backing store for GridItemsSource.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ItemsSourceProperty =
			DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(GridControl),
				new PropertyMetadata(ItemsSourceChanged));

		// Using a DependencyProperty as the backing store for GridSelectedIndex.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SelectedIndexProperty =
			DependencyProperty.Register("SelectedIndex", typeof(int), typeof(GridControl),
				new PropertyMetadata(-1, SelectedIndexChanged));

		// Using a DependencyProperty as the backing store for GridSelectedItem.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SelectedItemProperty =
			DependencyProperty.Register("SelectedItem", typeof(PVMediaItemM), typeof(GridControl),
				new PropertyMetadata(SelectedItemChanged));

		// Using a DependencyProperty as the backing store for GridSortColumn.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SortColumnProperty =
			DependencyProperty.Register("SortColumn", typeof(string), typeof(GridControl));

		// Using a DependencyProperty as the backing store for GridSortDirection.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SortDirectionProperty =
			DependencyProperty.Register("SortDirection", typeof(ListSortDirection), typeof(GridControl));

		public static readonly DependencyProperty EditModeProperty =
			DependencyProperty.Register("EditMode", typeof(GridControlEditMode), typeof(GridControl), new PropertyMetadata(GridControlEditMode.OFF, EditModeChanged));

		public event DependencyPropertyChangedEventHandler SortInfoChanged;

		private ItemContainerGenerator _generator;
		private Point m_dragStartPoint;
		private GridViewColumnHeader m_lastHeaderClicked;
		private GridView _musicGridViewFull;
		private GridView _musicGridView;
		private GridView _photoGridViewFull;
		private GridView _photoGridView;
		private GridView _videoGridViewFull;
		private GridView _videoGridView;
		private MMAppController m_controller;
		private string m_currentSortCriteria = "";
		private MEDIA_ITEM_M_TYPE m_mediaType = MEDIA_ITEM_M_TYPE.MIT_UNKNOWN;

		public static readonly RoutedEvent ItemRemovalRequestedEvent = EventManager.RegisterRoutedEvent("ItemRemovalRequested",
				RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GridControl));

		public static readonly RoutedEvent ItemReorderRequestedEvent = EventManager.RegisterRoutedEvent("ItemReorderRequested",
				RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GridControl));

		public static readonly RoutedEvent ItemAddRequestedEvent = EventManager.RegisterRoutedEvent("ItemAddRequested",
				RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GridControl));

		public static readonly RoutedEvent MediaItemDoubleClickedEvent = EventManager.RegisterRoutedEvent("MediaItemDoubleClicked",
				RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GridControl));

		private ListViewItem m_dragTargetItem;
		private bool m_isInFirstHalfOfItem;
		private ListBoxItemDropAdorner m_adorner;
		private DragDropEffects _allowedDragDropEffects = DragDropEffects.Copy;
		private bool m_dragging = false;
		private int m_dropIndex = -1;
		#endregion
		private bool m_cleaningup;

		public GridControl()
		{
			InitializeComponent();

			_generator = _listView.ItemContainerGenerator;
			SortDirection = ListSortDirection.Ascending;

			SetupTooltip();

			// Hook into the Context Menu Closing event to see if any settings have changed.
			_listView.ContextMenuClosing += new ContextMenuEventHandler(listView_ContextMenuClosing);

			// These are the complete views from the resources. They are used only as the source
			// for the per-media-type copies.
			_musicGridViewFull = this.FindResource("MusicGridView") as GridView;
			_photoGridViewFull = this.FindResource("PhotoGridView") as GridView;
			_videoGridViewFull = this.FindResource("VideoGridView") as GridView;

			if (Application.Current is IMMAppController)
			{
				m_controller = (Application.Current as IMMAppController).Controller;
				m_controller.CurrentMediaTypeChanged += new DependencyPropertyChangedEventHandler(controller_CurrentMediaTypeChanged);
				Settings.Default.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Default_PropertyChanged);
				// Setting the media type here builds the first column layout and the tooltip.
				MediaType = m_controller.CurrentMediaType;
			}
		}

		void Default_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "HiddenGridColumnsMusic" || e.PropertyName == "HiddenGridColumnsPhoto" || e.PropertyName == "HiddenGridColumnsVideo")
			{
				// Only the cached view of the current media type is dropped and rebuilt here.
				switch (m_mediaType)
				{
					case MEDIA_ITEM_M_TYPE.MIT_MUSIC: _musicGridView = null; break;
					case MEDIA_ITEM_M_TYPE.MIT_PHOTO: _photoGridView = null; break;
					case MEDIA_ITEM_M_TYPE.MIT_VIDEO: _videoGridView = null; break;
				}

				SetupListviewColumns();
			}
		}

		/// <summary>
		/// Saves column widths before the bindings are cleared. The flag is raised while
		/// SelectedItem, ItemsSource and DataContext are reset so that ItemsSourceChanged returns
		/// at once during teardown.
		/// </summary>
		public void Cleanup()
		{
			// store the current sort so that we can restore it on startup
			StoreColumnInfo();

			m_cleaningup = true;
			SelectedItem = null;
			ItemsSource = null;
			this.DataContext = null;
			m_cleaningup = false;
		}

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public int SelectedIndex
		{
			get { return (int)GetValue(SelectedIndexProperty); }
			set { SetValue(SelectedIndexProperty, value); }
		}

		public PVMediaItemM SelectedItem
		{
			get { return (PVMediaItemM)GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}

		public string SortColumn
		{
			get { return (string)GetValue(SortColumnProperty); }
			set { SetValue(SortColumnProperty, value); }
		}

		public ListSortDirection SortDirection
		{
			get { return (ListSortDirection)GetValue(SortDirectionProperty); }
			set { SetValue(SortDirectionProperty, value); }
		}

		public string SortCriteria
		{
			get { return m_currentSortCriteria; }
		}

		public MEDIA_ITEM_M_TYPE MediaType
		{
			set
			{
				if (value != m_mediaType)
				{
					// store the settings for the previous media type (width of columns)
					StoreColumnInfo();

					// change the media type and set up the listview columns
					m_mediaType = value;
					SetupListviewColumns();
					SetupTooltip();
				}
			}
		}

		public GridControlEditMode EditMode
		{
			get { return (GridControlEditMode)GetValue(EditModeProperty); }
			set { SetValue(EditModeProperty, value); }
		}

		#region Context Menu Methods

		private void CreateContextMenuAndHideColumns(GridView gv, string[] hiddenColumns)
		{
			// Create the context menu to be able to show/hide columns
			ContextMenu cm = new ContextMenu();
			cm.StaysOpen = true;

			// The menu lists every column before any are removed. Hidden columns therefore stay in
			// the menu as unchecked entries and can be shown again.
			foreach (PVGridViewColumn column in gv.Columns)
			{
				MenuItem mi = new MenuItem();
				mi.StaysOpenOnClick = true; // don't close the context menu after a menu item is selected
				mi.Header = column.Header;
				mi.IsCheckable = true;
				mi.IsChecked = true;
				mi.Tag = column.ColumnName;

				// search for this column being in the hidden columns list, if so set the checkbox to be unchecked
				foreach (string hc in hiddenColumns)
				{
					if (column.ColumnName == hc)
					{
						mi.IsChecked = false;
						break;
					}
				}

				cm.Items.Add(mi);
			}

			// add an "OK" button to close this context menu, because unfortunately there is no way to know when the context menu has closed
			Button button = new Button();
			button.Content = UIStrings.ResourceManager.GetString("OK", System.Globalization.CultureInfo.CurrentCulture);
			button.Click += new RoutedEventHandler(OnContextMenuCloseButton);
			cm.Items.Add(button);

			// hide the columns
			foreach (string hc in hiddenColumns)
			{
				for (int i = 0; i < gv.Columns.Count; i++)
				{
					if (((PVGridViewColumn)gv.Columns[i]).ColumnName == hc)
					{
						gv.Columns.RemoveAt(i);
						break;
					}
				}
			}

			gv.ColumnHeaderContextMenu = cm;
		}

		void OnContextMenuCloseButton(object sender, RoutedEventArgs e)
		{
			// find the parent context menu to close
			FrameworkElement fe = sender as FrameworkElement;
			while (fe != null)
			{
				if (fe is ContextMenu)
				{
					(fe as ContextMenu).IsOpen = false;
					break;
				}
				else
					fe = fe.Parent as FrameworkElement;
			}
		}

		// ContextMenu EventHandler. This simply checks to see if any of the settings have changed.
		private void listView_ContextMenuClosing(object sender, ContextMenuEventArgs e)
		{
			// get the listview's gridview's context menu
			GridView gv = (sender as ListView).View as GridView;
			if (gv == null) return;

			ContextMenu cm = gv.ColumnHeaderContextMenu;
			if (cm != null)
			{
				// get the hidden columns
				string hiddenColumns = "";

				// we can't leave all columns hidden
				bool atLeastOneChecked = false;

				// loop through the grid's context menu items (all of the header names)
				try
				{
					// The OK button is the last entry in the menu. The cast to MenuItem throws
					// when the loop reaches it, and the empty catch ends the loop there, after
					// every column entry has been read.
					foreach (MenuItem menuItem in cm.Items)
					{
						if (menuItem.IsChecked)
							atLeastOneChecked = true;
						else
							hiddenColumns += (menuItem.Tag as string) + ",";
					}
				}
				catch (Exception) { }

				// If every column is unchecked, nothing is saved and the previous hidden columns
				// remain.
				if (atLeastOneChecked == false)
				{
					MessageBox.Show(UIStrings.NeedOneVisibleColumnMessage, ApplicationThemes.ProgramTitle);
					return;
				}

				if (hiddenColumns != "")
					hiddenColumns = hiddenColumns.Substring(0, hiddenColumns.Length - 1);

				// store the new hidden columns only if they have changed
				switch (m_mediaType)
				{
					case MEDIA_ITEM_M_TYPE.MIT_MUSIC:
						if (Settings.Default.HiddenGridColumnsMusic != hiddenColumns)
						{
							// The cached view is cleared before the setting is written. Writing
							// the setting raises Default_PropertyChanged, which must find the
							// cache empty so it rebuilds the columns from the full view.
							_musicGridView = null;
							Settings.Default.HiddenGridColumnsMusic = hiddenColumns;
						}
						break;
					case MEDIA_ITEM_M_TYPE.MIT_PHOTO:
						if (Settings.Default.HiddenGridColumnsPhoto != hiddenColumns)
						{
							_photoGridView = null;
							Settings.Default.HiddenGridColumnsPhoto = hiddenColumns;
						}
						break;
					case MEDIA_ITEM_M_TYPE.MIT_VIDEO:
						if (Settings.Default.HiddenGridColumnsVideo != hiddenColumns)
						{
							_videoGridView = null;
							Settings.Default.HiddenGridColumnsVideo = hiddenColumns;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Hiding removes columns from the collection, so each media type works on a copy. The full
		/// view from the resources keeps every column for later rebuilds. Only one of
		/// DisplayMemberBinding and CellTemplate is copied, and the binding wins when both are set.
		/// </summary>
		public static GridView DuplicateGridView(GridView orig)
		{
			if (orig == null) return null;

			GridView gv = new GridView();

			PVGridViewColumn gvc;

			foreach (PVGridViewColumn original in orig.Columns)
			{
				gvc = new PVGridViewColumn();
				gvc.Header = original.Header;

				if (original.DisplayMemberBinding != null)
					gvc.DisplayMemberBinding = original.DisplayMemberBinding;
				else if (original.CellTemplate != null)
					gvc.CellTemplate = original.CellTemplate;

				gvc.Width = original.Width;
				gvc.ColumnName = original.ColumnName;

				gv.Columns.Add(gvc);
			}

			return gv;
		}

		#endregion

		#region Dependency Properties

		private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			GridControl gridControl = (GridControl)d;
			gridControl.ItemsSourceChanged(e);
		}

		private void ItemsSourceChanged(DependencyPropertyChangedEventArgs e)
		{
			if (m_cleaningup) return;
		}

		private void controller_CurrentMediaTypeChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			MediaType = m_controller.CurrentMediaType;
		}

		private static void SelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			GridControl gridControl = (GridControl)d;
			gridControl.SelectedIndexChanged(e);
		}

		private void SelectedIndexChanged(DependencyPropertyChangedEventArgs e)
		{
			int newIndex = (int)e.NewValue;
			_listView.SelectedIndex = newIndex;

			// figure out the visible items, and scroll up/down if the selected item is out of bounds
			DependencyObject stackPanel = VisualTreeHelper.GetChild(_listView, 0);
			ScrollViewer scrollViewer = VisualTreeHelper.GetChild(stackPanel, 0) as ScrollViewer;

			// determine if the newly selected item is in the viewable listview area
			// if so, then return
			if (newIndex >= scrollViewer.VerticalOffset && newIndex < scrollViewer.VerticalOffset + scrollViewer.ViewportHeight)
				return;

			// determine if we need to see if item is up or down, and scroll this way.
			// it appears that the listview starts at 1 in height, and there are 1/2 items showing
			bool bScrollUp = (scrollViewer.VerticalOffset - newIndex) > 0;
			// An item above the viewport is scrolled to the top. An item below it is scrolled to
			// the bottom. For example, index 20 with a viewport of 5 scrolls to 16. Both are
			// capped at ScrollableHeight.
			if (bScrollUp)
				scrollViewer.ScrollToVerticalOffset(Math.Min(scrollViewer.ScrollableHeight, newIndex));
			else
				scrollViewer.ScrollToVerticalOffset(Math.Min(scrollViewer.ScrollableHeight, newIndex - scrollViewer.ViewportHeight + 1));

		}

		private static void SelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			GridControl gridControl = (GridControl)d;
			gridControl.SelectedItemChanged(e);
		}

		private void SelectedItemChanged(DependencyPropertyChangedEventArgs e)
		{
			// The index comes from the list's own selection, not from the new value, and is set
			// only when that item's container has been generated.
			DependencyObject container = _generator.ContainerFromItem(_listView.SelectedItem);
			if (container != null)
				SelectedIndex = this._generator.IndexFromContainer(container);
		}

		private static void EditModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			GridControl gridControl = (GridControl)d;
			gridControl.EditModeChanged(e);
		}

		private void EditModeChanged(DependencyPropertyChangedEventArgs e)
		{
			switch ((GridControlEditMode)e.NewValue)
			{
				default:
				case GridControlEditMode.OFF:
					_listView.AllowDrop = false;
					// Outside edit mode the list doesn't accept drops, and drags started here
					// offer only Copy.
					_allowedDragDropEffects = DragDropEffects.Copy;
					break;
				case GridControlEditMode.ON:
					_listView.AllowDrop = true;
					_allowedDragDropEffects = DragDropEffects.Copy | DragDropEffects.Move;
					break;
			}
		}

		#endregion

		public event RoutedEventHandler ItemRemovalRequested
		{
			add { this.AddHandler(ItemRemovalRequestedEvent, value); }
			remove { this.RemoveHandler(ItemRemovalRequestedEvent, value); }
		}

		public event RoutedEventHandler ItemReorderRequested
		{
			add { this.AddHandler(ItemReorderRequestedEvent, value); }
			remove { this.RemoveHandler(ItemReorderRequestedEvent, value); }
		}

		public event RoutedEventHandler ItemAddRequested
		{
			add { this.AddHandler(ItemAddRequestedEvent, value); }
			remove { this.RemoveHandler(ItemAddRequestedEvent, value); }
		}

		public event RoutedEventHandler MediaItemDoubleClicked
		{
			add { this.AddHandler(MediaItemDoubleClickedEvent, value); }
			remove { this.RemoveHandler(MediaItemDoubleClickedEvent, value); }
		}

		#region ListBoxItem Events
		private void InitializeDragAndDrop(IList iList, FrameworkElement source)
		{
			PVMediaItemListM items = new PVMediaItemListM();

			foreach (PVMediaItemM item in iList)
				items.Add(item);

			DataObject d = new DataObject("PVMediaItemList", items);
			// The selected items are copied into a new list, so the dragged data is fixed when the
			// drag starts.
			m_dragging = true;
			DragDrop.DoDragDrop(source, d, _allowedDragDropEffects);
			m_dragging = false;
		}

		private void listView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_listView.SelectedItem != null)
			{
				if (Application.Current is IMMAppController)
					(Application.Current as IMMAppController).Controller.CurrentItem = (PVMediaItemM)_listView.SelectedItem;

				SelectedItem = _listView.SelectedItem as PVMediaItemM;
			}
		}

		private void listView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			m_dragStartPoint = e.GetPosition(null);

			_listView.Tag = null;

			// Get the element that was actually clicked.  This may be a subelement, i.e., graphics under a ListBoxItem.
			ListViewItem item = VisualTreeHelperExtensions.FindAncestor<ListViewItem>(e.OriginalSource as UIElement);
			if (item == null)
				return;

			// If double-clicked, we want the item to be opened/shown/played/etc...  So don't do anything.
			if (e.ClickCount > 1)
				return;

			// Update the selection manually.  This is because we may be about to drag-drop.
			if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
			{
				// Get the index of the currently clicked item.
				int nCurrentIndex = _listView.ItemContainerGenerator.IndexFromContainer(item);

				// Get the index of the previously selected item.
				int nSelectedIndex = nCurrentIndex;
				if (_listView.SelectedItem != null)
				{
					nSelectedIndex = _listView.Items.IndexOf(_listView.SelectedItem);
					_listView.SelectedItems.Clear();
				}

				// This selects every item between the previously selected item and the clicked
				// one, inclusive. Items are selected through the list, so rows scrolled out of
				// view, which have no container, are selected too.
				for (int nIndex = Math.Min(nCurrentIndex, nSelectedIndex); nIndex <= Math.Max(nCurrentIndex, nSelectedIndex); nIndex++)
				{
					_listView.SelectedItems.Add(_listView.Items[nIndex]);
				}

				// Block ability to start a DND.
				e.Handled = true;
			}
			else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				// A Ctrl+click only adds the item to the selection. It never deselects an item.
				item.IsSelected = true;

				// Block ability to start a DND.
				e.Handled = true;
			}
			else
			{
				_listView.SelectedItems.Clear();
				// We want to perform a DND, so don't block the event from bubbling up.
				item.IsSelected = true;
			}

			// We need to capture the mouse.  If we let go during our preview event, then clicking and NOT doing a drag and drop will
			// not event show as being selected.  So we want to remember that 1) the ListBoxItem is in limbo, waiting for drag/drop or
			// mouse-up (select), and 2) keep the event from bubbling.
			if (_listView.CaptureMouse())
			{
				e.Handled = true;

				// for use in the MouseLeftButtonUp preview event
				_listView.Tag = item;
			}
		}

		private void listView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Get the ListBoxItem we saved from the preview event.
			ListViewItem item = _listView.Tag as ListViewItem;

			_listView.Tag = null;

			// The following are done when we don't drag and drop, so that the user sees a click as something being selected.
			// If we were in the middle of a dragdrop, we'd exit on a condition above or the mouse would not be captured.
			if (item != null && _listView.IsMouseCaptured)
			{
				// We don't want anymore events to bubble.
				e.Handled = true;

				// Stop capturing the mouse.
				_listView.ReleaseMouseCapture();
				// Be sure the ListBoxItem has the keyboard focus.
				if (!item.IsKeyboardFocused)
					item.Focus();
			}
		}

		private void listView_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			// If we're not capturing the mouse, the event doesn't bubble.
			if (!_listView.IsMouseCaptured)
				return;

			// End the event here so that we don't move the RTB's caret.
			e.Handled = true;

			// Get the current mouse position
			Point mousePos = e.GetPosition(null);
			Vector diff = m_dragStartPoint - mousePos;

			if (e.LeftButton == MouseButtonState.Pressed)
			{
				//
				// The mouse has moved a bit, do a drag-drop.
				//
				if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
				{
					ListView s = sender as ListView;
					if (s.SelectedItems.Count > 0)
					{
						// We begin the drag drop event, and determine which effects are allowed.
						InitializeDragAndDrop(s.SelectedItems, s);
					}
				}
			}
		}

		private void listView_PreviewKeyUp(object sender, KeyEventArgs e)
		{
			// Every key-up is marked handled, even when edit mode is off.
			e.Handled = true;

			// figure out what has been selected
			if (EditMode == GridControlEditMode.OFF)
				return;

			switch (e.Key)
			{
				case Key.Delete:
				{
					if ((GridControlEditMode.ON == EditMode) && (_listView.SelectedItems.Count > 0))
					{
						int[] itemIndexes = new int[_listView.SelectedItems.Count];

						int i = 0;
						foreach (PVMediaItemM item in _listView.SelectedItems)
						{
							itemIndexes[i++] = _listView.Items.IndexOf(item);
						}

						GridControlEditEventArgs editArgs;
						// Each removal request is raised with the item's current index. The item
						// is then gone, so every later index above it shifts down by one. For
						// example, a selection at 2 and 5 raises 2, then 4.
						for (int idx = 0; idx < itemIndexes.Length; idx++)
						{
							editArgs = new GridControlEditEventArgs(ItemRemovalRequestedEvent, this);
							editArgs.ItemIndex = itemIndexes[idx];
							RaiseEvent(editArgs);

							for (int idx2 = (idx + 1); idx2 < itemIndexes.Length; idx2++)
							{
								if (itemIndexes[idx2] > editArgs.ItemIndex)
									itemIndexes[idx2]--;
							}
						}
					}
					break;
				}

			}
		}

		private void listView_LostMouseCapture(object sender, MouseEventArgs e)
		{
			_listView.Tag = null;
		}

		private void listView_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			DependencyObject item = (sender as ListView).ItemContainerGenerator.ContainerFromIndex(0);

			if (item != null)
			{
				VirtualizingStackPanel vsp = VisualTreeHelper.GetParent(item) as VirtualizingStackPanel;

				if (vsp != null)
				{
					double vOffset = vsp.VerticalOffset;
					double vWindow = vsp.ViewportHeight;
				}
			}
		}
		#endregion ListBoxItem Events

		#region listView Double-Click events

		private void listView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Get the ListBoxItem from the original source of the event.
			ListBoxItem item = VisualTreeHelperExtensions.FindAncestor<ListBoxItem>(e.OriginalSource as UIElement);
			if (item != null)
				this.RaiseEvent(new RoutedEventArgs(MediaItemDoubleClickedEvent, this));
		}

		void listView_columnHeaderClickedHandler(object sender, RoutedEventArgs e)
		{
			GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

			if (headerClicked != null)
			{
				if (headerClicked.Role != GridViewColumnHeaderRole.Padding)
				{
					string oldCriteria = m_currentSortCriteria;
					// Clicking a new header restarts at ascending order. Clicking the same header
					// again flips the direction.
					if (headerClicked != m_lastHeaderClicked)
					{
						SortDirection = ListSortDirection.Ascending;

						PVGridViewColumn pvGVC = headerClicked.Column as PVGridViewColumn;
						if (pvGVC != null)
						{
							SortColumn = pvGVC.ColumnName;
							
							// convert some drop-downs from the user-visible strings to the queryable strings
							switch (SortColumn.ToLower())
							{
								case "tracknumber":
									SortColumn = "tracknum";
									break;
								case "year":
									SortColumn = "date";
									break;
								case "filename":
									SortColumn = "name"; 
									break;
							}
						}
						 
					}
					else
					{
						SortDirection = (SortDirection == ListSortDirection.Ascending ?
										ListSortDirection.Descending : ListSortDirection.Ascending);
					}

					// Ascending is +, descending is -
					m_currentSortCriteria = string.Format("{0}{1}", (SortDirection == ListSortDirection.Ascending) ? '+' : '-', SortColumn);

					if (SortDirection == ListSortDirection.Ascending)
					{
						headerClicked.Column.HeaderTemplate = this.Resources["HeaderTemplateArrowUp"] as DataTemplate;
					}
					else
					{
						headerClicked.Column.HeaderTemplate = this.Resources["HeaderTemplateArrowDown"] as DataTemplate;
					}

					// Only the current sort header shows an arrow. The previous header's arrow
					// template is cleared.
					if (m_lastHeaderClicked != null && m_lastHeaderClicked != headerClicked)
						m_lastHeaderClicked.Column.HeaderTemplate = null;

					m_lastHeaderClicked = headerClicked;

					SetupTooltip();

					// Raise SortInfoChanged event
					if (SortInfoChanged != null)
						SortInfoChanged(this, new DependencyPropertyChangedEventArgs(SortColumnProperty, oldCriteria, m_currentSortCriteria));
				}
			}
		}
		#endregion

		#region ListViewHandlers

		private void OnHiddenColumnsChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			switch (m_mediaType)
			{
				case MEDIA_ITEM_M_TYPE.MIT_MUSIC: _musicGridView = null; break;
				case MEDIA_ITEM_M_TYPE.MIT_PHOTO: _photoGridView = null; break;
				case MEDIA_ITEM_M_TYPE.MIT_VIDEO: _videoGridView = null; break;
			}

			SetupListviewColumns();
		}

		/// <summary>
		/// This enum is nested, so callers outside this class refer to it as
		/// GridControl.GridControlEditMode.
		/// </summary>
		public enum GridControlEditMode
		{
			OFF,
			ON
		}

		private void StoreColumnInfo()
		{
			// store current column width and order into the settings
			string colInfo = "";
			// Written as "Header:ActualWidth;" for every visible column, for example
			// "Title:120;Artist:85.5;".
			foreach (PVGridViewColumn gvc in (_listView.View as GridView).Columns)
				colInfo += gvc.Header + ":" + gvc.ActualWidth + ";";

			Settings.Default.GridColumnInfo = colInfo;
		}

		private void RestoreColumnInfo()
		{
		}

		private void SetupListviewColumns()
		{
			// Each media type's view is built once and reused until its cache field is set back to
			// null. An unknown media type leaves the current view in place.
			switch (m_mediaType)
			{
				case MEDIA_ITEM_M_TYPE.MIT_MUSIC:
					if (_musicGridView == null)
					{
						_musicGridView = DuplicateGridView(_musicGridViewFull);
						string[] hiddenColumns = Settings.Default.HiddenGridColumnsMusic.Split(',');
						CreateContextMenuAndHideColumns(_musicGridView, hiddenColumns);
					}
					_listView.View = _musicGridView;
					break;
				case MEDIA_ITEM_M_TYPE.MIT_PHOTO:
					if (_photoGridView == null)
					{
						_photoGridView = DuplicateGridView(_photoGridViewFull);
						string[] hiddenColumns = Settings.Default.HiddenGridColumnsPhoto.Split(',');
						CreateContextMenuAndHideColumns(_photoGridView, hiddenColumns);
					}
					_listView.View = _photoGridView;
					break;
				case MEDIA_ITEM_M_TYPE.MIT_VIDEO:
					if (_videoGridView == null)
					{
						_videoGridView = DuplicateGridView(_videoGridViewFull);
						string[] hiddenColumns = Settings.Default.HiddenGridColumnsVideo.Split(',');
						CreateContextMenuAndHideColumns(_videoGridView, hiddenColumns);
					}
					_listView.View = _videoGridView;
					break;
				default:
					break;
			}
		}

		private void SetupTooltip()
		{
			// we want to create a tooltip that changes based on the column that is being sorted
			string template = "<DataTemplate><StackPanel>";

			// arrays for the tooltip titles and xaml binding strings
			List<string> tooltipArray = new List<string>(3);
			List<string> bindingArray = new List<string>(3);

			// add to the arrays depending on the media type
			switch(m_mediaType)
			{
				case MEDIA_ITEM_M_TYPE.MIT_MUSIC:

					// SortColumn is compared case-sensitively. Any other value gets the
					// Title-first layout.
					if (SortColumn == "Artist")
					{
						tooltipArray.Add("Artist");
						bindingArray.Add("Artist");

						tooltipArray.Add("Album");
						bindingArray.Add("Album");

						tooltipArray.Add("Title");
						bindingArray.Add("Name");
					}
					else if (SortColumn == "Album")
					{
						tooltipArray.Add("Album");
						bindingArray.Add("Album");

						tooltipArray.Add("Artist");
						bindingArray.Add("Artist");

						tooltipArray.Add("Title");
						bindingArray.Add("Name");
					}
					else // title
					{
						tooltipArray.Add("Title");
						bindingArray.Add("Name");

						tooltipArray.Add("Artist");
						bindingArray.Add("Artist");

						tooltipArray.Add("Album");
						bindingArray.Add("Album");
					}
					break;

				case MEDIA_ITEM_M_TYPE.MIT_PHOTO:
				case MEDIA_ITEM_M_TYPE.MIT_VIDEO:
					tooltipArray.Add("Title");
					bindingArray.Add("Name");

					tooltipArray.Add("Description");
					bindingArray.Add("Description");
					break;

				// This branch is also taken when SetupTooltip runs in the constructor before a
				// media type is set, which gives a single Title row.
				default:
					tooltipArray.Add("Title");
					bindingArray.Add("Name");
					break;
			}


			// create all of the tooltip strings
			for (int i = 0; i < bindingArray.Count; i++)
			{
				template += "<StackPanel Orientation=\"Horizontal\">"+
								"<TextBlock Text=\"" + tooltipArray[i] + ": \" />"+
								"<TextBlock Text=\"{Binding Path=ClosestItem." +bindingArray[i]+ "}\" />" +
							"</StackPanel>";
			}

			// final xaml text
			template += "</StackPanel></DataTemplate>";

			// create a parser context to get our datatemplate
			System.Windows.Markup.ParserContext context = new ParserContext();
			// The presentation namespace is registered as the default so that the unprefixed
			// element names in the template resolve.
			context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
			context.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");

			DataTemplate xamlTemplate = (DataTemplate)XamlReader.Load(new MemoryStream(Encoding.ASCII.GetBytes(template)), context);

			// set the final datatemplate
			ScrollingPreviewService.SetVerticalScrollingPreviewTemplate(_listView, xamlTemplate);
		}

		#endregion

		#region Drag Methods

		private void listView_PreviewDragEnter(object sender, DragEventArgs e)
		{
			GetDropInfo(e);

			if (m_dragTargetItem != null)
			{
				AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(m_dragTargetItem);
				if (adornerLayer != null)
				{
					// The adorner is created only when the drag enters. Drag-over only updates
					// which half of the item it marks.
					m_adorner = new ListBoxItemDropAdorner(m_dragTargetItem);
					adornerLayer.Add(m_adorner);
				}
			}

			e.Handled = true;
		}

		private void listView_PreviewDragOver(object sender, DragEventArgs e)
		{
			GetDropInfo(e);

			if (m_adorner != null)
			{
				m_adorner.IsInFirstHalf = m_isInFirstHalfOfItem;
				m_adorner.InvalidateVisual();
			}

			e.Handled = true;
		}

		private void listView_PreviewDragLeave(object sender, DragEventArgs e)
		{
			RemoveAdorner();

			e.Handled = true;
		}

		private void listView_Drop(object sender, DragEventArgs e)
		{
			// The drop marker is removed first, before any requests are raised.
			RemoveAdorner();

			// request the adds/reorderings
			if (e.Data.GetDataPresent("PVMediaItemList"))
			{
				PVMediaItemListM items = e.Data.GetData("PVMediaItemList") as PVMediaItemListM;

				// DoDragDrop blocks until the drop ends, so m_dragging is true only when the data
				// came from this same control. Such a drop is a reorder. Data from anywhere else
				// becomes add requests.
				if (m_dragging)
				{
					// get the indices of the list that was dragged (saves us from getting it later after the collection is modified)
					int[] itemIndexes = new int[items.Count];

					int i = 0;
					foreach (PVMediaItemM item in items)
					{
						itemIndexes[i++] = _listView.Items.IndexOf(item);
					}

					// The indices were taken before any request was raised. After each move, the
					// later indices are corrected so they still point at the right items.
					for (int idx = 0; idx < itemIndexes.Length; idx++)
					{
						int curIdx = itemIndexes[idx];

						GridControlEditEventArgs editArgs = new GridControlEditEventArgs(ItemReorderRequestedEvent, this);
						editArgs.OldIndex = curIdx;
						editArgs.NewIndex = m_dropIndex;
						RaiseEvent(editArgs);

						for (int idx2 = (idx + 1); idx2 < itemIndexes.Length; idx2++)
						{
							// if this index is affected by the shifting event above, the shift the index we're iterating
							if ((itemIndexes[idx2] > editArgs.OldIndex) && (itemIndexes[idx2] < m_dropIndex))
								itemIndexes[idx2]--;
							// an item moved up pushes the items from the drop index to its old place one down
							else if ((itemIndexes[idx2] < editArgs.OldIndex) && (itemIndexes[idx2] >= m_dropIndex))
								itemIndexes[idx2]++;
						}

						// since we're now going to the right of the drop location, we need to add 1 to the new index each time
						// (also when the item was already at the drop index, so the next one goes after it)
						if (editArgs.OldIndex >= m_dropIndex)
							m_dropIndex++;
					}
				}
				else
				{
					// go through the list of source items and generate an add event for each item
					foreach (PVMediaItemM item in items)
					{
						// raise the event so that an add can be done externally, then requery
						GridControlEditEventArgs editArgs = new GridControlEditEventArgs(ItemAddRequestedEvent, this) { ItemIndex = m_dropIndex, NewIndex = m_dropIndex++ };
						editArgs.AddedItem = item;
						RaiseEvent(editArgs);
					}
				}
			}
		}
		#endregion

		#region Shared Drag Methods

		private void GetDropInfo(DragEventArgs e)
		{
			int itemsControlCount = _listView.Items.Count;

			if (CanDraggedDataBeDropped(e))
			{
				if (itemsControlCount > 0)
				{
					m_dragTargetItem = _listView.ContainerFromElement((DependencyObject)e.OriginalSource) as ListViewItem;
					if (m_dragTargetItem != null)
					{
						Point positionInItem = e.GetPosition(m_dragTargetItem);
						// Dropping in the lower half of an item means dropping after it. For
						// example, on a 40-pixel item at index 4, a pointer at Y = 25 gives drop
						// index 5.
						m_isInFirstHalfOfItem = positionInItem.Y < m_dragTargetItem.ActualHeight / 2;
						m_dropIndex = _listView.ItemContainerGenerator.IndexFromContainer(m_dragTargetItem);
						// we need to increment here because if we're past the mid-point, then we always drop after the drag target
						if (m_isInFirstHalfOfItem == false)
							m_dropIndex++;
					}
					else
					{
						// If the pointer is below the last item, the drop goes after it, at
						// Items.Count. An empty list takes index 0. Data that can't be dropped
						// leaves -1.
						m_dragTargetItem = _listView.ItemContainerGenerator.ContainerFromIndex(itemsControlCount - 1) as ListViewItem;
						m_isInFirstHalfOfItem = false;
						m_dropIndex = itemsControlCount;
					}
				}
				else
				{
					m_dragTargetItem = null;
					m_dropIndex = 0;
				}
			}
			else
			{
				m_dragTargetItem = null;
				m_dropIndex = -1;
			}
		}

		private bool CanDraggedDataBeDropped(DragEventArgs e)
		{
			// Only allow drops if we are in edit mode.  This applies both externally as well as internally.
			e.Effects = DragDropEffects.None;
			// Drops are accepted only in edit mode, and only onto a playlist that isn't a smart
			// playlist. Both internal and external drags must meet this. A drag from this same
			// control (a reorder) is a Move; data from anywhere else is added, which is a Copy,
			// the effect every drag source offers.
			if ((EditMode == GridControlEditMode.ON) && (this.DataContext is PVMediaItemPlaylistM) && ((this.DataContext as PVMediaItemPlaylistM).IsSmartPlaylist == false))
			{
				e.Effects = m_dragging ? DragDropEffects.Move : DragDropEffects.Copy;
				return true;
			}

			return false;
		}

		private void RemoveAdorner()
		{
			if (m_adorner != null)
			{
				// remove the adorner (this also removes the adoree (targetItem) from the adorner layer!
				AdornerLayer al = AdornerLayer.GetAdornerLayer(m_dragTargetItem);
				if (al != null)
					al.Remove(m_adorner);
				m_adorner = null;
			}
		}

		#endregion
	}
}
