/*
 * Shows the items of a media container in a list and turns a double-click on an item into an
 * action. A container item becomes SelectedContainer, which raises the bubbling ContainerChange
 * event so an ancestor element can browse into it. Any other item is appended to the queue of the
 * controller's current renderer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PVControlPointManagedLibrary;
using System.Windows.Threading;

namespace MediaManager.Views
{
    /// <summary>
    /// Interaction logic for ListView.xaml
    /// </summary>
    public partial class ListView : UserControl
    {
        public ListView()
        {
            InitializeComponent();
        }

        #region dependancy properties
        public static readonly DependencyProperty SelectedContainerProperty =
            DependencyProperty.Register("SelectedContainer",
            typeof(PVMediaItemContainerM), typeof(ListView));

        public PVMediaItemContainerM SelectedContainer
        {
            get
            {
                return (PVMediaItemContainerM)GetValue(SelectedContainerProperty);
            }
            set
            {
                // The event is raised on every assignment through this property, even when the
                // container is the same one. It is not raised when a binding or SetValue changes
                // the value directly, because those bypass this wrapper.
                SetValue(SelectedContainerProperty, value);
                RaiseEvent(new RoutedEventArgs(ListView.ContainerChangeEvent));
            }
        }
        #endregion

        #region custom routed events
        public static readonly RoutedEvent ContainerChangeEvent = EventManager.RegisterRoutedEvent(
            "ContainerChange", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ListView));

        public event RoutedEventHandler ContainerChange
        {
            add { AddHandler(ContainerChangeEvent, value); }
            remove { RemoveHandler(ContainerChangeEvent, value); }
        }
        #endregion

        #region Event listeners
        private void itemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // This will only work when double clicking on a list item, not anywhere else in the listview
                DependencyObject obj = (DependencyObject)e.OriginalSource;
                // Walks up the visual tree from the clicked element. Reaching the root without
                // finding a ListViewItem means the click landed on a header, a scrollbar or empty
                // space, and nothing happens.
                while (obj != null && (!(obj is ListViewItem)))
                {
                    obj = VisualTreeHelper.GetParent(obj);
                }
                if (obj != null)
                {
                    // Acts on the first entry of SelectedItems, not on the ListViewItem found
                    // above.
                    if (itemsList.SelectedItems[0] is PVMediaItemM)
                    {
                        PVMediaItemM item = itemsList.SelectedItems[0] as PVMediaItemM;
                        if (item.Type == MEDIA_ITEM_M_TYPE.CONTAINER)
                        {
                            // this was a container -- browse INTO it
                            SelectedContainer = item as PVMediaItemContainerM;
                        }
                        else
                        {
                            PVMediaRendererM currentRenderer = (App.Current as IMMAppController).Controller.CurrentRenderer;
                            if (currentRenderer != null)
                            {
                                // The third argument is true only when the renderer's queue is
                                // empty at the moment of the call.
                                currentRenderer.AddItemToQueue(item, -1, currentRenderer.NumItemsInQueue == 0);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void itemsList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // ContainerFromIndex returns null while the first item has no generated container, so
            // the panel is looked up only once item 0 has been realized.
            DependencyObject firstVisibleItem = itemsList.ItemContainerGenerator.ContainerFromIndex(0);
            if (firstVisibleItem != null)
            {
                VirtualizingStackPanel vPanel = (VirtualizingStackPanel)VisualTreeHelper.GetParent(firstVisibleItem);
                if (vPanel != null)
                {
                    double offset = vPanel.VerticalOffset;
                    double height = vPanel.ViewportHeight;
                }
            }
        }

        #endregion


    }
}
