/*
 * A WPF control shows one PVMediaRendererM, taken from its DataContext, and turns the user's input
 * into calls on that renderer. When the DataContext changes, the control moves its renderer
 * subscriptions to the new renderer. Renderer events are handed to the Dispatcher, which updates
 * the progress labels and the volume slider and sets the CurrentlyPlayingItem dependency property.
 * The change callback of that property switches between the item name with album art and the
 * default text with the device icon. Three fields are shared between handlers:
 * m_ignoreProgressSetting stops slider writes made by code from being sent back as seeks,
 * m_seekTimer keeps that flag raised for two seconds after a user seek, and m_changingVolume stops
 * incoming volume events while the volume thumb is dragged. Dropped media item lists are checked
 * and queued, and drops and double-clicks are reported as bubbling routed events.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.Windows.Threading;

using PVControlPointManagedLibrary;
using MediaManager.Locale;

namespace MediaManager.Controls
{
    /// <summary>
    /// Interaction logic for Renderer.xaml
    /// </summary>
    public partial class Renderer : UserControl
    {
        /// <summary>
        /// Runs once for the type, before any instance exists, so the dependency property and both
        /// routed events are registered before XAML or handlers use them.
        /// </summary>
        static Renderer()
        {
            CurrentlyPlayingItemProperty = DependencyProperty.Register(
                "CurrentlyPlayingItem",
                typeof(PVMediaItemM),
                typeof(Renderer),
                new PropertyMetadata(null, OnCurrentlyPlayingItemChanged));

            // Bubble routing lets any ancestor element handle drops and double-clicks without a
            // reference to this control.
            ItemsDroppedOnRendererEvent = EventManager.RegisterRoutedEvent(
                "ItemsDroppedOnRenderer", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Renderer));
            RendererIconDoubleClickedEvent = EventManager.RegisterRoutedEvent(
                "RendererIconDoubleClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Renderer));
        }

        public Renderer()
        {
            // This must run before the DataContextChanged subscription because
            // OnDataContextChanged writes to the named elements volumeSlider and deviceIconImage,
            // which InitializeComponent creates.
            InitializeComponent();

            // Listen for data context changes.
            this.DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Non-null only during the two-second window after a user seek, and while it runs
        /// m_ignoreProgressSetting stays true.
        /// </summary>
        private DispatcherTimer m_seekTimer;
        /// <summary>
        /// True while code writes to the progress slider, while the user drags it, and until the
        /// seek timer fires; while true, progress events are dropped and ValueChanged does not
        /// seek.
        /// </summary>
        private bool m_ignoreProgressSetting;
        /// <summary>
        /// Caches the item the renderer plays outside its queue, because no change notice arrives
        /// for it; RENDERER_OFFLINE and CURRENT_ITEM_CHANGED clear it.
        /// </summary>
        private PVMediaItemM m_nonQueueItem;
        /// <summary>
        /// Kept separately from DataContext so the handlers can be detached from the old renderer
        /// after DataContext has already changed.
        /// </summary>
        private PVMediaRendererM m_renderer;

        public static readonly DependencyProperty CurrentlyPlayingItemProperty;
        /// <summary>
        /// Every assignment that changes the value goes through OnCurrentlyPlayingItemChanged,
        /// which updates the status text and the image visibility.
        /// </summary>
        public PVMediaItemM CurrentlyPlayingItem
        {
            get { return (PVMediaItemM)GetValue(CurrentlyPlayingItemProperty); }
            set { this.SetValue(CurrentlyPlayingItemProperty, value); }
        }

        /// <summary>
        /// The comparison is by reference, so setting the same renderer again does not attach its
        /// handlers a second time.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Are we setting the same renderer?
            if (m_renderer == e.NewValue)
            {
                // Ignore.
                return;
            }

            // Detaching first stops the previous renderer from driving this control after it has
            // been replaced.
            if (m_renderer != null)
            {
                m_renderer.MediaRendererEvent -= OnRendererEvent;
                m_renderer.PropertyChanged -= OnRendererPropertyChanged;
            }

            // A DataContext that is not a PVMediaRendererM leaves m_renderer null, with no
            // subscriptions; the labels and sliders keep whatever they last showed.
            m_renderer = e.NewValue as PVMediaRendererM;
            if (m_renderer != null)
            {
                // volumeSlider_ValueChanged compares the slider against renderer.Volume, so this
                // initial value is not written back to the renderer.
                volumeSlider.Value = m_renderer.Volume;

                // Listen for events.
                m_renderer.MediaRendererEvent += new MediaRendererEventHandler(OnRendererEvent);
                m_renderer.PropertyChanged += OnRendererPropertyChanged;
                // UpdateDeviceIcon reads m_renderer.IconIndex, so it is called only once a
                // renderer is set.
                UpdateDeviceIcon();

                // Get the currently-playing renderer item.
                UpdateCurrentlyPlayingItem();
            }
        }

        /// <summary>
        /// Only IconIndex is acted on; other property changes of the renderer are ignored here.
        /// </summary>
        private void OnRendererPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // IconIndex is set on the UI thread, when the list places the renderer or after
            // AssignIconDialog.
            if (e.PropertyName == "IconIndex")
            {
                UpdateDeviceIcon();
            }
        }

        /// <summary>
        /// The file name is the library's icon name for the index plus ".png", resolved relative to
        /// LargeRenderersUri.
        /// </summary>
        private void UpdateDeviceIcon()
        {
            // The same icon files AssignIconDialog shows, named by the library for the index.
            deviceIconImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(MediaManager.Themes.ApplicationThemes.LargeRenderersUri,
                PVControlPointM.GetRendererIconNameByIndex(m_renderer.IconIndex) + ".png"));
        }

        /// <summary>
        /// The item is taken from the queue at CurrentlyPlayingIndexInQueue; otherwise the cached
        /// non-queue item is used, and the renderer's CurrentlyPlayingItem is read only while that
        /// cache is empty. For example, index 2 yields Queue[2], while index -1 falls through to
        /// the non-queue path.
        /// </summary>
        private void UpdateCurrentlyPlayingItem()
        {
            PVMediaItemM currentItem = null;
            if (m_renderer.CurrentlyPlayingIndexInQueue >= 0)
            {
                // Get the item out of the queue.
                currentItem = m_renderer.Queue[m_renderer.CurrentlyPlayingIndexInQueue] as PVMediaItemM;
            }
            if (currentItem == null)
            {
                // Items not in the queue get set as the renderer's current item,
                // but the renderer doesn't notify of changes, so we have to track this manually.
                if (m_nonQueueItem == null)
                {
                    // This is read only while the cache is empty, so a later item change shows up
                    // only after an event has cleared m_nonQueueItem.
                    m_nonQueueItem = m_renderer.CurrentlyPlayingItem;
                }
                currentItem = m_nonQueueItem;
            }

            // Do this in the UI thread.
            this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
            {
               CurrentlyPlayingItem = currentItem;
            }));
        }

        /// <summary>
        /// Property metadata needs a static callback, so this one forwards to the instance overload
        /// of the control that raised the change.
        /// </summary>
        private static void OnCurrentlyPlayingItemChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is Renderer)
            {
                (sender as Renderer).OnCurrentlyPlayingItemChanged(e);
            }
        }

        private void OnCurrentlyPlayingItemChanged(DependencyPropertyChangedEventArgs e)
        {
            // WPF calls this only when the value actually changes, so setting the same item again
            // does not refresh the label.
            if (CurrentlyPlayingItem != null)
            {
                this.rendererStatusLabel.Text = CurrentlyPlayingItem.Name;
                albumArtImage.Visibility = System.Windows.Visibility.Visible;
                deviceIconImage.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                // With no item, the localized default text for the current culture is shown, and
                // the device icon takes the album art's place.
                this.rendererStatusLabel.Text = UIStrings.ResourceManager.GetString("DefaultRendererMarqueeText", System.Globalization.CultureInfo.CurrentCulture);
                albumArtImage.Visibility = System.Windows.Visibility.Collapsed;
                deviceIconImage.Visibility = System.Windows.Visibility.Visible;
            }
        }

        public static readonly RoutedEvent ItemsDroppedOnRendererEvent;
        /// <summary>
        /// Notifies of items that were dragged onto the renderer.
        /// </summary>
        public event RoutedEventHandler ItemsDroppedOnRenderer
        {
            add { AddHandler(ItemsDroppedOnRendererEvent, value); }
            remove { RemoveHandler(ItemsDroppedOnRendererEvent, value); }
        }

        public static readonly RoutedEvent RendererIconDoubleClickedEvent;
        /// <summary>
        /// Notifies that the user double-clicked the renderer's album art.
        /// </summary>
        public event RoutedEventHandler RendererIconDoubleClicked
        {
            add { AddHandler(RendererIconDoubleClickedEvent, value); }
            remove { RemoveHandler(RendererIconDoubleClickedEvent, value); }
        }

        /// <summary>
        /// Queue events recompute the current item; offline and item-change events reset the
        /// display; progress and volume events update the controls. Event types not listed are
        /// ignored.
        /// </summary>
        private void OnRendererEvent(PVMediaRendererM renderer, PVMediaRendererEventM rendererEvent)
        {
            switch (rendererEvent.EventType)
            {
                case MEDIA_RENDERER_M_EVENT.QUEUE_CHANGED:
                case MEDIA_RENDERER_M_EVENT.QUEUE_ITEM_COUNT_CHANGED:
                    // This is called directly, not through the Dispatcher; only the final property
                    // assignment inside UpdateCurrentlyPlayingItem is dispatched.
                    UpdateCurrentlyPlayingItem();
                    break;

                case MEDIA_RENDERER_M_EVENT.RENDERER_OFFLINE:
                case MEDIA_RENDERER_M_EVENT.CURRENT_ITEM_CHANGED:
                    // Both events reset the item, text and slider to empty, and end the wait after
                    // a seek. The next progress event fills them again, and the next update
                    // re-reads the non-queue item from the renderer.
                    this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                        {
                            // If the renderer changes to offline, update the status text.
                            m_nonQueueItem = null;
                            CurrentlyPlayingItem = null;
                            // A pending seek timer would make the slider reset below be sent to
                            // the renderer as a seek to zero.
                            if (m_seekTimer != null)
                            {
                                m_seekTimer.Stop();
                                m_seekTimer = null;
                            }
                            // With the flag raised, the slider writes below do not reach the
                            // renderer as a seek. Setting Minimum and Maximum to 0 collapses the
                            // range so that Value 0 stands.
                            m_ignoreProgressSetting = true;
                            this.playbackProgressString.Content = "00:00";
                            this.durationString.Content = "00:00";
                            this.playbackProgress.Minimum = 0;
                            this.playbackProgress.Maximum = 0;
                            this.playbackProgress.Value = 0.0;
                            m_ignoreProgressSetting = false;
                        }));
                    break;

                case MEDIA_RENDERER_M_EVENT.PLAYBACK_PROGRESS_UPDATE:
                    this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                        {
                            // Updates are dropped while the thumb is dragged and for two seconds
                            // after a seek, so that a stale position does not pull the slider
                            // back.
                            if (!m_ignoreProgressSetting)
                            {
                                // Both values are read from the renderer when the dispatched work
                                // runs, not when the event was raised, and are treated as
                                // milliseconds.
                                long progressPosition = renderer.PlaybackPosition;
                                long duration = renderer.Duration;

                                // Show HH:MM:SS if hours>0
                                TimeSpan progressTime = TimeSpan.FromMilliseconds(progressPosition);
                                // For example, 3,725,000 ms shows "1:02:05" and 65,000 ms shows
                                // "01:05"; only the hours part of the TimeSpan is printed.
                                if ( progressTime.Hours > 0 )
                                {
                                   playbackProgressString.Content = progressTime.Hours.ToString() + ":" + progressTime.Minutes.ToString("d2") + ":" + progressTime.Seconds.ToString("d2");
                                }
                                else
                                {
                                   playbackProgressString.Content = progressTime.Minutes.ToString("d2") + ":" + progressTime.Seconds.ToString("d2");
                                }

                                // Show HH:MM:SS if Hours>0
                                TimeSpan durationTime = TimeSpan.FromMilliseconds(duration);
                                if ( durationTime.Hours > 0 )
                                {
                                   // Concatenating the int here gives the same text as the
                                   // ToString call used for the position.
                                   durationString.Content = durationTime.Hours + ":" + durationTime.Minutes.ToString("d2") + ":" + durationTime.Seconds.ToString("d2");
                                }
                                else
                                {
                                   durationString.Content = durationTime.Minutes.ToString("d2") + ":" + durationTime.Seconds.ToString("d2");
                                }

                                // The slider works in whole seconds because of integer division:
                                // 125,900 ms gives a maximum of 125 and 61,999 ms gives a value of
                                // 61. The flag keeps ValueChanged from treating these writes as a
                                // seek.
                                m_ignoreProgressSetting = true;
                                this.playbackProgress.Minimum = 0;
                                this.playbackProgress.Maximum = duration / 1000;
                                this.playbackProgress.Value = progressPosition / 1000;
                                m_ignoreProgressSetting = false;
                            }
                        }));
                    break;

                case MEDIA_RENDERER_M_EVENT.VOLUME_CHANGED:
                    this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                        {
                            // During a volume thumb drag, the renderer's own reports are not
                            // written to the slider, so the thumb does not jump under the pointer;
                            // the mute state is always updated.
                            if (!m_changingVolume)
                            {
                                this.volumeSlider.Value = renderer.Volume;
                            }
                            this.muteButton.IsChecked = renderer.Muted;
                        }));
                    break;
            }
        }

        private void renderer_DragValidate(object sender, DragEventArgs e)
        {
            // The effect stays None unless all of these hold: the data has a PVMediaItemList, the
            // target's DataContext is a renderer, the renderer supports the current media type,
            // and there is either more than one item or a single playable item. Lists of several
            // items are not checked item by item.
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent("PVMediaItemList"))
            {
                PVMediaItemListM mediaItemsToCopy = e.Data.GetData("PVMediaItemList") as PVMediaItemListM;
                PVMediaRendererM mediaRenderer = ((FrameworkElement)sender).DataContext as PVMediaRendererM;
                if ((mediaItemsToCopy != null) && (mediaRenderer != null ))
                {
                    // For an offline local Ralviza renderer, the renderer process is started and
                    // the effect stays None, so this drag is refused.
                    if ( ( mediaRenderer.IsLocal == true ) && ( mediaRenderer.IsRalvizaRenderer == true ) && ( mediaRenderer.IsOffline == true ) )
                    {
                        // This returns before the media-type checks, so the drop is refused
                        // whatever the items are.
                        MainWindow.LaunchRendererProc(ProcessWindowStyle.Minimized);
                        return;
                    }

                    // Is this media type is supported by the renderer?
                    IMMAppController application = Application.Current as IMMAppController;
                    // The current media type comes from the application's controller, reached
                    // through the IMMAppController interface on Application.Current.
                    MMAppController appControl = application.Controller;
                    if (mediaRenderer.IsMediaTypeSupported(appControl.CurrentMediaType))
                    {
                        // Is this item more than one item, or
                        // The item to copy is supported for this renderer? (one item case)
                        if (1 < mediaItemsToCopy.Count
                            || mediaRenderer.CanPlayItem(mediaItemsToCopy.GetItem(0)))
                        {
                            e.Effects = DragDropEffects.Copy;
                        }
                    }
                }
            }
        }

        private void renderer_Drop(object sender, DragEventArgs e)
        {
            // Drop repeats the checks from renderer_DragValidate, because the drop handler runs
            // even when validation refused the drag; a rejected drop gets a message box instead.
            if (e.Data.GetDataPresent("PVMediaItemList"))
            {
                PVMediaRendererM mediaRenderer = ((FrameworkElement)sender).DataContext as PVMediaRendererM;
                if (mediaRenderer != null)
                {
                    PVMediaItemListM mediaItemsToCopy = e.Data.GetData("PVMediaItemList") as PVMediaItemListM;
                    if (mediaItemsToCopy != null)
                    {
                        IMMAppController application = Application.Current as IMMAppController;
                        MMAppController appControl = application.Controller;
                        // && binds tighter than ||, so the drop is rejected when the media type is
                        // unsupported, or when there is exactly one item and it cannot be played.
                        if (!mediaRenderer.IsMediaTypeSupported(appControl.CurrentMediaType) ||
                            mediaItemsToCopy.Count == 1 && !mediaRenderer.CanPlayItem(mediaItemsToCopy.GetItem(0)))
                        {
                            // Give the user some feedback instead of ignoring the drop.
                            MessageBox.Show(UIStrings.CannotPlayItem, MediaManager.Themes.ApplicationThemes.ProgramTitle);
                        }
                        else
                        {
                            if (MediaManager.Properties.Settings.Default.ClearQueueOnDragAndDrop)
                            {
                                // ClearQueueOnDragAndDrop is read here and again below; the third
                                // argument to AddItemsToQueue is true exactly when the queue has
                                // just been cleared.
                                mediaRenderer.ClearQueue();
                            }
                            // When replacing, force playing/appending.
                            mediaRenderer.AddItemsToQueue(mediaItemsToCopy, -1, MediaManager.Properties.Settings.Default.ClearQueueOnDragAndDrop);
                        }
                    }

                    // This is raised for every drop onto a renderer that carries the list format,
                    // including drops that were rejected or whose list was null.
                    this.RaiseEvent(new RoutedEventArgs(ItemsDroppedOnRendererEvent));
                }
            }
        }

        /// <summary>
        /// Takes fractional seconds and uses the same format as the progress events; for example,
        /// 61.5 s becomes 61,500 ms and shows "01:01".
        /// </summary>
        private void updateProgressString(double progressInSeconds)
        {
            //progress in seconds, double for milliseconds
            double progressInMilliseconds = progressInSeconds * 1000;

            // Show HH:MM:SS if hours>0
            TimeSpan progressTime = TimeSpan.FromMilliseconds(progressInMilliseconds);
            if ( progressTime.Hours > 0 )
            {
               playbackProgressString.Content = progressTime.Hours.ToString() + ":" + progressTime.Minutes.ToString("d2") + ":" + progressTime.Seconds.ToString("d2");
            }
            else
            {
               playbackProgressString.Content = progressTime.Minutes.ToString("d2") + ":" + progressTime.Seconds.ToString("d2");
            }
        }

        private void playbackProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // A running seek timer is stopped and the flag cleared first, so a second click on the
            // track within two seconds still seeks.
            if (m_seekTimer != null)
            {
                m_seekTimer.Stop();
                m_seekTimer = null;
                m_ignoreProgressSetting = false;
            }

            // Writes made by code and changes during a thumb drag arrive with the flag set and do
            // nothing; the drag is sent only from DragCompleted.
            if (!m_ignoreProgressSetting)
            {
                m_ignoreProgressSetting = true;
                PVMediaRendererM renderer = this.DataContext as PVMediaRendererM;
                if (renderer != null)
                {
                    // The cast applies before the multiplication, so 61.7 becomes 61 and then
                    // 61,000 ms.
                    renderer.Seek((int)playbackProgress.Value * 1000);
                    updateProgressString(playbackProgress.Value);
                }
                playbackProgress_ResetTimer();
             }
        }

        private void playbackProgress_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            if (m_seekTimer != null)
            {
                m_seekTimer.Stop();
                m_seekTimer = null;
            }

            // The raised flag stops both progress events and ValueChanged seeks until the drag
            // ends.
            m_ignoreProgressSetting = true;
        }

        private void playbackProgress_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            PVMediaRendererM renderer = this.DataContext as PVMediaRendererM;
            if (renderer != null)
            {
                // A single seek is sent on release, and the following timer keeps progress events
                // out for another two seconds.
                renderer.Seek((int)playbackProgress.Value * 1000);
                updateProgressString(playbackProgress.Value);
            }
            playbackProgress_ResetTimer();
        }

        /// <summary>
        /// Any previous timer is replaced; DispatcherTimer raises Tick on the dispatcher thread, so
        /// the flag is always changed on the UI thread.
        /// </summary>
        private void playbackProgress_ResetTimer()
        {
            if (m_seekTimer != null)
            {
                m_seekTimer.Stop();
                m_seekTimer = null;
            }

            m_seekTimer = new DispatcherTimer();
            m_seekTimer.Tick += seekTimer_Tick;
            m_seekTimer.Interval = new TimeSpan(0, 0, 2);
            m_seekTimer.Start();
        }

        /// <summary>
        /// A one-shot timer: the first tick lowers the flag and discards the timer, so progress
        /// events are accepted again.
        /// </summary>
        private void seekTimer_Tick(object sender, EventArgs e)
        {
            m_ignoreProgressSetting = false;
            if (m_seekTimer != null)
            {
                m_seekTimer.Stop();
                m_seekTimer = null;
            }
        }

        private void muteButton_Click(object sender, RoutedEventArgs e)
        {
            PVMediaRendererM renderer = this.DataContext as PVMediaRendererM;
            if (renderer != null)
            {
                // The renderer's mute follows the toggle state; the VOLUME_CHANGED handler later
                // sets the toggle back from renderer.Muted.
                renderer.Muted = (bool)muteButton.IsChecked;
            }
        }

        /// <summary>
        /// True from DragStarted to DragCompleted of the volume thumb; read by the VOLUME_CHANGED
        /// handler and by volumeSlider_ValueChanged.
        /// </summary>
        bool m_changingVolume;

        private void volumeSlider_ThumbDragStarted(object sender, DragStartedEventArgs e)
        {
            m_changingVolume = true;
        }

        private void volumeSlider_ThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            PVMediaRendererM renderer = this.DataContext as PVMediaRendererM;
            if (renderer != null)
            {
                // Each movement of the drag is sent right away, so the renderer's volume follows
                // the thumb live.
                renderer.Volume = (int)volumeSlider.Value;
            }
        }

        private void volumeSlider_ThumbDragCompleted(object sender, DragCompletedEventArgs e)
        {
            PVMediaRendererM renderer = this.DataContext as PVMediaRendererM;
            if (renderer != null)
            {
                // The final value is sent again before the flag is lowered, so the last position
                // is applied even if no delta came after it.
                renderer.Volume = (int)volumeSlider.Value;
            }
            m_changingVolume = false;
        }

        private void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            PVMediaRendererM renderer = this.DataContext as PVMediaRendererM;
            // Handles changes made without a drag, such as track clicks or the keyboard. Only a
            // change in the integer value is sent, which stops values that came from the renderer
            // from being echoed back to it.
            if (renderer != null && !m_changingVolume && (int)volumeSlider.Value != renderer.Volume)
            {
                renderer.Volume = (int)volumeSlider.Value;
            }
        }

        private void repeatButton_Click(object sender, RoutedEventArgs e)
        {
            PVMediaRendererM renderer = this.DataContext as PVMediaRendererM;
            if (renderer != null)
            {
                // A checked button repeats the whole queue; otherwise repeat is turned off.
                renderer.RepeatMode = (bool)repeatButton.IsChecked
                                    ? REPEAT_MODE_M.QUEUE
                                    : REPEAT_MODE_M.NONE;
            }
        }

        private void shuffleButton_Click(object sender, RoutedEventArgs e)
        {
            PVMediaRendererM renderer = this.DataContext as PVMediaRendererM;
            if (renderer != null)
            {
                // The renderer's shuffle setting follows the toggle's checked state.
                renderer.Shuffle = (bool)shuffleButton.IsChecked;
            }
        }

        private void renderer_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the second click of a double-click raises the routed event; single clicks do
            // nothing here.
            if (e.ClickCount == 2)
            {
                this.RaiseEvent(new RoutedEventArgs(RendererIconDoubleClickedEvent));
            }
        }
    }
}
