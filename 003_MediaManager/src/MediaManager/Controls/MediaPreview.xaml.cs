/*
 * Previews one media item through previewCtrl and switches between a thumbnail view and a live
 * player with play/pause, stop, seek, volume and zoom controls. ActiveItem is the item handed to
 * the engine, while DataContext is the current selection; StartPreview copies the selection into
 * ActiveItem when they differ, and StartPreviewInternal checks whether the engine can play it. For
 * items other than photos, a two-second DispatcherTimer copies the engine's position and duration
 * into the slider and the labels. m_ignoreProgressSetting is shared by the timer and the slider
 * handlers so that moves made by code, and moves during a drag, do not cause a seek. The stop
 * button, the end of the media and an engine failure all go through StopPreview, which drops the
 * timer and resets the transport UI.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Forms;
using PVControlPointManagedLibrary;
using Ralviza.Controls;

namespace MediaManager.Controls
{
    public partial class MediaPreview : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Bubbling event raised by a click on the zoom button, and by a left click on the preview
        /// once the zoom button is visible.
        /// </summary>
        public static readonly RoutedEvent ZoomPreviewRequestedEvent = EventManager.RegisterRoutedEvent("ZoomPreviewRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MediaPreview));
        public static DependencyProperty IsZoomedProperty = DependencyProperty.Register("IsZoomed", typeof(bool), typeof(MediaPreview), new PropertyMetadata(false, OnIsZoomedChanged));
        /// <summary>
        /// The change callback hands this item to the engine, or null for containers.
        /// </summary>
        public static DependencyProperty ActiveItemProperty = DependencyProperty.Register("ActiveItem", typeof(PVMediaItemM), typeof(MediaPreview), new PropertyMetadata(null, OnActiveItemChanged));
        /// <summary>
        /// Registered without metadata, so its default is the first Visibility value, Visible.
        /// </summary>
        public static DependencyProperty ZoomButtonVisibilityProperty = DependencyProperty.Register("ZoomButtonVisibility", typeof(Visibility), typeof(MediaPreview));
        public static DependencyProperty ThumbnailModeProperty = DependencyProperty.Register("ThumbnailMode", typeof(bool), typeof(MediaPreview), new PropertyMetadata(false, OnThumbnailModeChanged));

        /// <summary>
        /// Exists only while a preview of an item that is not a photo is running; null otherwise.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_statusTimer = null;
        /// <summary>
        /// While true, slider value changes do not seek and timer ticks do not move the slider.
        /// </summary>
        private bool m_ignoreProgressSetting = false;

        public MediaPreview()
        {
            InitializeComponent();
            // Both stay hidden until StartPreviewInternal first accepts an item.
            transportControls.Visibility = Visibility.Hidden;
            zoomButton.Visibility = Visibility.Hidden;
            // Reaching the end of the media and an engine failure both reset the control through
            // StopPreview.
            previewCtrl.MediaFinished += previewCtrl_MediaFinished;
            previewCtrl.EngineFailed += previewCtrl_MediaFailed;
        }

#region IsZoomedProperty

        public bool IsZoomed
        {
            get { return (bool)GetValue(IsZoomedProperty); }
            set { SetValue(IsZoomedProperty, value); }
        }

        private static void OnIsZoomedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MediaPreview ctrl = (d as MediaPreview);
            ctrl.OnIsZoomedChanged(e);
        }

        private void OnIsZoomedChanged(DependencyPropertyChangedEventArgs e)
        {
            // Keeps the toggle button in step when IsZoomed is set from outside rather than by a
            // click.
            zoomButton.IsChecked = (bool)e.NewValue;
            // Zooming in while the thumbnail is shown starts playback, for example when a photo's
            // thumbnail is zoomed.
            if (IsZoomed && ThumbnailMode)
            {
                StartPreviewInternal();
            }
        }

#endregion

#region ActiveItemProperty

        public PVMediaItemM ActiveItem
        {
            get { return (PVMediaItemM)GetValue(ActiveItemProperty); }
            set
            {
                SetValue(ActiveItemProperty, value);
            }
        }

        private static void OnActiveItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MediaPreview ctrl = (d as MediaPreview);
            ctrl.OnActiveItemChanged(e);
        }

        private void OnActiveItemChanged(DependencyPropertyChangedEventArgs e)
        {
            // Folders and an empty selection clear the engine instead of loading anything.
            if (ActiveItem == null || ActiveItem.Type == MEDIA_ITEM_M_TYPE.CONTAINER)
            {
                previewCtrl.SetMedia(null);
            }
            else
            {
                previewCtrl.SetMedia(ActiveItem);
            }
        }
#endregion
#region ThumbnailModeProperty

        public bool ThumbnailMode
        {
            get { return (bool)GetValue(ThumbnailModeProperty); }
            set { SetValue(ThumbnailModeProperty, value); }
        }

        private static void OnThumbnailModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MediaPreview ctrl = (d as MediaPreview);
            ctrl.OnThumbnailModeChanged(e);
        }

        private void OnThumbnailModeChanged(DependencyPropertyChangedEventArgs e)
        {
            if (ThumbnailMode)
            {
                previewBorder.Visibility = previewCtrl.Visibility = Visibility.Collapsed;
                thumbnailCtrl.Visibility = Visibility.Visible;
            }
            else
            {
                previewBorder.Visibility = previewCtrl.Visibility = Visibility.Visible;
                thumbnailCtrl.Visibility = Visibility.Collapsed;
            }
        }
#endregion
#region ZoomButtonVisibilityProperty

        public Visibility ZoomButtonVisibility
        {
            get { return (Visibility)GetValue(ZoomButtonVisibilityProperty); }
            set { SetValue(ZoomButtonVisibilityProperty, value); }
        }

#endregion

#region ZoomPreviewRequested

        public event RoutedEventHandler ZoomPreviewRequested
        {
            add { AddHandler(ZoomPreviewRequestedEvent, value); }
            remove { RemoveHandler(ZoomPreviewRequestedEvent, value); }
        }

#endregion

        public bool StartPreview()
        {
            StopPreview();
            // Adopts the selection only when it differs from the item already loaded; a photo is
            // switched to thumbnail mode before ActiveItem changes.
            if (ActiveItem != this.DataContext)
            {
                PVMediaItemM newItem = this.DataContext as PVMediaItemM;
                if (newItem.Type == MEDIA_ITEM_M_TYPE.PHOTO)
                {
                    ThumbnailMode = true;
                }
                ActiveItem = newItem;
            }
            return StartPreviewInternal();
        }

        private bool StartPreviewInternal()
        {
            // For an item the engine cannot play, the message and thumbnail are shown and no timer
            // is started. A playable item hides the message again.
            if (!previewCtrl.CanPlayItem(ActiveItem))
            {
                unsupportedMessage.Visibility = Visibility.Visible;
                ThumbnailMode = true;
                return false;
            }
            unsupportedMessage.Visibility = Visibility.Collapsed;
            // A playable item always leaves thumbnail mode, even a photo that StartPreview had
            // just put into it.
            ThumbnailMode = false;
            // Shown from the first preview on; a click on the preview then requests a zoom.
            transportControls.Visibility = zoomButton.Visibility = Visibility.Visible;
            // Loads the item again even if the ActiveItem callback already did, so Play always
            // works on the current item.
            previewCtrl.SetMedia(ActiveItem);
            previewCtrl.Play();
            // Photos get no timer and keep the play template, so their progress labels stay at
            // 00:00.
            if (ActiveItem.Type != MEDIA_ITEM_M_TYPE.PHOTO)
            {
                playButton.Template = this.FindResource("TransportControlPauseButtonTemplate") as ControlTemplate;
                m_statusTimer = new System.Windows.Threading.DispatcherTimer();
                m_statusTimer.Tick += statusTimer_Tick;
                // The labels and slider therefore trail the real position by up to two seconds.
                m_statusTimer.Interval = new TimeSpan(0, 0, 2);
                m_statusTimer.Start();
            }
            return true;
        }

        public bool StopPreview()
        {
            this.previewCtrl.Stop();
            ResetUIForStop();
            return true;
        }

        private void ResetUIForStop()
        {
            // Dispatcher.Invoke runs the reset on the thread that owns the control and waits for
            // it to finish, so the timer and controls are changed only there, whichever thread
            // calls StopPreview.
            Dispatcher.Invoke(new MethodInvoker(() =>
            {
                if (m_statusTimer != null)
                {
                    // Disabling stops further ticks, and nulling the field lets the next
                    // StartPreviewInternal create a fresh timer.
                    m_statusTimer.IsEnabled = false;
                    m_statusTimer = null;
                }

                // reset the UI
                playbackProgressString.Content = "00:00";
                durationString.Content = "00:00";
                // A maximum of 0 tells the next timer tick to read the duration again.
                playbackProgress.Maximum = 0;
                playbackProgress.Value = 0;
                playButton.Template = this.FindResource("TransportControlPlayButtonTemplate") as ControlTemplate;
            }));
        }

        private void stopButton_Click(object sender, RoutedEventArgs e)
        {
            StopPreview();
            // If playback had continued while the selection moved away, the control falls back to
            // the selection as a thumbnail; clearing first makes the engine receive SetMedia(null)
            // before the new item.
            if (ActiveItem != this.DataContext)
            {
                ActiveItem = null;
                ThumbnailMode = true;
                ActiveItem = this.DataContext as PVMediaItemM;
            }
        }

        private void playButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between playing and paused; in any other state, such as after a stop, it
            // starts a fresh preview.
            if (previewCtrl.IsPlaying)
            {
                previewCtrl.Pause();
                playButton.Template = this.FindResource("TransportControlPlayButtonTemplate") as ControlTemplate;
            }
            else if (previewCtrl.IsPaused)
            {
                previewCtrl.Play();
                playButton.Template = this.FindResource("TransportControlPauseButtonTemplate") as ControlTemplate;
            }
            else
            {
                StartPreview();
            }
        }

        private void zoomButton_Click(object sender, RoutedEventArgs e)
        {
            // Both the toggle state and the routed event are sent, so listeners see IsZoomed
            // already updated.
            IsZoomed = zoomButton.IsChecked.Value;
            RaiseEvent(new RoutedEventArgs(ZoomPreviewRequestedEvent, this));
        }

        private void preview_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A video that is playing keeps running when the selection changes; the stop button
            // later catches up to the selection.
            if (!previewCtrl.IsPlaying || (ActiveItem != null && ActiveItem.Type == MEDIA_ITEM_M_TYPE.PHOTO)) // only update on deselect if nothing is playing or the item is an image
            {
                ActiveItem = this.DataContext as PVMediaItemM;
            }
        }

        private void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is truncated to a whole number for the engine.
            previewCtrl.Volume = (uint)volumeSlider.Value;
        }

        private void playbackProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!m_ignoreProgressSetting)
            {
                // The slider works in seconds and the engine in milliseconds, and the cast happens
                // before multiplying: 75.6 becomes 75, so the seek is to 75000.
                previewCtrl.Seek((uint)playbackProgress.Value * 1000);
            }
        }

        private void playbackProgress_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            // While the thumb is dragged, no seeks are sent and the timer leaves the slider alone.
            m_ignoreProgressSetting = true;
        }

        private void playbackProgress_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            m_ignoreProgressSetting = false;
            // A single seek at the position where the thumb was released.
            previewCtrl.Seek((uint)playbackProgress.Value * 1000);
        }

        private void statusTimer_Tick(object sender, EventArgs e)
        {
            // update the slider position
            if (!m_ignoreProgressSetting)
            {
                // block user from changing anything until we're done
                m_ignoreProgressSetting = true;
                // initialize the progress bar
                if (playbackProgress.Maximum == 0)
                {
                    // Read once per preview; if the engine still reports 0 here, the maximum stays
                    // 0 and the next tick tries again.
                    playbackProgress.Maximum = previewCtrl.Duration / 1000;
                }
                // update the slider position
                playbackProgress.Value = previewCtrl.Position / 1000;

                // update labels
                long time = previewCtrl.Position;
                long duration = previewCtrl.Duration;

                // a timespan object is used to format the times
                TimeSpan ts = TimeSpan.FromMilliseconds(time);
                // Hours appear only when present: 3725000 ms shows as 1:02:05, while 125000 ms
                // shows as 02:05.
                if (ts.Hours > 0)
                    playbackProgressString.Content = ts.Hours + ":" + ts.Minutes.ToString("d2") + ":" + ts.Seconds.ToString("d2");
                else
                    playbackProgressString.Content = ts.Minutes.ToString("d2") + ":" + ts.Seconds.ToString("d2");

                ts = TimeSpan.FromMilliseconds((double)duration);
                if (ts.Hours > 0)
                    durationString.Content = ts.Hours + ":" + ts.Minutes.ToString("d2") + ":" + ts.Seconds.ToString("d2");
                else
                    durationString.Content = ts.Minutes.ToString("d2") + ":" + ts.Seconds.ToString("d2");

                // re-enable the control
                m_ignoreProgressSetting = false;
            }
        }

        private void previewCtrl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The zoom button is visible only after a preview has started, so earlier clicks do
            // nothing; this path does not change IsZoomed.
            if (zoomButton.Visibility == Visibility.Visible)
            {
                RaiseEvent(new RoutedEventArgs(ZoomPreviewRequestedEvent, this));
            }
        }

        private void previewCtrl_MediaFinished(object sender, EventArgs e)
        {
            // StopPreview keeps the current ActiveItem, so pressing play again restarts the same
            // item.
            StopPreview();
        }
        private void previewCtrl_MediaFailed(object sender, EventArgs e)
        {
            // A failure resets the UI the same way as a normal end, without showing a message.
            StopPreview();
        }
   }
} // namespace
