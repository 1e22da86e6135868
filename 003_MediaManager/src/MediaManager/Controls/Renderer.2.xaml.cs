using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using PVControlPointManagedLibrary;

namespace MediaManager.Controls
{
    public partial class Renderer : System.Windows.Controls.UserControl
    {
        public static readonly DependencyProperty CurrentlyPlayingItemProperty =
            DependencyProperty.Register("CurrentlyPlayingItem", typeof(PVMediaItemM), typeof(Renderer),
                new PropertyMetadata(null, new PropertyChangedCallback(OnCurrentlyPlayingItemChanged)));

        public static readonly RoutedEvent ItemsDroppedOnRendererEvent =
            EventManager.RegisterRoutedEvent("ItemsDroppedOnRenderer", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Renderer));

        public static readonly RoutedEvent RendererIconDoubleClickedEvent =
            EventManager.RegisterRoutedEvent("RendererIconDoubleClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Renderer));

        private bool m_ignoreProgressSetting;
        private bool m_changingVolume;
        private PVMediaItemM m_nonQueueItem;
        private PVMediaRendererM m_renderer;

        public Renderer()
        {
            InitializeComponent();
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(OnDataContextChanged);
        }

        public PVMediaItemM CurrentlyPlayingItem
        {
            get { return (PVMediaItemM)GetValue(CurrentlyPlayingItemProperty); }
            set { SetValue(CurrentlyPlayingItemProperty, value); }
        }

        public event RoutedEventHandler ItemsDroppedOnRenderer
        {
            add { AddHandler(ItemsDroppedOnRendererEvent, value); }
            remove { RemoveHandler(ItemsDroppedOnRendererEvent, value); }
        }

        public event RoutedEventHandler RendererIconDoubleClicked
        {
            add { AddHandler(RendererIconDoubleClickedEvent, value); }
            remove { RemoveHandler(RendererIconDoubleClickedEvent, value); }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The early return keeps a repeated context from subscribing twice; the old renderer
            // is detached before the new one is attached, so only the current renderer's events
            // reach this panel.
            if (m_renderer == e.NewValue)
                return;

            if (m_renderer != null)
                m_renderer.MediaRendererEvent -= new MediaRendererEventHandler(OnRendererEvent);

            m_renderer = e.NewValue as PVMediaRendererM;
            if (m_renderer != null)
            {
                // Setting the slider fires volumeSlider_ValueChanged, but the value already equals
                // the renderer's volume, so nothing is written back.
                volumeSlider.Value = m_renderer.Volume;
                m_renderer.MediaRendererEvent += new MediaRendererEventHandler(OnRendererEvent);
                UpdateCurrentlyPlayingItem();
            }
        }

        private void UpdateCurrentlyPlayingItem()
        {
            // If the queue slot holds no PVMediaItemM, the renderer's own current item is used. It
            // is captured on the first miss and reused until STOPPED clears it, so later misses do
            // not replace it.
            PVMediaItemM item = m_renderer.Queue[m_renderer.CurrentlyPlayingIndexInQueue] as PVMediaItemM;
            if (item == null)
            {
                if (m_nonQueueItem == null)
                    m_nonQueueItem = m_renderer.CurrentlyPlayingItem;
                item = m_nonQueueItem;
            }

            // BeginInvoke sets the dependency property on the control's dispatcher thread,
            // whatever thread raised the renderer event.
            Dispatcher.BeginInvoke(new MethodInvoker(() => { CurrentlyPlayingItem = item; }));
        }

        private static void OnCurrentlyPlayingItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Renderer renderer = sender as Renderer;
            if (renderer != null)
                renderer.OnCurrentlyPlayingItemChanged(e);
        }

        private void OnCurrentlyPlayingItemChanged(DependencyPropertyChangedEventArgs e)
        {
            if (CurrentlyPlayingItem != null)
            {
                marquee.Content = CurrentlyPlayingItem.Name;
                albumArtImage.Visibility = Visibility.Visible;
                deviceIconImage.Visibility = Visibility.Collapsed;
                return;
            }

            marquee.Content = MediaManager.Locale.UIStrings.ResourceManager.GetString("DefaultRendererMarqueeText", CultureInfo.CurrentCulture);
            albumArtImage.Visibility = Visibility.Collapsed;
            deviceIconImage.Visibility = Visibility.Visible;
        }

