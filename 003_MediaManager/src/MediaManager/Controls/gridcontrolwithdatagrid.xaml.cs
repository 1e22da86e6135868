/*
 * Wraps a WPF DataGrid that lists media items for music, photo or video, and adds its own
 * selection, sorting, column, drag-and-drop and context-menu behaviour on top of it. Mouse and key
 * handlers keep two row indices, an anchor and a moving end, and use them for shift and page
 * selection instead of the DataGrid's own selection. Sorting, removal, reordering, adding,
 * playback and copying are not done here: the control raises events or calls the application
 * controller, and leaves the work to the host. Column visibility, widths and display order are
 * read from and written back to application settings keyed by media type or grid type. Changing
 * the media type rebuilds the column menu, the column visibility and the scroll tooltip in that
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PVControlPointManagedLibrary;
using Util;
using System.Windows.Markup;
using System.IO;
using System.Windows.Threading;
using MediaManager.Themes;
using System.Runtime.InteropServices;
using MediaManager.Locale;
using System.Diagnostics;

namespace MediaManager.Controls
{
    public partial class GridControlWithDataGrid : UserControl, IMediaListProvider
    {
        #region Variable Declarations

        /// <summary>
        /// Position of the last left-button press, taken relative to the window because GetPosition
        /// gets null; PreviewMouseMove measures the pointer's distance from it against the system
        /// minimum drag distances before starting a drag.
        /// </summary>
        private Point m_dragStartPoint;

        // For sorting
        private string m_currentSortCriteria = "+Title";
        /// <summary>
        /// The criteria string above is a sign followed by a column name, such as "+Title" or
        /// "-Artist". m_lastSortColumn is the grid column whose header shows the sort arrow; it is
        /// null when no shown column matches the current sort.
        /// </summary>
        private DataGridColumn m_lastSortColumn = null;

        // For searches
        private MMAppController m_controller;

        //For cleanup
        private bool m_cleaningup = false;

        // For Context Menus
        private ContextMenu m_dataGridContextMenu;

        /// <summary>
        /// Starts as UNKNOWN, so the first real media type assigned through MediaType differs from
        /// it and triggers the first build of the column menu, column visibility and tooltip.
        /// </summary>
        private MEDIA_ITEM_M_TYPE m_mediaType = MEDIA_ITEM_M_TYPE.UNKNOWN;

        // For drag & drop
        private DataGridRow m_dragTargetItem;
        /// <summary>
        /// True when the pointer is over the upper half of the target row, meaning the drop goes
        /// before that row rather than after it.
        /// </summary>
        private bool m_isInFirstHalfOfItem;
        /// <summary>
        /// Row position the dragged items will be inserted at; -1 when the current drag cannot be
        /// dropped here, 0 for an empty grid, and the item count when dropped below the last row.
        /// </summary>
        private int m_dropIndex = -1;
        /// <summary>
        /// Adorner currently drawn on m_dragTargetItem while a drag hovers over the grid; null when
        /// none is shown.
        /// </summary>
        private DataGridItemDropAdorner m_dragAdorner;

        // For choosing the DragDropEffects argument in DataGrid DoDragDrop
        private DragDropEffects _allowedDragDropEffects = DragDropEffects.Copy;

        // For clicks on already selected rows
        private bool m_previouslySelectedRowClicked = false;
        /// <summary>
        /// Set once a drag starts after a press; a release that follows a drag must not put the
        /// clicked cell into edit mode.
        /// </summary>
        private bool m_dragStartedSinceLastClick = false;
        /// <summary>
        /// Set by a double-click and cleared by the next single press, so a pending edit timer does
        /// not start editing a row that was just double-clicked.
        /// </summary>
        private bool m_itemDoubleClicked = false;
        /// <summary>
        /// True between BeginningEdit and CellEditEnding; most mouse handlers return early while it
        /// is set so that clicks and drags do not disturb the cell being edited.
        /// </summary>
        private bool m_editingCell = false;
        /// <summary>
        /// True only for the duration of DoDragDrop started from this grid, which lets the drop and
        /// drop-effect code tell a reorder inside the grid from a drop of outside data.
        /// </summary>
        private bool m_dragging = false;

        // For keyboard selection progress.
        private bool m_processingKeystroke = false;

        // For single-click edit timing
        private DispatcherTimer m_editCellTimer;

        // For double-click timing
        [DllImport("user32.dll")]
        private static extern uint GetDoubleClickTime();


        // For multi-select.
        private static string[] s_musicColumnsBySortPath = {"Name", "Duration", "Artist", "Album", "Genre", "DiscNumber", "TrackNumber", "Rating", "LastPlayedTime", "PlayCount", "FileType", "Composer", "Description", "Year", "Keywords", "FileSize"};
        /// <summary>
        /// Each array holds the SortMemberPath values a media type may show; the music one is also
        /// used for UNKNOWN. A grid column whose SortMemberPath is in none of the active array is
        /// hidden and gets no entry in the column menu.
        /// </summary>
        private static string[] s_photoColumnsBySortPath = {"Name", "Folder", "Description", "Keywords", "Rating", "Date", "FileType", "PlayCount", "Resolution", "FileSize"};
        private static string[] s_videoColumnsBySortPath = {"Name", "Folder", "Genre", "DiscNumber", "Duration", "Description", "Keywords", "Rating", "Date", "FileType", "PlayCount", "Resolution", "FileSize"};
        /// <summary>
        /// Row and cell under the last left or right press; the preview, edit-metadata and
        /// edit-timer handlers act on them later, after the press itself has been handled.
        /// </summary>
        private DataGridRow m_clickedRow;
        private DataGridCell m_clickedCell;
        /// <summary>
        /// Moving end of a keyboard or shift selection; with m_baseSelectionIndex as the anchor,
        /// the rows between the two are the selected range.
        /// </summary>
        private int m_lastSelectedRowIndex;
        /// <summary>
        /// Anchor row of shift selection and the first row GetListOfItems returns; -1 until a row
        /// has been chosen, which makes shift-click start from the clicked row itself.
        /// </summary>
        private int m_baseSelectionIndex = -1;

        // For column re-ordering
        private bool updatingDisplayIndex = false;
        /// <summary>
        /// 0 selects the flow-view column order, 1 the folder view and 2 the playlist editor; any
        /// other value reads and writes no stored order.
        /// </summary>
        private int m_gridType = -1; // To decide which column order to use, the search grid or the playlist grid.

        // For "Play On Selected Device", to wait until renderer is up.
        private DispatcherTimer m_retryOnLocalQueueTimer;
        /// <summary>
        /// Counts the one-second retries made while a local renderer starts; after three the next
        /// attempt resets it to 0 without retrying.
        /// </summary>
        private int m_retryOnLocalQueueCount = 0;
        #endregion

        #region Dependency Properties

        /// <summary>
        /// Default -1; each change copies the new value into m_gridType and reapplies the stored
        /// column order for that grid.
        /// </summary>
        public static readonly DependencyProperty GridTypeProperty =
            DependencyProperty.Register("GridType", typeof(int), typeof(GridControlWithDataGrid),
            new PropertyMetadata(-1, GridTypePropertyChanged));

        /// <summary>
        /// The change callback only returns early during Cleanup and otherwise does nothing, so the
        /// DataGrid gets its items through XAML bindings to this property rather than through code
        /// here.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(GridControlWithDataGrid),
            new PropertyMetadata(ItemsSourceChanged));

        /// <summary>
        /// Setting this pushes the index into the inner DataGrid and scrolls the row into view, so
        /// a host can select a row by index and see it.
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(Int32), typeof(GridControlWithDataGrid),
            new PropertyMetadata(-1, SelectedIndexChanged));

        /// <summary>
        /// Updated by UpdateSelection from the DataGrid's selected item; its change callback
        /// converts the DataGrid's selected item back into SelectedIndex.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(PVMediaItemM), typeof(GridControlWithDataGrid),
            new PropertyMetadata(SelectedItemChanged));

        /// <summary>
        /// Holds the server sort key of the current sort, such as "Title", "Artist" or "tracknum",
        /// not always the column's SortMemberPath; it is an empty string when no column can be
        /// sorted.
        /// </summary>
        public static readonly DependencyProperty SortColumnProperty =
            DependencyProperty.Register("SortColumn", typeof(string), typeof(GridControlWithDataGrid));

        public static readonly DependencyProperty SortDirectionProperty =
            DependencyProperty.Register("SortDirection", typeof(ListSortDirection), typeof(GridControlWithDataGrid));

        /// <summary>
        /// Default OFF; ON enables dropping onto the grid, Move as a drag effect and the Delete key
        /// removal request.
        /// </summary>
        public static readonly DependencyProperty EditModeProperty =
            DependencyProperty.Register("EditMode", typeof(GridControlWithDataGridEditMode), typeof(GridControlWithDataGrid),
            new PropertyMetadata(GridControlWithDataGridEditMode.OFF, EditModeChanged));

        public int GridType
        {
            get { return (int)GetValue(GridTypeProperty); }
            set { SetValue(GridTypeProperty, value); }
        }

        //The Items or ItemsSources list will be provided by hosting window.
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

        // This stuff is needed to reset the sort arrow, as resetting the SortColumn doesn't shift the descending mode to the next column to sort.
        public event DependencyPropertyChangedEventHandler SortInfoChanged;

        public ListSortDirection SortDirection
        {
            get
            {
                return (ListSortDirection)GetValue(SortDirectionProperty);
            }
            set
            {
                SetValue(SortDirectionProperty, value);
            }
        }

        /// <summary>
        /// Returns the sign-and-column string built by sorting, such as "-Album"; hosts can pass it
        /// on as the request for sorted data.
        /// </summary>
        public string SortCriteria
        {
            get { return m_currentSortCriteria; }
        }

        public MEDIA_ITEM_M_TYPE MediaType
        {
            // Write-only. Assigning the current type again does nothing; a new type rebuilds the
            // column menu first, then column visibility, which may reset the sort, then the
            // tooltip that depends on SortColumn.
            set
            {
                if (value != m_mediaType)
                {
                    m_mediaType = value;
                    CreateContextMenu();
                    SetupDataGridColumns();
                    SetupTooltip();
                }
            }
        }

        public GridControlWithDataGridEditMode EditMode
        {
            get { return (GridControlWithDataGridEditMode)GetValue(EditModeProperty); }
            set { SetValue(EditModeProperty, value); }
        }

        private static void GridTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GridControlWithDataGrid gridControlWithDataGrid = (GridControlWithDataGrid)d;
            gridControlWithDataGrid.GridTypeChanged(e);
        }

        /// <summary>
        /// Stores the new type before SetColumnOrder, because SetColumnOrder picks the settings key
        /// from m_gridType and not from the property.
        /// </summary>
        private void GridTypeChanged(DependencyPropertyChangedEventArgs e)
        {
            m_gridType = (int) e.NewValue;
            SetColumnOrder();
        }

        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GridControlWithDataGrid gridControlWithDataGrid = (GridControlWithDataGrid)d;
            gridControlWithDataGrid.ItemsSourceChanged(e);
        }

        private void ItemsSourceChanged(DependencyPropertyChangedEventArgs e)
        {
            if (m_cleaningup)
                return;
        }

        /// <summary>
        /// Keeps the grid's media type in step with the controller; the MediaType setter ignores a
        /// type equal to the current one.
        /// </summary>
        private void controller_CurrentMediaTypeChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.MediaType = m_controller.CurrentMediaType;
        }

        /// <summary>
        /// A new server can offer different sort and edit fields, so per-column sortability and
        /// read-only flags are recomputed from its capability strings.
        /// </summary>
        private void controller_CurrentServerChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            updateSortCapabilities();
            updateEditCapabilities();
        }

        private static void SelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GridControlWithDataGrid gridControlWithDataGrid = (GridControlWithDataGrid)d;
            gridControlWithDataGrid.SelectedIndexChanged(e);
        }

        /// <summary>
        /// Runs for every SelectedIndex change, including those made by SelectedItemChanged, so
        /// selecting through either property also scrolls the row into view.
        /// </summary>
        private void SelectedIndexChanged(DependencyPropertyChangedEventArgs e)
        {
            int newIndex = (int) e.NewValue;
            _dataGrid.SelectedIndex = newIndex;

            // Scroll the vertical offset if necessary to bring this index into view.
            ScrollIndexIntoView(newIndex);
        }

        /// <summary>
        /// Takes the ScrollViewer from the DataGrid's template, first child of its first child, and
        /// compares the row index directly with VerticalOffset and ViewportHeight, so it relies on
        /// a scroll offset counted in rows.
        /// </summary>
        private void ScrollIndexIntoView(int index)
        {
            DependencyObject border = VisualTreeHelper.GetChild(_dataGrid, 0);
            ScrollViewer scrollViewer = VisualTreeHelper.GetChild(border, 0) as ScrollViewer;
            // With offset 10 and a viewport of 20 rows, index 4 scrolls to offset 4 so the row is
            // on top, while index 35 scrolls to 35 - 20 + 1 = 16, showing rows 16 to 35 with the
            // row at the bottom, capped at ScrollableHeight.
            if(index < scrollViewer.VerticalOffset || index >= (scrollViewer.VerticalOffset + scrollViewer.ViewportHeight))
            {
                if (index < scrollViewer.VerticalOffset)
                {
                    // Scroll it to the top so it's visible.
                    scrollViewer.ScrollToVerticalOffset(index);
                }
                else
                {
                    // Need to bring ourselves down scroll so that the entry is all the way at the bottom.
                    scrollViewer.ScrollToVerticalOffset(Math.Min(scrollViewer.ScrollableHeight, (index - scrollViewer.ViewportHeight) + 1));
                }
            }
        }

        private static void SelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GridControlWithDataGrid gridControlWithDataGrid = (GridControlWithDataGrid)d;
            gridControlWithDataGrid.SelectedItemChanged(e);
        }

        /// <summary>
        /// Uses the DataGrid's own selected item, not e.NewValue; if its row has no generated
        /// container, being scrolled out of view and virtualised, SelectedIndex stays unchanged.
        /// </summary>
        private void SelectedItemChanged(DependencyPropertyChangedEventArgs e)
        {
            DependencyObject item = _dataGrid.ItemContainerGenerator.ContainerFromItem(_dataGrid.SelectedItem);

            if (item != null)
            {
                SelectedIndex = _dataGrid.ItemContainerGenerator.IndexFromContainer(item);
            }
        }

        #endregion

        #region Public Events

        //For internal grid process
        private static void EditModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GridControlWithDataGrid gridControlWithDataGrid = (GridControlWithDataGrid) d;
            gridControlWithDataGrid.EditModeChanged(e);
        }

        /// <summary>
        /// ON lets the grid accept drops and lets drags out of it offer Move as well as Copy; any
        /// other value allows only Copy and refuses drops.
        /// </summary>
        private void EditModeChanged(DependencyPropertyChangedEventArgs e)
        {
            GridControlWithDataGridEditMode newVal = (GridControlWithDataGridEditMode)e.NewValue;
            switch (newVal)
            {
                case GridControlWithDataGridEditMode.ON:
                    _dataGrid.AllowDrop = true;
                    _allowedDragDropEffects = DragDropEffects.Copy | DragDropEffects.Move;
                    break;
                default:
                    _dataGrid.AllowDrop = false;
                    _allowedDragDropEffects = DragDropEffects.Copy;
                    break;
            }
        }

        //Defined event to inform MainWindow retrieving ItemRemoval from the Grid  
        public static readonly RoutedEvent ItemRemovalRequestedEvent = EventManager.RegisterRoutedEvent("ItemRemovalRequested",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GridControlWithDataGrid));
        /// <summary>
        /// Bubbling events raised for the host. Removal, reorder and add carry a
        /// GridControlEditEventArgs with the row indices, and copy-to-server carries a
        /// MediaItemListEventArgs; the others carry plain RoutedEventArgs and the host reads the
        /// selection itself.
        /// </summary>
        public event RoutedEventHandler ItemRemovalRequested
        {
            add { AddHandler(ItemRemovalRequestedEvent, value); }
            remove { RemoveHandler(ItemRemovalRequestedEvent, value); }
        }

        /// <summary>
        /// Raised once per dragged item when rows of this grid are dropped back onto it, with
        /// OldIndex and NewIndex set.
        /// </summary>
        public static readonly RoutedEvent ItemReorderRequestedEvent = EventManager.RegisterRoutedEvent("ItemReorderRequested",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GridControlWithDataGrid));
        public event RoutedEventHandler ItemReorderRequested
        {
            add { AddHandler(ItemReorderRequestedEvent, value); }
            remove { RemoveHandler(ItemReorderRequestedEvent, value); }
        }

        /// <summary>
        /// Raised once per item dropped from outside the grid, with consecutive target indices
        /// starting at the drop position.
        /// </summary>
        public static readonly RoutedEvent ItemAddRequestedEvent = EventManager.RegisterRoutedEvent("ItemAddRequested",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GridControlWithDataGrid));
        public event RoutedEventHandler ItemAddRequested
        {
            add { AddHandler(ItemAddRequestedEvent, value); }
            remove { RemoveHandler(ItemAddRequestedEvent, value); }
        }

        /// <summary>
        /// Raised on a double-click once any local renderer needed has been started; the host
        /// decides what playing means.
        /// </summary>
        public static readonly RoutedEvent MediaItemDoubleClickedEvent = EventManager.RegisterRoutedEvent("MediaItemDoubleClicked",
                    RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GridControlWithDataGrid));
        public event RoutedEventHandler MediaItemDoubleClicked
        {
            add { AddHandler(MediaItemDoubleClickedEvent, value); }
            remove { RemoveHandler(MediaItemDoubleClickedEvent, value); }
        }

        public static readonly RoutedEvent MediaItemPreviewRequestedEvent = EventManager.RegisterRoutedEvent("MediaItemPreviewRequested",
                    RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GridControlWithDataGrid));
        public event RoutedEventHandler MediaItemPreviewRequested
        {
            add { AddHandler(MediaItemPreviewRequestedEvent, value); }
            remove { RemoveHandler(MediaItemPreviewRequestedEvent, value); }
        }

        public static readonly RoutedEvent CopyItemsToServerRequestedEvent = EventManager.RegisterRoutedEvent("CopyItemsToServerRequested",
                    RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GridControlWithDataGrid));
        public event RoutedEventHandler CopyItemsToServerRequested
        {
            add { AddHandler(CopyItemsToServerRequestedEvent, value); }
            remove { RemoveHandler(CopyItemsToServerRequestedEvent, value); }
        }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Sets the default ascending Title sort before anything reads it. The controller and
        /// settings handlers are wired only when the application implements IMMAppController;
        /// otherwise m_controller stays null and the handlers that use it must not run.
        /// </summary>
        public GridControlWithDataGrid()
        {
            InitializeComponent();

            this.SortDirection = ListSortDirection.Ascending;
            this.SortColumn = "Title";

            SetupTooltip();

            if (Application.Current is IMMAppController)
            {
                m_controller = (Application.Current as IMMAppController).Controller;
                m_controller.CurrentMediaTypeChanged += new DependencyPropertyChangedEventHandler(controller_CurrentMediaTypeChanged);
                m_controller.CurrentServerChanged += new DependencyPropertyChangedEventHandler(controller_CurrentServerChanged);

                Properties.Settings.Default.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Default_PropertyChanged);

                // Done last so the column setup triggered by the MediaType setter runs after the
                // handlers are attached; an UNKNOWN type equals the initial value and builds
                // nothing.
                MediaType = m_controller.CurrentMediaType;
            }
        }

        /// <summary>
        /// The column menu's Closed handler writes these same settings, so hiding a column through
        /// the menu comes back here and rebuilds both the menu and the column visibility.
        /// </summary>
        void Default_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HiddenGridColumnsMusic" ||
                e.PropertyName == "HiddenGridColumnsPhoto" ||
                e.PropertyName == "HiddenGridColumnsVideo")
            {
                this.CreateContextMenu();
                this.SetupDataGridColumns();
            }
        }
        /// <summary>
        /// The flag is raised around the resets so ItemsSourceChanged, which the null ItemsSource
        /// triggers, returns at once; it is lowered afterwards so later changes are handled
        /// normally.
        /// </summary>
        public void Cleanup()
        {
            this.m_cleaningup = true;

            SelectedItem = null;
            ItemsSource = null;
            this.DataContext = null;

            this.m_cleaningup = false;
        }
        #endregion 

        #region Event Handlers

        /// <summary>
        /// Builds the column chooser shown on the header. There is one checkable item per grid
        /// column that the media type supports, in grid column order, tagged with its
        /// SortMemberPath and unchecked when that path is in the type's comma-separated hidden
        /// list; an OK button closes the menu.
        /// </summary>
        private void CreateContextMenu()
        {
            string[] columns = s_musicColumnsBySortPath;
            string[] hiddenColumns = Properties.Settings.Default.HiddenGridColumnsMusic.Split(',');

            switch (m_mediaType)
            {
                case MEDIA_ITEM_M_TYPE.PHOTO :
                    hiddenColumns = Properties.Settings.Default.HiddenGridColumnsPhoto.Split(',');
                    columns = s_photoColumnsBySortPath;
                    break;
                case MEDIA_ITEM_M_TYPE.VIDEO :
                    hiddenColumns = Properties.Settings.Default.HiddenGridColumnsVideo.Split(',');
                    columns = s_videoColumnsBySortPath;
                    break;
            }

            m_dataGridContextMenu = new ContextMenu();
            m_dataGridContextMenu.Closed += new RoutedEventHandler(OnContextMenuClosed);
            // StaysOpen together with StaysOpenOnClick on each item lets several columns be
            // toggled in one visit; the hidden list is written only when the menu closes.
            m_dataGridContextMenu.StaysOpen = true;

            foreach (DataGridColumn column in _dataGrid.Columns)
            {
                foreach (string c in columns)
                {
                    if (column.SortMemberPath == c) // Only for the colums we support.
                    {
                        MenuItem mi = new MenuItem();
                        mi.StaysOpenOnClick = true;
                        mi.Header = column.Header;
                        mi.IsCheckable = true;
                        mi.IsChecked = true;
                        mi.Tag = column.SortMemberPath;

                        foreach (string hc in hiddenColumns)
                        {
                            if (column.SortMemberPath == hc)
                            {
                                mi.IsChecked = false;
                                break;
                            }
                        }
                        // The column whose header equals the localised "Title" text cannot be
                        // unchecked, so at least the title column can always stay shown.
                        if (column.Header.ToString() == UIStrings.ResourceManager.GetString("Title", System.Globalization.CultureInfo.CurrentCulture))
                        {
                            mi.IsEnabled = false;
                        }
                        m_dataGridContextMenu.Items.Add(mi);
                        break;
                    }
                }
            }
            Button b = new Button();
            b.Content = MediaManager.Locale.UIStrings.ResourceManager.GetString("OK", System.Globalization.CultureInfo.CurrentCulture);
            b.Click += new RoutedEventHandler(OnContextMenuCloseButton);
            m_dataGridContextMenu.Items.Add(b);
        }

        /// <summary>
        /// The OK button lives inside the menu, so it walks up Parent links until it reaches the
        /// ContextMenu and closes it, which raises OnContextMenuClosed.
        /// </summary>
        void OnContextMenuCloseButton(object sender, RoutedEventArgs e)
        {
            FrameworkElement parent = sender as FrameworkElement;
            while (parent != null)
            {
                if (parent is ContextMenu)
                {
                    (parent as ContextMenu).IsOpen = false;
                    break;
                }
                else
                {
                    parent = parent.Parent as FrameworkElement;
                }
            }
        }

        /// <summary>
        /// Reads the checked state of every column item, stores the current column widths and saves
        /// the unchecked SortMemberPaths as a comma-separated hidden list for the current media
        /// type.
        /// </summary>
        void OnContextMenuClosed(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = sender as ContextMenu;
            if (cm != null)
            {
                string hiddenColumns = "";
                bool somethingsShowing = false;
                try
                {
                    // The OK button added last by CreateContextMenu is not a MenuItem, so the cast
                    // in this loop throws when it reaches it; the empty catch ends the loop there
                    // after every column item has been read.
                    foreach (MenuItem mi in cm.Items)
                    {
                        if (mi.IsChecked)
                        {
                            somethingsShowing = true;
                        }
                        else
                        {
                            hiddenColumns += (mi.Tag as string) + ",";
                        }
                    }
                }
                catch (System.Exception) { }

                // With all columns unchecked, the message is shown and nothing is saved, so the
                // previous hidden list and column visibility stay in force.
                if (!somethingsShowing)
                {
                    MessageBox.Show(UIStrings.NeedOneVisibleColumnMessage, ApplicationThemes.ProgramTitle);
                    return;
                }

                // Remove the last ','
                if (hiddenColumns != "")
                {
                    // Example: unchecking Genre and Rating builds "Genre,Rating," and stores
                    // "Genre,Rating".
                    hiddenColumns = hiddenColumns.Substring(0, hiddenColumns.Length - 1);
                }

                // Widths are stored before the hidden-list setting changes, because that change
                // rebuilds the columns through Default_PropertyChanged.
                StoreColumnInfo();

                switch (m_mediaType)
                {
                    case MEDIA_ITEM_M_TYPE.MUSIC :
                        Properties.Settings.Default.HiddenGridColumnsMusic = hiddenColumns;
                        break;
                    case MEDIA_ITEM_M_TYPE.PHOTO :
                        Properties.Settings.Default.HiddenGridColumnsPhoto = hiddenColumns;
                        break;
                    case MEDIA_ITEM_M_TYPE.VIDEO :
                        Properties.Settings.Default.HiddenGridColumnsVideo = hiddenColumns;
                        break;
                    // For UNKNOWN no hidden list is saved, even though the menu was built from the
                    // music columns.
                    default :
                        return;
                }
            }
        }

        /// <summary>
        /// A column can be sorted only when the server's capability string contains its server sort
        /// key in upper case; if the current SortColumn is no longer supported the sort falls back
        /// to Title or to none.
        /// </summary>
        private void updateSortCapabilities()
        {
            PVMediaServerM currentServer = m_controller.CurrentServer;
            string sortCapabilities = currentServer.SortCapabilities;
            string sortColumn;
            foreach (DataGridColumn dataGridColumn in _dataGrid.Columns)
            {
                sortColumn = sortValueForColumn(dataGridColumn);
                // A substring test: a column mapped to "tracknum" is sortable when the string
                // contains "TRACKNUM" anywhere.
                dataGridColumn.CanUserSort = sortCapabilities.Contains(sortColumn.ToUpper());
            }
            string column = SortColumn;
            if (column != null && 0 < column.Length)
            {
                if (!sortCapabilities.Contains(column.ToUpper()))
                {
                    // Reset the sort to a sort field that is not TITLE FILENAME.
                    ResetSort();
                }
            }
        }

        /// <summary>
        /// The same key mapping as sorting decides editability: a column whose upper-case key is
        /// not in the edit capability string becomes read-only.
        /// </summary>
        private void updateEditCapabilities()
        {
            PVMediaServerM currentServer = m_controller.CurrentServer;
            string editCapabilities = currentServer.EditCapabilities;
            string editColumn;
            foreach (DataGridColumn dataGridColumn in _dataGrid.Columns)
            {
                editColumn = sortValueForColumn(dataGridColumn);
                dataGridColumn.IsReadOnly = !editCapabilities.Contains(editColumn.ToUpper());
            }
        }

        /// <summary>
        /// Maps a column's SortMemberPath to the server sort key: TrackNumber gives "tracknum",
        /// Year gives "date", Name and FileName give "title", and any other path is returned as
        /// written.
        /// </summary>
        private string sortValueForColumn(DataGridColumn column)
        {
            string sortCriteria = column.SortMemberPath;
            switch (sortCriteria.ToLower())
            {
                case "tracknumber":
                    sortCriteria = "tracknum";
                    break;
                case "year":
                    sortCriteria = "date";
                    break;
                case "name":
                case "filename":
                    sortCriteria = "title";
                    break;
            }
            return sortCriteria;
        }

        /// <summary>
        /// Inverse of sortValueForColumn for incoming criteria: "tracknum" finds TrackNumber,
        /// "date" finds Year and "title" finds Name, all compared without case. If several columns
        /// match, the last one wins; null means no column matches.
        /// </summary>
        private DataGridColumn columnForSortValue(string sortCriteria)
        {
            DataGridColumn ret = null;
            string sortColumn = sortCriteria;
            switch (sortCriteria.ToLower())
            {
                case "tracknum":
                    sortColumn = "tracknumber";
                    break;
                case "date":
                    sortColumn = "year";
                    break;
                case "title":
                    sortColumn = "name";
                    break;
                default:
                    break;
            }
            foreach (DataGridColumn dataGridColumn in _dataGrid.Columns)
            {
                if (sortColumn.ToLower().Equals(dataGridColumn.SortMemberPath.ToLower()))
                {
                    ret = dataGridColumn;
                }
            }
            return ret;
        }

        /// <summary>
        /// Forgets the arrow column, so the next SetupSortedColumn call applies its criteria even
        /// when they equal the current string.
        /// </summary>
        public void ResetLastSortColumn()
        {
            m_lastSortColumn = null;
        }

        /// <summary>
        /// Clears the arrow on the old column, then sorts ascending by Title when the server lists
        /// TITLE among its sort fields, or sets no sort at all with empty SortColumn and criteria.
        /// </summary>
        private void ResetSort()
        {
            if (m_lastSortColumn != null)
            {
                m_lastSortColumn.SortDirection = null;
                m_lastSortColumn = null;
            }
            PVMediaServerM currentServer = m_controller.CurrentServer;
            string sortCapabilities = currentServer.SortCapabilities;
            if (sortCapabilities.Contains("TITLE"))
            {
                SortDirection = ListSortDirection.Ascending;
                SortColumn = "Title";
                m_currentSortCriteria = "+Title";
            }
            else
            {
                // No column to sort by.
                this.SortColumn = "";
                m_currentSortCriteria = "";
            }
        }

        /// <summary>
        /// Applies sort criteria from the data source, such as "-date". The first character gives
        /// the direction, and the rest is the key, which is mapped back to a column so its header
        /// shows the arrow.
        /// </summary>
        public void SetupSortedColumn(string containerSortCriteria)
        {
            // Runs when the criteria differ from the current ones, or when no arrow column is
            // known even though they match; null criteria change nothing.
            if (containerSortCriteria != null && (m_currentSortCriteria != containerSortCriteria || null == m_lastSortColumn))
            {
                if (m_lastSortColumn != null)
                {
                    m_lastSortColumn.SortDirection = null;
                }
                
                m_currentSortCriteria = containerSortCriteria;
                ListSortDirection direction = ListSortDirection.Ascending;
                if (containerSortCriteria.StartsWith("-"))
                {
                    direction = ListSortDirection.Descending;
                }
                this.SortDirection = direction;
                // Example: "-date" gives Descending and SortColumn "date", and columnForSortValue
                // then returns the Year column. A criteria string shorter than one character would
                // make this Substring throw.
                string column = containerSortCriteria.Substring(1);
                this.SortColumn = column;

                m_lastSortColumn = columnForSortValue(column);
                if (m_lastSortColumn != null)
                {
                    m_lastSortColumn.SortDirection = direction;
                }

                SetupTooltip();
            }
        }

        /// <summary>
        /// Clicking a header only records the new criteria and raises SortInfoChanged; the rows
        /// themselves are not reordered here, so the host has to reload them in the new order.
        /// </summary>
        private void dataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            DataGridColumn newColumn = e.Column;
            if (newColumn != null)
            {
                // Setup our column direction and name members which will get turned into a sort across our bound data
                string oldCriteria = m_currentSortCriteria;

                // Compared by reference: a click on a different column starts ascending on that
                // column's server key, and a click on the same column flips the direction.
                if (newColumn != m_lastSortColumn)
                {
                    // New sort. Start in ascending direction
                    this.SortDirection = ListSortDirection.Ascending;
                    this.SortColumn = sortValueForColumn(newColumn);
                }
                else
                {
                    // Existing sort, reverse the sort direction
                    this.SortDirection = (this.SortDirection == ListSortDirection.Ascending)
                            ? ListSortDirection.Descending : ListSortDirection.Ascending;
                }
                // Example: a first click on Artist gives "+Artist", a second click gives
                // "-Artist", and a click on Track # after that gives "+tracknum".
                m_currentSortCriteria = string.Format("{0}{1}", (this.SortDirection == ListSortDirection.Ascending) ? '+' : '-', this.SortColumn);
                m_lastSortColumn = newColumn;

                SetupTooltip();

                // Since the search criteria can change without our GridType changing we need this to go through a second path rather than defaulting 
                // everything off of the binding in XAML.
                if (this.SortInfoChanged != null)
                {
                    // The event carries the previous and new criteria strings as its old and new
                    // values, tagged with SortColumnProperty, so one listener can see both.
                    SortInfoChanged(this, new DependencyPropertyChangedEventArgs(SortColumnProperty, oldCriteria, m_currentSortCriteria));
                }
            }

            // Keep our view's sorting UI synchronized
            newColumn.SortDirection = this.SortDirection;

            // Since we wont the default sorting to go off and sort the backing collection and will instead kick off a new net request handle it ourself.
            e.Handled = true;
        }

        /// <summary>
        /// Sets the flag the mouse handlers test; CellEditEnding clears it together with the
        /// pending click-to-edit state.
        /// </summary>
        private void dataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            m_editingCell = true;
        }

        private void dataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            m_editingCell = false;
            m_previouslySelectedRowClicked = false;
        }

        /// <summary>
        /// A right press on an unselected row selects only that row before the row menu opens; on
        /// an already selected row the whole selection is kept, so menu actions apply to all
        /// selected rows.
        /// </summary>
        private void dataGrid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (m_editingCell)
            {
                return;
            }
            m_clickedRow = (e.OriginalSource as UIElement).FindAncestor<DataGridRow>();
            if (m_clickedRow != null)
            {
                m_clickedCell = (e.OriginalSource as UIElement).FindAncestor<DataGridCell>();
                if (!m_clickedRow.IsSelected)
                {
                    // If not selected, replace the current selection
                    _dataGrid.SelectedItems.Clear();
                    m_clickedRow.IsSelected = true;
                    _dataGrid.SelectedItem = _dataGrid.ItemContainerGenerator.ItemFromContainer(m_clickedRow);
                    UpdateSelection();
                }
                ContextMenu cm = this.FindResource("rowContextMenu") as ContextMenu;
                cm.PlacementTarget = m_clickedRow;
                // Opened by hand, the menu raises no ContextMenuOpening, so it is filled here.
                rowContextMenu_ContextMenuOpening(cm, null);
                cm.IsOpen = true;
                // The clicked cell is kept in Tag for handlers that read it from the menu.
                cm.Tag = (e.OriginalSource as UIElement).FindAncestor<DataGridCell>();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Assigns the column-chooser menu to the header or empty scroll area under the pointer; a
        /// right click elsewhere in a row is already handled by the button-down handler.
        /// </summary>
        private void dataGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (m_editingCell)
            {
                return;
            }
            DataGridColumnHeader hd = (e.OriginalSource as DependencyObject).FindAncestor<DataGridColumnHeader>();
            if (hd != null)
            {
                hd.ContextMenu = m_dataGridContextMenu;
            }
            else if(e.OriginalSource is ScrollViewer)
            {
                (e.OriginalSource as ScrollViewer).ContextMenu = m_dataGridContextMenu;
            }
        }

        /// <summary>
        /// Arrow and page keys change the selection row by row, so updates are held back until the
        /// key is released and PreviewKeyUp calls UpdateSelection once.
        /// </summary>
        private void dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.m_processingKeystroke)
            {
                UpdateSelection();
            }
        }

        /// <summary>
        /// Selects or deselects one row by index. A row without a container, because it is
        /// virtualised off screen, is first scrolled into view and laid out so its container
        /// exists, and then the previous scroll offset is restored.
        /// </summary>
        private void SelectRow(int iRow, bool selectionFlag)
        {
            DataGridRow dRow = (DataGridRow)_dataGrid.ItemContainerGenerator.ContainerFromIndex(iRow);

            if (dRow == null)
            {
                //Grid has not rendered this row, Get row after it has rendered
                double cachedVerticalOffset = -1;
                //See if the vertical offset needs to be changed first so we don't scroll right after making the selections
                ScrollViewer scrollViewer = _dataGrid.FindChild<ScrollViewer>();
                cachedVerticalOffset = scrollViewer.VerticalOffset;
                ScrollIndexIntoView(iRow);
                _dataGrid.UpdateLayout();
                
                dRow = (DataGridRow)_dataGrid.ItemContainerGenerator.ContainerFromIndex(iRow);
                dRow.IsSelected = selectionFlag;
                scrollViewer.ScrollToVerticalOffset(cachedVerticalOffset);
            }
            else
            {
                dRow.IsSelected = selectionFlag;
            }
        }

        /// <summary>
        /// Copies the current item and selection count to the controller, if there is one, and
        /// mirrors the item into SelectedItem; an empty selection changes nothing.
        /// </summary>
        private void UpdateSelection()
        {
            if (_dataGrid.SelectedItem != null)
            {
                if (Application.Current is IMMAppController)
                {
                    (Application.Current as IMMAppController).Controller.CurrentItem = (PVMediaItemM)_dataGrid.SelectedItem;
                    (Application.Current as IMMAppController).Controller.CurrentSelectionCount = _dataGrid.SelectedItems.Count;
                }

                SelectedItem = _dataGrid.SelectedItem as PVMediaItemM;
            }
        }

        /// <summary>
        /// Timer callback for a retry started by a double-click. The timer is stopped and cleared
        /// before calling again, so that call may create a new timer; a tick after the timer was
        /// cleared does nothing.
        /// </summary>
        private void retryPlayOnSelectedDevice_DoubleClick(object sender, EventArgs e)
        {
            if (m_retryOnLocalQueueTimer == null)
            {
                return;
            }

            m_retryOnLocalQueueTimer.Stop();
            m_retryOnLocalQueueTimer = null;
            playOnSelectedDevice_DoubleClick();
        }

        /// <summary>
        /// If the current renderer is a local, offline one of the type this code can launch, it
        /// starts that renderer and retries once a second, raising MediaItemDoubleClicked only once
        /// the renderer is no longer offline.
        /// </summary>
        private void playOnSelectedDevice_DoubleClick()
        {
            if (null != m_controller.CurrentRenderer && m_controller.CurrentRenderer.IsLocal && m_controller.CurrentRenderer.IsRalvizaRenderer && m_controller.CurrentRenderer.IsOffline)
            {
                // Start our renderer offline
                MainWindow.LaunchRendererProc(ProcessWindowStyle.Minimized);
                // Example: the first call starts a timer and counts 1; if the renderer is still
                // offline, the ticks lead to counts 2 and 3, and the call after that resets the
                // count to 0 without raising the event.
                if ((null == m_retryOnLocalQueueTimer) && 3 > m_retryOnLocalQueueCount)
                {
                    m_retryOnLocalQueueTimer = new DispatcherTimer();
                    m_retryOnLocalQueueTimer.Tick += new EventHandler(retryPlayOnSelectedDevice_DoubleClick);
                    m_retryOnLocalQueueTimer.Interval = new TimeSpan(0, 0, 1);
                    m_retryOnLocalQueueTimer.Start();
                    ++m_retryOnLocalQueueCount;
                }
                else
                {
                    m_retryOnLocalQueueCount = 0;
                }
            }
            else
            {
                m_retryOnLocalQueueCount = 0;
                this.RaiseEvent(new RoutedEventArgs(GridControlWithDataGrid.MediaItemDoubleClickedEvent, this));
            }
        }

        /// <summary>
        /// Handles every left press on a row itself: double-clicks, shift and ctrl selection, plain
        /// selection and the start of a possible drag or click-to-edit. It marks most presses
        /// handled so the DataGrid's own selection logic does not run.
        /// </summary>
        private void dataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DataGridRow row = (e.OriginalSource as UIElement).FindAncestor<DataGridRow>();
            if (row == null)
            {
                return;
            }

            // A press inside the row being edited is left to the editor; a press on another row
            // first commits the edit.
            if (m_editingCell && m_clickedRow == row)
            {
                return;
            }

            if (m_editingCell)
            {
                this._dataGrid.CommitEdit();
            }

            // On the second press of a double-click m_clickedRow is still the row saved by the
            // first press, because this branch does not update it.
            if (e.ClickCount == 2)
            {
                // Disable Event Bubbling up the routed event, it will be handled here via the double click event rather than bubbling
                // the event up to the main window which handles other single-click events that kick off preview playback and properties dialogs.
                e.Handled = true;

                if (m_editingCell)
                {
                    return;
                }
                
                // Show error & don't preview 
                if (null == m_controller.CurrentRenderer && false == Properties.Settings.Default.PreviewOnDoubleClick)
                {
                    MessageBox.Show(MediaManager.Locale.UIStrings.NoAvailableDeviceToRender, MediaManager.Locale.UIStrings.NoAvailableDevice);
                }
                else
                {
                    // Recorded before anything else so a click-to-edit timer started by the first
                    // click's release skips editing.
                    m_itemDoubleClicked = true;
                    if (m_clickedRow != null)
                    {
                        _dataGrid.SelectedItems.Clear();
                        m_clickedRow.IsSelected = true;
                        m_baseSelectionIndex = _dataGrid.ItemContainerGenerator.IndexFromContainer(m_clickedRow);
                        _dataGrid.SelectedItem = _dataGrid.ItemContainerGenerator.ItemFromContainer(m_clickedRow);
                        UpdateSelection();
                        playOnSelectedDevice_DoubleClick();
                    }
                }
            }
            else
            {
                m_clickedRow = row;
                m_itemDoubleClicked = false;

                // A new single press always resets the double-click flag and sets the start point
                // a drag is measured from.
                this.m_dragStartPoint = e.GetPosition(null);
                row.Focus();
                
                PVMediaItemM mediaItem = row.DataContext as PVMediaItemM;
                // The placeholder row for items still loading cannot be selected or dragged; the
                // press is swallowed.
                if (PVMediaServerM.LoadingItem == mediaItem)
                {
                    e.Handled = true;
                    return;
                }

                DataGridCell cell = (e.OriginalSource as UIElement).FindAncestor<DataGridCell>();
                m_clickedCell = cell;
                // A press on a Rating cell returns before the mouse is captured and without
                // marking the event handled, so the rating control inside the cell gets the click.
                if (cell != null && cell.Column != null && cell.Column.SortMemberPath == "Rating")
                {
                    return;
                }

                // We only allow a cell to potentially go into Edit Mode after a single click if the row has been selected since 
                // the last click - otherwise the user will never be able to drag that item.
                m_previouslySelectedRowClicked = false;
                m_dragStartedSinceLastClick = false;

                // Shift-click replaces the selection with the sweep from the anchor to the clicked
                // row without moving the anchor. Example: anchor 3, click on row 7 selects 3 to 7;
                // a later shift-click on row 1 selects 3 down to 1.
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    int clickedRowIndex = this._dataGrid.ItemContainerGenerator.IndexFromContainer(row);
                    // With no anchor yet (-1), the clicked row serves as anchor and only that row
                    // is selected.
                    int baseIndex = (-1 == m_baseSelectionIndex) ? clickedRowIndex : m_baseSelectionIndex;
                    // Clear current selection - does a sweep between base selection and clicked item.
                    _dataGrid.SelectedItems.Clear();
                    
                    int iStep = (baseIndex <= clickedRowIndex) ? 1 : -1;

                    for (int i = baseIndex; (1 == iStep) ? i <= clickedRowIndex : i >= clickedRowIndex; i += iStep )
                    {
                        SelectRow(i, true);
                    }

                    m_lastSelectedRowIndex = clickedRowIndex;

                    e.Handled = true;
                }
                else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    row.IsSelected = true;
                    e.Handled = true;
                    m_lastSelectedRowIndex = this._dataGrid.ItemContainerGenerator.IndexFromContainer(row);
                }
                else if (row.IsSelected)
                {
                    m_previouslySelectedRowClicked = true;
                }
                else
                {
                    // A plain press on an unselected row makes it the only selection and both the
                    // anchor and the moving end.
                    m_baseSelectionIndex = this._dataGrid.ItemContainerGenerator.IndexFromContainer(row);
                    _dataGrid.SelectedItems.Clear();
                    row.IsSelected = true;
                    m_lastSelectedRowIndex = m_baseSelectionIndex;
                }

                // Capturing the mouse sends the following move and release to the grid even
                // outside its bounds; the move and release handlers act only while this capture
                // holds.
                if (_dataGrid.CaptureMouse())
                {
                    row.Focus();
                    e.Handled = true;
                }
            }
        }


        /// <summary>
        /// Ends the capture taken on the press. A release on a row that was already selected, with
        /// no drag and no double-click since, starts a timer that puts the clicked cell into edit
        /// mode.
        /// </summary>
        private void dataGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (m_editingCell)
            {
                return;
            }
            if (!_dataGrid.IsMouseCaptured)
                return;

            e.Handled = true;
            _dataGrid.ReleaseMouseCapture();

            if (m_previouslySelectedRowClicked && false == m_dragStartedSinceLastClick && false == m_itemDoubleClicked)
            {
                // Wait for double-click timeout to occur and then kick off edit mode on cell
                m_editCellTimer = new DispatcherTimer();
                m_editCellTimer.Tick += new EventHandler(editCellTimer_Tick);
                // GetDoubleClickTime returns milliseconds, so the edit waits out the double-click
                // interval; a second click within it sets m_itemDoubleClicked and the tick then
                // does nothing.
                m_editCellTimer.Interval = new TimeSpan(0, 0, 0, 0, (int)GetDoubleClickTime());
                m_editCellTimer.Start();
            }
            _dataGrid.Focus();
        }

        /// <summary>
        /// Single-shot: the timer is stopped and cleared on the first tick, and a tick arriving
        /// after it was cleared is ignored.
        /// </summary>
        private void editCellTimer_Tick(object sender, EventArgs e)
        {
            if (m_editCellTimer == null)
            {
                return;
            }

            m_editCellTimer.Stop();
            m_editCellTimer = null;

            if (false == m_itemDoubleClicked)
            {
                if (null != m_clickedCell)
                {
                    _dataGrid.SelectedItems.Clear();
                    m_clickedRow.IsSelected = true;
                    m_baseSelectionIndex = _dataGrid.ItemContainerGenerator.IndexFromContainer(m_clickedRow);
                    if(false == m_clickedCell.IsKeyboardFocused)
                        m_clickedCell.Focus();
                    _dataGrid.BeginEdit();
                }
            }
        }

        /// <summary>
        /// Starts a drag once the pointer moves beyond the system drag distance on either axis
        /// while the button is held and the grid holds the capture. During a drag, or while a cell
        /// is being edited, moves are ignored.
        /// </summary>
        private void dataGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (m_editingCell)
            {
                return; // Disables drag during edit.
            }
            if (!_dataGrid.IsMouseCaptured)
                return;
            if (m_dragging)
                return;
            
            e.Handled = true;

            Point position = e.GetPosition(null);
            Vector diff = this.m_dragStartPoint - position;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Example: with a minimum distance of 4 pixels, a 3-pixel move does nothing and a
                // 5-pixel move starts a drag of all selected rows.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Since we have started a drag, don't want to exit the previously-selected logic on a mouse-up.
                    m_previouslySelectedRowClicked = false;

                    if(_dataGrid.SelectedItems.Count > 0)
                    {
                        m_dragStartedSinceLastClick = true;
                        InitializeDragAndDrop();
                    }
                }
            }
        }

        /// <summary>
        /// Arrow and page keys are handled here instead of by the DataGrid, and each sets
        /// m_processingKeystroke so SelectionChanged defers its update until PreviewKeyUp.
        /// </summary>
        private void dataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    m_processingKeystroke = true;
                    MoveSelectionUp();
                    e.Handled = true;
                    break;
                case Key.Down:
                    m_processingKeystroke = true;
                    MoveSelectionDown();
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    m_processingKeystroke = true;
                    PageSelectionDown();
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    m_processingKeystroke = true;
                    PageSelectionUp();
                    e.Handled = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Moves the moving end one row up. With shift, moving back towards the anchor deselects
        /// the row being left, and moving past or away from the anchor selects the new row; without
        /// shift it selects the row above alone.
        /// </summary>
        private void MoveSelectionUp()
        {
            if(m_lastSelectedRowIndex > 0)
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    // Example with anchor 5: from 7, row 7 is deselected and the end becomes 6;
                    // from 5, the end becomes 4 and row 4 is selected, giving rows 4 and 5.
                    if (m_lastSelectedRowIndex > m_baseSelectionIndex)
                    {
                        SelectRow(m_lastSelectedRowIndex, false);
                        --m_lastSelectedRowIndex;
                    }
                    else
                    {
                        --m_lastSelectedRowIndex;
                        SelectRow(m_lastSelectedRowIndex, true);
                    }
                }
                else
                {
                    _dataGrid.SelectedItems.Clear();
                    this._dataGrid.SelectedIndex = m_lastSelectedRowIndex = (m_lastSelectedRowIndex - 1);
                    m_baseSelectionIndex = m_lastSelectedRowIndex;
                }
                ScrollIndexIntoView(m_lastSelectedRowIndex);
            }
        }

        /// <summary>
        /// Pages the selection up. If the moving end is not on the top visible row it goes to that
        /// row; if it already is, it moves one viewport height further up, never above row 0.
        /// </summary>
        private void PageSelectionUp()
        {
            if (m_lastSelectedRowIndex > 0)
            {
                DependencyObject border = VisualTreeHelper.GetChild(_dataGrid, 0);
                ScrollViewer scrollViewer = VisualTreeHelper.GetChild(border, 0) as ScrollViewer;
                int scrollIndex = (int)scrollViewer.VerticalOffset;
                // Example with offset 10 and a 20-row viewport: an end at 15 gives target 10, and
                // an end at 10 gives 10 - 20 = -10, clamped to 0.
                int newIndex = (m_lastSelectedRowIndex == scrollIndex) ? (m_lastSelectedRowIndex - (int)scrollViewer.ViewportHeight) : scrollIndex;

                if (newIndex < 0)
                    newIndex = 0;

                // With shift, rows below the anchor are first deselected back towards it, and rows
                // above the moving end are then selected up to the target. Example: anchor 5, end
                // 5, top visible row 2 selects 4, 3 and 2 and leaves the end at 2.
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    bool continueUp = true;
                    if (m_lastSelectedRowIndex > m_baseSelectionIndex)
                    {
                        continueUp = newIndex > m_baseSelectionIndex;
                        for (int i = m_lastSelectedRowIndex; i >= newIndex && i > m_baseSelectionIndex; i--)
                        {
                            SelectRow(i, false);
                        }
                        if (newIndex <= m_baseSelectionIndex)
                        {
                            m_lastSelectedRowIndex = m_baseSelectionIndex;
                        }
                        else
                        {
                            m_lastSelectedRowIndex = (newIndex - 1);
                        }
                        ScrollIndexIntoView(m_lastSelectedRowIndex);
                    }
                    if (continueUp)
                    {
                        for (int i = m_lastSelectedRowIndex - 1; i >= newIndex; i--)
                        {
                            SelectRow(i, true);
                        }
                        m_lastSelectedRowIndex = newIndex;
                        ScrollIndexIntoView(m_lastSelectedRowIndex);
                    }
                }
                else
                {
                    // Without shift, the target row becomes the only selection and both the anchor
                    // and the moving end.
                    _dataGrid.SelectedItems.Clear();
                    this._dataGrid.SelectedIndex = newIndex;
                    m_baseSelectionIndex = newIndex;
                    m_lastSelectedRowIndex = newIndex;
                    ScrollIndexIntoView(m_lastSelectedRowIndex);
                }
            }
        }

        /// <summary>
        /// Mirror of MoveSelectionUp for the next row down, bounded by the last item. Without
        /// shift, setting the DataGrid's SelectedIndex makes that row the single selection.
        /// </summary>
        private void MoveSelectionDown()
        {
            if (m_lastSelectedRowIndex < _dataGrid.Items.Count - 1)
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    if (m_lastSelectedRowIndex < m_baseSelectionIndex)
                    {
                        SelectRow(m_lastSelectedRowIndex, false);
                        ++m_lastSelectedRowIndex;
                    }
                    else
                    {
                        ++m_lastSelectedRowIndex;

                        SelectRow(m_lastSelectedRowIndex, true);
                    }
                }
                else
                {
                    this._dataGrid.SelectedIndex = m_lastSelectedRowIndex = (m_lastSelectedRowIndex + 1);
                    m_baseSelectionIndex = m_lastSelectedRowIndex;
                }
                ScrollIndexIntoView(m_lastSelectedRowIndex);
            }
        }

        /// <summary>
        /// Pages the selection down. If the moving end is not on the bottom visible row it goes to
        /// that row; if it already is, it moves a further viewport height down, never past the last
        /// item.
        /// </summary>
        private void PageSelectionDown()
        {
            if (m_lastSelectedRowIndex < _dataGrid.Items.Count - 1)
            {
                DependencyObject border = VisualTreeHelper.GetChild(_dataGrid, 0);
                ScrollViewer scrollViewer = VisualTreeHelper.GetChild(border, 0) as ScrollViewer;
                // Example with offset 0 and a 20-row viewport: the bottom visible row is 19, so an
                // end at 5 targets 19 and an end at 19 targets 39, clamped to Count - 1.
                int scrollIndex = (int)(scrollViewer.VerticalOffset + scrollViewer.ViewportHeight - 1);
                int newIndex = (m_lastSelectedRowIndex == scrollIndex) ? (m_lastSelectedRowIndex + (int)scrollViewer.ViewportHeight) : scrollIndex;

                if (newIndex >= _dataGrid.Items.Count)
                    newIndex = _dataGrid.Items.Count - 1;

                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    bool continueDown = true;

                    // With shift and the end above the anchor, rows are deselected downward
                    // towards the anchor first; selecting further down happens only when the
                    // target lies past the anchor.
                    if (m_lastSelectedRowIndex < m_baseSelectionIndex)
                    {
                        continueDown = newIndex > m_baseSelectionIndex;
                        for (int i = m_lastSelectedRowIndex; i <= newIndex && i < m_baseSelectionIndex; i++)
                        {
                            SelectRow(i, false);
                        }
                        if (newIndex >= m_baseSelectionIndex)
                        {
                            m_lastSelectedRowIndex = m_baseSelectionIndex;
                        }
                        else
                        {
                            m_lastSelectedRowIndex = (newIndex + 1);
                        }
                        ScrollIndexIntoView(m_lastSelectedRowIndex);
                    }
                    if (continueDown)
                    {
                        // Example: anchor 5, end 5, target 19 selects rows 6 to 19 and leaves the
                        // end at 19.
                        for (int i = m_lastSelectedRowIndex + 1; i <= newIndex; i++)
                        {
                            SelectRow(i, true);
                        }
                        m_lastSelectedRowIndex = newIndex;
                        ScrollIndexIntoView(m_lastSelectedRowIndex);
                    }
                }
                else
                {
                    _dataGrid.SelectedItems.Clear();
                    this._dataGrid.SelectedIndex = newIndex;
                    m_baseSelectionIndex = newIndex;
                    m_lastSelectedRowIndex = newIndex;
                    ScrollIndexIntoView(m_lastSelectedRowIndex);
                }
            }
        }

        /// <summary>
        /// Delete raises removal requests only in edit mode; releasing a navigation key ends
        /// deferred selection and reports the final selection once.
        /// </summary>
        private void dataGrid_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Delete:
                    {
                        if (this.EditMode == GridControlWithDataGridEditMode.ON && this._dataGrid.SelectedItems.Count > 0)
                        {
                            // Row indices are collected before any request is raised, because each
                            // removal handled by the host shifts the rows after it.
                            int[] indices = new int[_dataGrid.SelectedItems.Count];
                            int count = 0;
                            foreach (PVMediaItemM item in _dataGrid.SelectedItems)
                            {
                                indices[count++] = _dataGrid.Items.IndexOf(item);
                            }
                            for (int i = 0; i < indices.Length; i++)
                            {
                                GridControlEditEventArgs args = new GridControlEditEventArgs(ItemRemovalRequestedEvent, this);
                                args.ItemIndex = indices[i];
                                this.RaiseEvent(args);

                                // After each removal, later indices above it drop by one. Example:
                                // rows 2 and 5 selected in that order raise removal of 2, then of
                                // 4; selected as 5 then 2, they raise 5, then 2.
                                for (int j = i + 1; j < indices.Length; j++)
                                {
                                    if (indices[j] > args.ItemIndex)
                                    {
                                        --indices[j];
                                    }
                                }
                            }
                            e.Handled = true;
                        }
                        break;
                    }
                case Key.PageDown:
                case Key.PageUp:
                case Key.Up:
                case Key.Down:
                    {
                        m_processingKeystroke = false;
                        UpdateSelection();
                        e.Handled = true;
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Selects the row the menu was opened on and raises the preview request when the menu
        /// item's data context is a media item; the host reads the selection itself.
        /// </summary>
        private void previewItem_Click(object sender, RoutedEventArgs e)
        {            
            _dataGrid.SelectedItems.Clear();
            m_clickedRow.IsSelected = true;
            m_baseSelectionIndex = _dataGrid.ItemContainerGenerator.IndexFromContainer(m_clickedRow);

            PVMediaItemM mediaItem = (sender as MenuItem).DataContext as PVMediaItemM;
            if (mediaItem != null)
            {
                this.RaiseEvent(new RoutedEventArgs(GridControlWithDataGrid.MediaItemPreviewRequestedEvent, this));
            }
        }

        /// <summary>
        /// Puts the right-clicked cell into edit mode after making its row the only selection;
        /// m_clickedCell must be the cell saved by the right press.
        /// </summary>
        private void editMetadata_Click(object sender, RoutedEventArgs e)
        {
            _dataGrid.SelectedItems.Clear();
            m_clickedRow.IsSelected = true;
            m_baseSelectionIndex = _dataGrid.ItemContainerGenerator.IndexFromContainer(m_clickedRow);
            if(false == m_clickedCell.IsKeyboardFocused)
                m_clickedCell.Focus();
            // Inline metadata editing is offered only for Ralviza servers.
            if (m_controller.CurrentServer.IsRalvizaServer)
            {
                _dataGrid.BeginEdit();
            }
            else
            {
                MessageBox.Show(String.Format(UIStrings.FeatureNeedsRalviza, ApplicationThemes.ServerName), ApplicationThemes.ProgramTitle);
            }
        }

        /// <summary>
        /// Timer callback for a retry started from the menu; the timer is cleared before calling
        /// again, so the retry may create a new timer.
        /// </summary>
        private void retryPlayOnSelectedDevice_Click(object sender, EventArgs e)
        {
            if (m_retryOnLocalQueueTimer == null)
            {
                return;
            }

            m_retryOnLocalQueueTimer.Stop();
            m_retryOnLocalQueueTimer = null;
            playOnSelectedDevice_Click(sender, null);
        }

        /// <summary>
        /// Queues every selected item on the current renderer, replacing its queue. A local,
        /// offline renderer of the launchable type is started first and the call repeats once a
        /// second, at most three more times.
        /// </summary>
        private void playOnSelectedDevice_Click(object sender, RoutedEventArgs e)
        {
            if (_dataGrid.SelectedItems.Count > 0 && null != m_controller.CurrentRenderer)
            {
                if (m_controller.CurrentRenderer.IsLocal && m_controller.CurrentRenderer.IsRalvizaRenderer && m_controller.CurrentRenderer.IsOffline)
                {
                    // Start our renderer offline
                    MainWindow.LaunchRendererProc(ProcessWindowStyle.Minimized);
                    if((null == m_retryOnLocalQueueTimer) && 3 > m_retryOnLocalQueueCount)
                    {
                        m_retryOnLocalQueueTimer = new DispatcherTimer();
                        m_retryOnLocalQueueTimer.Tick += new EventHandler(retryPlayOnSelectedDevice_Click);
                        m_retryOnLocalQueueTimer.Interval = new TimeSpan(0, 0, 1);
                        m_retryOnLocalQueueTimer.Start();
                        ++m_retryOnLocalQueueCount;
                    }
                    else
                    {
                        m_retryOnLocalQueueCount = 0;
                    }
                }
                else
                {
                    m_retryOnLocalQueueCount = 0;
                    // Refuses when the renderer does not support the current media type, or when
                    // the single selected item cannot be played; with several items, only the
                    // media type is checked.
                    if(false == m_controller.CurrentRenderer.IsMediaTypeSupported(m_controller.CurrentMediaType) || 
                       (1 == _dataGrid.SelectedItems.Count && false == m_controller.CurrentRenderer.CanPlayItem(_dataGrid.SelectedItem as PVMediaItemM)))
                    {
                        MessageBox.Show(UIStrings.CannotPlayItem, ApplicationThemes.ProgramTitle);
                    }
                    else
                    {
                        PVMediaItemListM enqueueList = new PVMediaItemListM();
                        foreach (PVMediaItemM item in _dataGrid.SelectedItems)
                        {
                            if (item != null)
                                enqueueList.Add(item);
                        }
                        if (enqueueList.Count > 0)
                        {
                            // The renderer's queue is cleared before the new items are added, so
                            // this replaces what was queued rather than appending.
                            m_controller.CurrentRenderer.ClearQueue();
                            m_controller.CurrentRenderer.AddItemsToQueue(enqueueList, -1, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rating 0 stands for cleared. This applies to every selected item and only on Ralviza
        /// servers.
        /// </summary>
        private void clearRating_Click(object sender, RoutedEventArgs e)
        {
            // The rating is assigned on each selected item itself; sending the change anywhere
            // else is left to the item.
            if (m_controller.CurrentServer.IsRalvizaServer)
            {
                foreach (PVMediaItemM item in _dataGrid.SelectedItems)
                {
                    item.Rating = 0;
                }
            }
            else
            {
                MessageBox.Show(String.Format(UIStrings.FeatureNeedsRalviza, ApplicationThemes.ServerName), ApplicationThemes.ProgramTitle);
            }
        }

        #region Column ReOrdering
        /// <summary>
        /// Saves every column's header text and actual width as "Header:width;" pairs, for example
        /// "Title:200;Artist:150;". It saves nothing while the control has no width or no media
        /// type, so collapsed zero widths are not stored.
        /// </summary>
        private void StoreColumnInfo()
        {
            if (this.ActualWidth == 0 || m_mediaType == MEDIA_ITEM_M_TYPE.UNKNOWN)
            {
                return;
            }

            string gridWidths = "";

            foreach (DataGridColumn column in _dataGrid.Columns)
            {
                gridWidths += column.Header + ":" + column.ActualWidth + ";";
            }

            Properties.Settings.Default.GridColumnInfo = gridWidths;
        }

        /// <summary>
        /// Matches stored pairs to columns by header text and applies positive widths. The trailing
        /// ';' yields an empty last entry, and an entry without ':' would make columnInfo[1] throw.
        /// </summary>
        private void RestoreColumnInfo()
        {
            string[] column = Properties.Settings.Default.GridColumnInfo.Split(';');
            string columnName;
            string[] columnInfo;
            double width;
            foreach (DataGridColumn gridColumn in _dataGrid.Columns)
            {
                columnName = gridColumn.Header.ToString();

                foreach (string c in column)
                {
                    columnInfo = c.Split(':');
                    if (columnInfo[0].Equals(columnName))
                    {
                        width = Double.Parse(columnInfo[1]);
                        if (width > 0)
                        {
                            gridColumn.Width = width;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A column is visible only if its SortMemberPath is in the media type's list and not on
        /// that type's hidden list. bVisible ends true exactly when the column should be shown.
        /// </summary>
        private void SetupDataGridColumns()
        {
            string[] hiddenColumns = Properties.Settings.Default.HiddenGridColumnsMusic.Split(',');
            string[] columns = s_musicColumnsBySortPath;
            bool bVisible;

            switch (m_mediaType)
            {
                case MEDIA_ITEM_M_TYPE.PHOTO:
                    hiddenColumns = Properties.Settings.Default.HiddenGridColumnsPhoto.Split(',');
                    columns = s_photoColumnsBySortPath;
                    break;
                case MEDIA_ITEM_M_TYPE.VIDEO:
                    hiddenColumns = Properties.Settings.Default.HiddenGridColumnsVideo.Split(',');
                    columns = s_videoColumnsBySortPath;
                    break;
            }

            foreach (DataGridColumn dataGridColumn in _dataGrid.Columns)
            {
                bVisible = false;
                foreach (string c in columns)
                {
                    if (dataGridColumn.SortMemberPath == c)
                    {
                        bVisible = true;
                        break;
                    }
                }
                if (bVisible)
                {
                    // Make sure it's not on the hidden list.
                    foreach (string hc in hiddenColumns)
                    {
                        if (dataGridColumn.SortMemberPath == hc)
                        {
                            bVisible = false;
                            break;
                        }
                    }
                }

                dataGridColumn.Visibility = bVisible ? Visibility.Visible : Visibility.Hidden;
                // When the column carrying the sort arrow is hidden, the sort falls back through
                // ResetSort so the grid is never sorted by a column that is not shown.
                if (Visibility.Visible != dataGridColumn.Visibility && m_lastSortColumn == dataGridColumn)
                {
                    ResetSort();
                }
            }
        }

        /// <summary>
        /// Applies a stored order of the form "Name:0,Artist:1,..." for this grid type by setting
        /// each matching column's DisplayIndex to its stored position.
        /// </summary>
        private void SetColumnOrder()
        {
            // For a grid type other than 0, 1 or 2, or an empty stored order, these stay {""} and
            // nothing is parsed.
            string[] columns = new string[]{""};
            string[] columnNames = new string[]{""};
            switch (m_gridType)
            {
                case 0: // flow
                    columns = MediaManager.Properties.Settings.Default.FlowViewGridColumnOrder.Split(',');
                    break;
                case 1: //Folders
                    columns = MediaManager.Properties.Settings.Default.FolderViewGridColumnOrder.Split(',');
                    break;
                case 2: //Playlists
                    columns = MediaManager.Properties.Settings.Default.PlaylistEditorViewGridColumnOrder.Split(',');
                    break;
            }

            if (columns[0] != "")
            {
                columnNames = new string[columns.Length];
                foreach (string column in columns)
                {
                    string[] columnInfo = column.Split(':');
                    string name = columnInfo[0];
                    // Each stored index is used as an array position, so every index must be below
                    // the number of entries; a larger one throws.
                    int index = Int32.Parse(columnInfo[1]);
                    columnNames[index] = name;
                }
            }
            updatingDisplayIndex = true;
            for (int ii = 0; ii < columnNames.Length; ii++)
            {
                foreach (DataGridColumn gridColumn in _dataGrid.Columns)
                {
                    if (gridColumn.SortMemberPath == columnNames[ii])
                    {
                        // A stored position at or past the column count is skipped, because
                        // DisplayIndex must be less than the number of columns.
                        if (ii >= _dataGrid.Columns.Count)
                        {
                            break;
                        }
                        gridColumn.DisplayIndex = ii;
                        break;
                    }
                }
            }

            updatingDisplayIndex = false;
        }

        /// <summary>
        /// Produces the "SortMemberPath:DisplayIndex" list that SetColumnOrder reads back, for
        /// example "Name:0,Duration:2,Artist:1". While the control is hidden it returns an empty
        /// string.
        /// </summary>
        private string GetColumnOrder()
        {
            string ret = "";
            if (!this.IsVisible)
            {
                return ret;
            }
            foreach (DataGridColumn column in _dataGrid.Columns)
            {
                if (!ret.Equals(""))
                {
                    ret += ",";
                }
                ret += String.Format("{0}:{1}", column.SortMemberPath, column.DisplayIndex);
            }
            return ret;
        }

        #endregion

        #region Tooltip
        /// <summary>
        /// Builds the tooltip template shown while scrolling from XAML text: one "Label: value"
        /// line per field, each bound to ClosestItem plus the property path, and attaches it to the
        /// grid.
        /// </summary>
        private void SetupTooltip()
        {
            // Setup the scrolling tooltip... Twisty, Turny Xaml with runtime plugged values...
            string xamlTemplate = "<DataTemplate><StackPanel>";
            List<string> labels = new List<string>(3);
            List<string> properties = new List<string>(3);
            // Music puts the sort field first. Sorting by Album gives Album, Artist, Title,
            // sorting by Artist gives Artist, Album, Title, and any other sort gives Title,
            // Artist, Album. Photo and video show Title and Description.
            switch (m_mediaType)
            {
                case MEDIA_ITEM_M_TYPE.MUSIC:
                    if (this.SortColumn == "Artist")
                    {
                        labels.Add("Artist"); properties.Add("Artist");
                        labels.Add("Album"); properties.Add("Album");
                        labels.Add("Title"); properties.Add("Name");
                    }
                    else if (this.SortColumn == "Album")
                    {
                        labels.Add("Album"); properties.Add("Album");
                        labels.Add("Artist"); properties.Add("Artist");
                        labels.Add("Title"); properties.Add("Name");
                    }
                    else
                    {
                        labels.Add("Title"); properties.Add("Name");
                        labels.Add("Artist"); properties.Add("Artist");
                        labels.Add("Album"); properties.Add("Album");
                    }
                    break;
                case MEDIA_ITEM_M_TYPE.PHOTO:
                case MEDIA_ITEM_M_TYPE.VIDEO:
                    labels.Add("Title"); properties.Add("Name");
                    labels.Add("Description"); properties.Add("Description");
                    break;
                default:
                    labels.Add("Title"); properties.Add("Name");
                    break;
            }
            for (int ii = 0; ii < properties.Count; ii++)
            {
                xamlTemplate += "<StackPanel Orientation=\"Horizontal\"><TextBlock Text=\"" + labels[ii] + ": \" /><TextBlock Text=\"{Binding Path=ClosestItem." + properties[ii] + "}\" /></StackPanel>";
            }
            xamlTemplate += "</StackPanel></DataTemplate>";

            ParserContext context = new ParserContext();
            context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
            context.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");
            // The context maps the default and "x" prefixes to the WPF namespaces, so the template
            // text needs no xmlns declarations of its own.
            DataTemplate t = (DataTemplate)XamlReader.Load(new MemoryStream(Encoding.ASCII.GetBytes(xamlTemplate)), context);
            ScrollingPreviewService.SetVerticalScrollingPreviewTemplate(_dataGrid, t);
        }

        #endregion

        #region Drag & Drop


        /// <summary>
        /// Computes the drop position and, when there is a target row, adds an adorner on it that
        /// marks the insertion point.
        /// </summary>
        private void dataGrid_PreviewDragEnter(object sender, DragEventArgs e)
        {
            GetDropInfo(e);

            if (m_dragTargetItem != null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(m_dragTargetItem);
                if (layer != null)
                {
                    m_dragAdorner = new DataGridItemDropAdorner(m_dragTargetItem);
                    layer.Add(m_dragAdorner);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Updates the drop position on every move and tells the adorner which half of the row is
        /// under the pointer, so the marker follows the pointer.
        /// </summary>
        private void dataGrid_PreviewDragOver(object sender, DragEventArgs e)
        {
            GetDropInfo(e);

            if (m_dragAdorner != null)
            {
                m_dragAdorner.IsInFirstHalf = this.m_isInFirstHalfOfItem;
                m_dragAdorner.InvalidateVisual();
            }
            e.Handled = true;
        }

        private void dataGrid_PreviewDragLeave(object sender, DragEventArgs e)
        {
            RemoveAdorner();
            e.Handled = true;
        }

        /// <summary>
        /// Dragged data arrives as a media item list under the "PVMediaItemList" format. A drag
        /// that started in this grid becomes reorder requests, and anything else becomes add
        /// requests.
        /// </summary>
        private void dataGrid_Drop(object sender, DragEventArgs e)
        {
            RemoveAdorner();
            
            if (e.Data.GetDataPresent("PVMediaItemList"))
            {
                PVMediaItemListM items = e.Data.GetData("PVMediaItemList") as PVMediaItemListM;

                if (m_dragging)
                {
                    // Indices are adjusted after each reorder request so later items still point
                    // at their rows. Example: rows 1 and 2 dropped at 5 raise (1→5) twice,
                    // rows 6 and 8 dropped at 2 raise (6→2) then (8→3), and rows 8 and 6 dropped
                    // at 2 raise (8→2) then (7→3).
                    int[] indices = new int[items.Count];
                    int count = 0;
                    foreach (PVMediaItemM item in items)
                    {
                        indices[count++] = _dataGrid.Items.IndexOf(item);
                    }
                    for (int i = 0; i < indices.Length; i++)
                    {
                        int oldIndex = indices[i];
                        GridControlEditEventArgs args = new GridControlEditEventArgs(ItemReorderRequestedEvent, this);
                        args.OldIndex = oldIndex;
                        args.NewIndex = m_dropIndex;
                        this.RaiseEvent(args);

                        for (int j = i + 1; j < indices.Length; j++)
                        {
                            if (indices[j] > args.OldIndex &&
                                indices[j] < m_dropIndex)
                            {
                                --indices[j];
                            }
                            else if (indices[j] < args.OldIndex &&
                                indices[j] >= m_dropIndex)
                            {
                                ++indices[j];
                            }
                        }

                        // Once an item from at or below the drop point is moved above it, the next
                        // item goes one row further down, so the moved items keep their order.
                        if (args.OldIndex >= m_dropIndex)
                        {
                            ++m_dropIndex;
                        }
                    }
                }
                else
                {
                    foreach (PVMediaItemM item in items)
                    {
                        GridControlEditEventArgs args = new GridControlEditEventArgs(ItemAddRequestedEvent, this);
                        // Example: three items dropped at row 3 raise adds with indices 3, 4 and
                        // 5, in list order.
                        args.ItemIndex = args.NewIndex = m_dropIndex++;
                        args.AddedItem = item;
                        this.RaiseEvent(args);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the target row, half and drop index for the current pointer position, or clears
        /// them when a drop is not allowed.
        /// </summary>
        private void GetDropInfo(DragEventArgs e)
        {
            int itemCount = _dataGrid.Items.Count;
            if (CanDraggedDataBeDropped(e))
            {
                if (itemCount > 0)
                {
                    m_dragTargetItem = _dataGrid.ContainerFromElement((DependencyObject)e.OriginalSource) as DataGridRow;
                    if (m_dragTargetItem != null)
                    {
                        Point position = e.GetPosition(m_dragTargetItem);
                        // Example: on row 4, 20 pixels high, a pointer at Y 12 is in the lower
                        // half, so the drop index becomes 5.
                        m_isInFirstHalfOfItem = position.Y < m_dragTargetItem.ActualHeight / 2;
                        m_dropIndex = _dataGrid.ItemContainerGenerator.IndexFromContainer(m_dragTargetItem);
                        if (!m_isInFirstHalfOfItem)
                        {
                            ++m_dropIndex;
                        }
                    }
                    else
                    {
                        // Over empty space below the rows, the last row is the target and the drop
                        // goes after it, at index itemCount.
                        m_dragTargetItem = _dataGrid.ItemContainerGenerator.ContainerFromIndex(itemCount - 1) as DataGridRow;
                        m_isInFirstHalfOfItem = false;
                        m_dropIndex = itemCount;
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
                this.m_dragTargetItem = null;
                m_dropIndex = -1;
            }
        }

        /// <summary>
        /// Drops are accepted only in edit mode on a playlist that is not a smart playlist. A drag
        /// from this same grid (a reorder) is a Move; data from anywhere else is added, which is a
        /// Copy, the effect every drag source offers.
        /// </summary>
        private bool CanDraggedDataBeDropped(DragEventArgs e)
        {
            // Effects start as None, so the cursor shows that a drop is refused unless the
            // edit-mode and playlist checks pass.
            e.Effects = DragDropEffects.None;

            if (this.EditMode == GridControlWithDataGridEditMode.ON &&
                this.DataContext is PVMediaItemPlaylistM &&
                !(this.DataContext as PVMediaItemPlaylistM).IsSmartPlaylist)
            {
                e.Effects = m_dragging ? DragDropEffects.Move : DragDropEffects.Copy;
                return true;
            }
            return false;
        }

        private void RemoveAdorner()
        {
            if (m_dragAdorner != null)
            {
                // The layer is looked up from the row stored when the adorner was added; adding
                // and removing must use the same row.
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(m_dragTargetItem);
                if (layer != null)
                {
                    layer.Remove(m_dragAdorner);
                }
                this.m_dragAdorner = null;
            }
        }

        /// <summary>
        /// Wraps the selected items in a data object and starts the drag. DoDragDrop returns only
        /// after the drop or cancel, so m_dragging is true throughout, including while this grid's
        /// own drop handler runs.
        /// </summary>
        private void InitializeDragAndDrop()
        {
            PVMediaItemListM items = new PVMediaItemListM();
            foreach (PVMediaItemM item in _dataGrid.SelectedItems)
            {
                items.Add(item);
            }

            DataObject dragData = new DataObject("PVMediaItemList", items);
            m_dragging = true;
            DragDrop.DoDragDrop(_dataGrid, dragData, _allowedDragDropEffects);
            m_dragging = false;
        }
        #endregion

        /// <summary>
        /// Widths are stored when the control hides and reapplied when it shows, so several views
        /// share the same saved widths through GridColumnInfo.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                RestoreColumnInfo();
            }
            else
            {
                StoreColumnInfo();
            }
        }

        #endregion

        #region IMediaListProvider

        // This call is independent of whatever is selected.
        public PVMediaItemListM GetListOfItems(uint maxNumItems)
        {
            if (-1 == m_baseSelectionIndex)
            {
                return null;
            }
            PVLazyLoadedMediaItemListM items = this.ItemsSource as PVLazyLoadedMediaItemListM;
            if (null == items)
            {
                return null;
            }
            PVMediaItemListM itemsToReturn = new PVMediaItemListM();
            for (int i = m_baseSelectionIndex; i < items.Count && itemsToReturn.Count < maxNumItems; ++i)
            {
                PVMediaItemM item = items.GetItem(i);
                if (PVMediaServerM.LoadingItem == item)
                {
                    break;
                }
                itemsToReturn.Add(items[i]);
            }
            return itemsToReturn;
        }

        /// <summary>
        /// The target server was stored in the submenu item's Tag when the menu opened; the request
        /// carries a copy of the selection taken at click time.
        /// </summary>
        private void copyItemsToServer_Click(object sender, RoutedEventArgs e)
        {
            PVMediaServerM mediaServer = (sender as MenuItem).Tag as PVMediaServerM;
            if (mediaServer != null)
            {
                PVMediaItemListM items = new PVMediaItemListM();
                foreach (PVMediaItemM item in _dataGrid.SelectedItems)
                {
                    items.Add(item);
                }
                MediaItemListEventArgs args = new MediaItemListEventArgs(CopyItemsToServerRequestedEvent, this);
                args.ItemsList = items;
                args.Server = mediaServer;
                this.RaiseEvent(args);
            }
        }
        #endregion

        /// <summary>
        /// Enables row menu items for the current state and refills the copy submenu with every
        /// other server that handles playlists and accepts uploads of the current media type.
        /// </summary>
        private void rowContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            ContextMenu rowContextMenu = sender as ContextMenu;
            MenuItem copyItemMenu = null;
            foreach (object obj in rowContextMenu.Items)
            {
                if (obj is MenuItem)
                {
                    MenuItem menuItem = obj as MenuItem;
                    if (menuItem.Name == "playOnSelectedDeviceMenuItem")
                    {
                        menuItem.IsEnabled = (m_controller.CurrentRenderer != null);
                    }
                    else if (menuItem.Name == "editMetadataMenuItem" ||
                        menuItem.Name == "clearRatingMenuItem")
                    {
                        // Editing and clearing ratings are disabled only on a read-only playlist;
                        // any other data context leaves them enabled.
                        menuItem.IsEnabled = (!(this.DataContext is PVMediaItemPlaylistM) || !(this.DataContext as PVMediaItemPlaylistM).IsReadOnly);
                    }
                    else if (menuItem.Name == "copyItemsToServerMenuItem")
                    {
                        copyItemMenu = menuItem;
                    }
                }
            }
            if (copyItemMenu != null)
            {
                PVMediaServerListM serverList = PVControlPointM.GetInstance().GetServerList();
                MMAppController controller = (Application.Current as IMMAppController).Controller;
                PVMediaServerM sourceServer = controller.CurrentServer;
                copyItemMenu.Items.Clear();
                // For UNKNOWN media the mask stays 0, so the upload test skips every server and
                // the copy submenu stays empty and disabled.
                int mediaMask = 0;
                switch(m_mediaType)
                {
                    case  MEDIA_ITEM_M_TYPE.MUSIC :
                        mediaMask = PVMediaServerM.UPNP_UPLOAD_MUSIC_M;
                        break;
                    case MEDIA_ITEM_M_TYPE.PHOTO :
                        mediaMask = PVMediaServerM.UPNP_UPLOAD_PHOTO_M;
                        break;
                    case MEDIA_ITEM_M_TYPE.VIDEO :
                        mediaMask = PVMediaServerM.UPNP_UPLOAD_VIDEO_M;
                        break;
                }
                for (int i = 0; i < serverList.Count(); ++i)
                {
                    PVMediaServerM server = serverList.GetServer(i);
                    if (server.UniqueId != sourceServer.UniqueId)
                    {
                        if (!server.HandlesPlaylists)
                            continue;
                        // Upload capabilities form a bit field: a server is listed only if it has
                        // the bit for this media type set.
                        if (0 == (server.UploadCapabilities & mediaMask))
                            continue;
                        MenuItem mi = new MenuItem();
                        mi.Header = server.Name;
                        mi.Tag = server;
                        mi.Click += new RoutedEventHandler(copyItemsToServer_Click);
                        copyItemMenu.Items.Add(mi);
                    }
                }
                // The submenu is enabled only when some target exists and no copy is already in
                // progress.
                if (0 < copyItemMenu.Items.Count && false == controller.CopyInProgress)
                {
                    copyItemMenu.IsEnabled = true;
                }
                else
                {
                    copyItemMenu.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// On becoming visible the controller gets this grid's selection count again, since another
        /// grid may have reported its own count in the meantime.
        /// </summary>
        private void _dataGrid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // Make our parent controller grab the current selection count so it has enough information to determine whether to enable or disable the menu item.
                MMAppController controller = (Application.Current as IMMAppController).Controller;
                controller.CurrentSelectionCount = _dataGrid.SelectedItems.Count;
            }
        }

        /// <summary>
        /// Saves the whole order each time a column is moved by the user, under the setting for
        /// this grid type.
        /// </summary>
        private void _dataGrid_ColumnDisplayIndexChanged(object sender, DataGridColumnEventArgs e)
        {
            if (updatingDisplayIndex)
            {
                return;
            }

            string columnOrder = GetColumnOrder();
            switch (m_gridType)
            {
                case 0:
                    //Flow
                    MediaManager.Properties.Settings.Default.FlowViewGridColumnOrder = columnOrder;
                    break;
                case 1:
                    //Folders
                    MediaManager.Properties.Settings.Default.FolderViewGridColumnOrder = columnOrder;
                    break;
                case 2:
                    //Playlists
                    MediaManager.Properties.Settings.Default.PlaylistEditorViewGridColumnOrder = columnOrder;
                    break;
            }
        }

        /// <summary>
        /// OFF blocks drops, Move drags and Delete removal; ON allows them.
        /// </summary>
        public enum GridControlWithDataGridEditMode
        {
            OFF = 0,
            ON = 1,
        }
    }

    /// <summary>
    /// Carries the row indices and item of a removal, reorder or add request raised by the grid.
    /// An index the request does not use stays -1.
    /// </summary>
    public class GridControlEditEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Indices start at -1, so a handler can tell which of ItemIndex, OldIndex and NewIndex a
        /// given request set.
        /// </summary>
        public GridControlEditEventArgs(RoutedEvent routedEvent, object source)
            : base(routedEvent, source)
        {
            ItemIndex = -1;
            OldIndex = -1;
            NewIndex = -1;
        }

        public int ItemIndex { get; set; }
        public int OldIndex { get; set; }
        public int NewIndex { get; set; }
        public PVMediaItemM AddedItem { get; set; }
    }

    /// <summary>
    /// Marks where dropped rows go, as ListBoxItemDropAdorner does for queue items: a line on the
    /// top edge of the row for a drop before it, or on its bottom edge for a drop after it.
    /// </summary>
    public class DataGridItemDropAdorner : ListBoxItemDropAdorner
    {
        /// <summary>
        /// The drop code sets IsInFirstHalf on it and redraws it on every drag move, then removes
        /// it from the row's adorner layer on leave or drop.
        /// </summary>
        public DataGridItemDropAdorner(DataGridRow adornedRow)
            : base(adornedRow)
        {
        }
    }
}