        private static string FormatTime(long milliseconds)
        {
            TimeSpan time = TimeSpan.FromMilliseconds(milliseconds);
            // 3723000 ms gives "1:02:03" and 65000 ms gives "01:05". Hours are shown only when
            // non-zero and are not zero-padded.
            if (time.Hours > 0)
                return time.Hours.ToString() + ":" + time.Minutes.ToString("d2") + ":" + time.Seconds.ToString("d2");
            return time.Minutes.ToString("d2") + ":" + time.Seconds.ToString("d2");
        }

        private void OnRendererEvent(PVMediaRendererM renderer, PVMediaRendererEventM rendererEvent)
        {
            switch (rendererEvent.EventType)
            {
                case MEDIA_RENDERER_M_EVENT.CURRENT_ITEM_CHANGED:
                    UpdateCurrentlyPlayingItem();
                    break;

                case MEDIA_RENDERER_M_EVENT.STOPPED:
                    Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        m_nonQueueItem = null;
                        CurrentlyPlayingItem = null;
                        // The flag brackets these programmatic slider changes so
                        // playbackProgress_ValueChanged returns instead of seeking to zero.
                        m_ignoreProgressSetting = true;
                        playbackProgressString.Content = "00:00";
                        durationString.Content = "00:00";
                        playbackProgress.Minimum = 0;
                        playbackProgress.Maximum = 0;
                        playbackProgress.Value = 0;
                        m_ignoreProgressSetting = false;
                    }));
                    break;

                case MEDIA_RENDERER_M_EVENT.PLAYBACK_POSITION_CHANGED:
                    Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        long position = renderer.PlaybackPosition;
                        long duration = renderer.Duration;
                        // The labels are updated even while the thumb is dragged. Only the slider
                        // is held back by the flag, which DragStarted sets.
                        playbackProgressString.Content = FormatTime(position);
                        durationString.Content = FormatTime(duration);
                        if (!m_ignoreProgressSetting)
                        {
                            m_ignoreProgressSetting = true;
                            playbackProgress.Minimum = 0;
                            // The slider works in whole seconds: a duration of 245900 ms gives
                            // Maximum 245, because integer division truncates.
                            playbackProgress.Maximum = duration / 1000;
                            playbackProgress.Value = position / 1000;
                            m_ignoreProgressSetting = false;
                        }
                    }));
                    break;

                case MEDIA_RENDERER_M_EVENT.VOLUME_CHANGED:
                    Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        // While the user drags the volume thumb, incoming volume reports do not
                        // move it. The mute state is still updated.
                        if (!m_changingVolume)
                            volumeSlider.Value = renderer.Volume;
                        muteButton.IsChecked = renderer.Muted;
                    }));
                    break;
            }
        }

        private void renderer_DragValidate(object sender, System.Windows.DragEventArgs e)
        {
            // The effect starts as None, so any early return refuses the drop. DragLeave also runs
            // this handler.
            e.Effects = System.Windows.DragDropEffects.None;
            if (!e.Data.GetDataPresent("PVMediaItemList"))
                return;

            PVMediaItemListM items = e.Data.GetData("PVMediaItemList") as PVMediaItemListM;
            PVMediaRendererM renderer = ((FrameworkElement)sender).DataContext as PVMediaRendererM;
            if (items == null || renderer == null)
                return;

            // A local renderer that is offline is started minimized, and the drop stays refused
            // while it is offline.
            if (renderer.IsLocal && renderer.IsRalvizaRenderer && renderer.IsOffline)
            {
                MainWindow.LaunchRendererProc(System.Diagnostics.ProcessWindowStyle.Minimized);
                return;
            }

            MMAppController controller = ((IMMAppController)System.Windows.Application.Current).Controller;
            if (renderer.IsMediaTypeSupported(controller.CurrentMediaType))
            {
                // With several items only the media type is checked; a single item must also pass
                // CanPlayItem.
                if (items.Count > 1 || renderer.CanPlayItem(items.GetItem(0)))
                    e.Effects = System.Windows.DragDropEffects.Copy;
            }
        }

        private void renderer_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("PVMediaItemList"))
                return;

            PVMediaRendererM renderer = ((FrameworkElement)sender).DataContext as PVMediaRendererM;
            if (renderer == null)
                return;

            PVMediaItemListM items = e.Data.GetData("PVMediaItemList") as PVMediaItemListM;
            if (items != null)
            {
                MMAppController controller = ((IMMAppController)System.Windows.Application.Current).Controller;
                // These are the same checks as renderer_DragValidate, repeated at drop time.
                if (!renderer.IsMediaTypeSupported(controller.CurrentMediaType) || (items.Count == 1 && !renderer.CanPlayItem(items.GetItem(0))))
                {
                    System.Windows.MessageBox.Show(MediaManager.Locale.UIStrings.CannotPlayItem, MediaManager.Themes.ApplicationThemes.ProgramTitle);
                }
                else
                {
                    if (MediaManager.Properties.Settings.Default.ClearQueueOnDragAndDrop)
                        renderer.ClearQueue();
                    renderer.AddItemsToQueue(items, -1, MediaManager.Properties.Settings.Default.ClearQueueOnDragAndDrop);
                }
            }

            // This is raised whenever the data is present and a renderer is bound, even when the
            // items were refused or could not be read.
            RaiseEvent(new RoutedEventArgs(ItemsDroppedOnRendererEvent));
        }

        private void playbackProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (m_ignoreProgressSetting)
                return;

            PVMediaRendererM renderer = DataContext as PVMediaRendererM;
            if (renderer != null)
                renderer.Seek((int)playbackProgress.Value * 1000);
        }

        private void playbackProgress_DragStarted(object sender, DragStartedEventArgs e)
        {
            m_ignoreProgressSetting = true;
        }

        private void playbackProgress_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The flag is cleared before the seek. Dragging sends one seek, on release, instead of
            // one per step.
            m_ignoreProgressSetting = false;
            PVMediaRendererM renderer = DataContext as PVMediaRendererM;
            if (renderer != null)
                renderer.Seek((int)playbackProgress.Value * 1000);
        }

        private void muteButton_Click(object sender, RoutedEventArgs e)
        {
            PVMediaRendererM renderer = DataContext as PVMediaRendererM;
            if (renderer != null)
                renderer.Muted = muteButton.IsChecked.Value;
        }

        private void volumeSlider_ThumbDragStarted(object sender, DragStartedEventArgs e)
        {
            // This flag stops volumeSlider_ValueChanged from sending the volume a second time
            // during the drag, and stops renderer reports from moving the thumb.
            m_changingVolume = true;
        }

        private void volumeSlider_ThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            PVMediaRendererM renderer = DataContext as PVMediaRendererM;
            if (renderer != null)
                renderer.Volume = (int)volumeSlider.Value;
        }

        private void volumeSlider_ThumbDragCompleted(object sender, DragCompletedEventArgs e)
        {
            PVMediaRendererM renderer = DataContext as PVMediaRendererM;
            if (renderer != null)
                renderer.Volume = (int)volumeSlider.Value;
            m_changingVolume = false;
        }

        private void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            PVMediaRendererM renderer = DataContext as PVMediaRendererM;
            // The equality check stops a value that came from the renderer from being sent
            // straight back to it.
            if (renderer != null && !m_changingVolume && (int)volumeSlider.Value != renderer.Volume)
                renderer.Volume = (int)volumeSlider.Value;
        }

        private void repeatButton_Click(object sender, RoutedEventArgs e)
        {
            PVMediaRendererM renderer = DataContext as PVMediaRendererM;
            if (renderer != null)
                renderer.RepeatMode = repeatButton.IsChecked.Value ? REPEAT_MODE_M.REPEAT_ALL : REPEAT_MODE_M.REPEAT_OFF;
        }

        private void shuffleButton_Click(object sender, RoutedEventArgs e)
        {
            PVMediaRendererM renderer = DataContext as PVMediaRendererM;
            if (renderer != null)
                renderer.Shuffle = shuffleButton.IsChecked.Value;
        }

        private void renderer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Both the album art and the device icon use this handler, so a double click on
            // whichever is visible raises the event.
            if (e.ClickCount == 2)
                RaiseEvent(new RoutedEventArgs(RendererIconDoubleClickedEvent));
        }
    }
}
