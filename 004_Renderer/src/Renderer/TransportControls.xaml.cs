/*
 * WPF user control for media playback that turns button clicks, slider moves and the mute toggle
 * into bubbling routed events. It also shows the state held in the ProgressValue, VolumeValue,
 * MuteValue and Duration dependency properties. Values flow both ways: hosting code sets a
 * property and its changed callback updates the slider, button or time label, while user input
 * writes the property and then raises ProgressChanged, VolumeChanged or MuteChanged. Two private
 * flags keep these directions apart during slider drags, so external updates do not move a thumb
 * the user is holding. SetPlayButtonToPause swaps the play button's template between two resources
 * looked up by key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;

namespace Renderer
{
    /// <summary>
    /// Interaction logic for TransportControls.xaml
    /// </summary>
    public partial class TransportControls : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// All seven events bubble, so handlers on any ancestor receive them; they carry no data,
        /// so listeners read the matching property instead.
        /// </summary>
        public static readonly RoutedEvent StopClickEvent = EventManager.RegisterRoutedEvent("StopClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TransportControls));
        public static readonly RoutedEvent PlayClickEvent = EventManager.RegisterRoutedEvent("PlayClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TransportControls));
        public static readonly RoutedEvent SkipPreviousClickEvent = EventManager.RegisterRoutedEvent("SkipPreviousClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TransportControls));
        public static readonly RoutedEvent SkipNextClickEvent = EventManager.RegisterRoutedEvent("SkipNextClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TransportControls));
        public static readonly RoutedEvent ProgressChangedEvent = EventManager.RegisterRoutedEvent("ProgressChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TransportControls));
        public static readonly RoutedEvent VolumeChangedEvent = EventManager.RegisterRoutedEvent("VolumeChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TransportControls));
        public static readonly RoutedEvent MuteChangedEvent = EventManager.RegisterRoutedEvent("MuteChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TransportControls));

        /// <summary>
        /// Set by DragStarted and cleared by DragCompleted on the progress slider.
        /// </summary>
        private bool m_ignoreProgressSetting = false;
        /// <summary>
        /// Set by DragStarted and cleared by DragCompleted on the volume slider.
        /// </summary>
        private bool m_volumeSliding = false;
        public double ProgressValue { get { return (double)GetValue(ProgressValueProperty); } set { SetValue(ProgressValueProperty, value); } }
        public double VolumeValue { get { return (double)GetValue(VolumeValueProperty); } set { SetValue(VolumeValueProperty, value); } }
        public bool MuteValue { get { return (bool)GetValue(MuteValueProperty); } set { SetValue(MuteValueProperty, value); } }
        public int Duration { get { return (int)GetValue(DurationProperty); } set { SetValue(DurationProperty, value); } }

        public static readonly DependencyProperty ProgressValueProperty = DependencyProperty.Register("ProgressValue", typeof(double), typeof(TransportControls), new PropertyMetadata(progressValueChangedCallback));
        public static readonly DependencyProperty VolumeValueProperty = DependencyProperty.Register("VolumeValue", typeof(double), typeof(TransportControls), new PropertyMetadata(volumeValueChangedCallback));
        public static readonly DependencyProperty MuteValueProperty = DependencyProperty.Register("MuteValue", typeof(bool), typeof(TransportControls), new PropertyMetadata(muteValueChangedCallback));
        /// <summary>
        /// Duration is in whole seconds and becomes the progress slider's Maximum.
        /// </summary>
        public static readonly DependencyProperty DurationProperty = DependencyProperty.Register("Duration", typeof(int), typeof(TransportControls), new PropertyMetadata(durationChangedCallback));

        // Duration property was changed - so set the playback slider length appropriately
        private static void durationChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A set that arrives before the named child exists is skipped and is not replayed
            // later.
            if (((TransportControls)d).playbackProgress != null)
            {
                var duration = ((TransportControls)d).Duration;
                ((TransportControls)d).playbackProgress.Maximum = duration;

                if (duration == 0)
                {
                    ((TransportControls)d).durationString.Content = "00:00";
                    return;
                }
                var ts = TimeSpan.FromSeconds(duration);
                // Hours appear only when nonzero: 3725 gives 1:02:05 and 125 gives 02:05, and
                // whole days are dropped from the text.
                if (ts.Hours > 0)
                    ((TransportControls)d).durationString.Content = ts.Hours + ":" + ts.Minutes.ToString("d2") + ":" + ts.Seconds.ToString("d2");
                else
                    ((TransportControls)d).durationString.Content = ts.Minutes.ToString("d2") + ":" + ts.Seconds.ToString("d2");
            }
        }

        // Progress value was changed - set the playback slider appropriately
        private static void progressValueChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var transportControls = (TransportControls)d;

            // If the progress has changed because of a user action, then it is being set
            // in the playback slider already, so we can just ignore these changes. 
            // If the progress has changed because of an external reason, then we need to set the
            // playback slider appropriately
            if (transportControls.m_ignoreProgressSetting)
                return;

            var progress = (double)e.NewValue;

            // Setting the slider raises playbackProgress_ValueChanged, which returns at once when
            // the slider takes the value unchanged, because ProgressValue already equals it and no
            // ProgressChanged echoes back.
            transportControls.playbackProgress.Value = progress;
            if (progress == 0)
                transportControls.playbackProgressString.Content = "00:00";
            else
            {
                // Fractional seconds are dropped from the label: 61.8 shows as 01:01.
                var ts = TimeSpan.FromSeconds(progress);
                if (ts.Hours > 0)
                    transportControls.playbackProgressString.Content = ts.Hours + ":" + ts.Minutes.ToString("d2") + ":" + ts.Seconds.ToString("d2");
                else
                    transportControls.playbackProgressString.Content = ts.Minutes.ToString("d2") + ":" + ts.Seconds.ToString("d2");
            }
        }

        // Volume value was changed - set the volume slider appropriately
        private static void volumeValueChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var transportControls = (TransportControls)d;

            // If the user is currently interacting with the slider, ignore the set
            if (transportControls.m_volumeSliding)
                return;
            // The null check covers sets that arrive before InitializeComponent has created the
            // slider.
            if (transportControls.volumeSlider != null)
                transportControls.volumeSlider.Value = (double)e.NewValue;
        }

        private static void muteValueChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var transportControls = (TransportControls)d;
            // Setting IsChecked from code does not raise Click, so an external mute change does
            // not raise MuteChanged.
            if (transportControls.muteButton != null)
                transportControls.muteButton.IsChecked = (bool)e.NewValue;
        }

        /// <summary>
        /// These wrappers let XAML and code attach CLR-style handlers to the routed events
        /// registered above.
        /// </summary>
        public event RoutedEventHandler StopClick
        {
            add { AddHandler(StopClickEvent, value); }
            remove { RemoveHandler(StopClickEvent, value); }
        }

        public event RoutedEventHandler PlayClick
        {
            add { AddHandler(PlayClickEvent, value); }
            remove { RemoveHandler(PlayClickEvent, value); }
        }

        public event RoutedEventHandler SkipPreviousClick
        {
            add { AddHandler(SkipPreviousClickEvent, value); }
            remove { RemoveHandler(SkipPreviousClickEvent, value); }
        }

        public event RoutedEventHandler SkipNextClick
        {
            add { AddHandler(SkipNextClickEvent, value); }
            remove { RemoveHandler(SkipNextClickEvent, value); }
        }

        public event RoutedEventHandler ProgressChanged
        {
            add { AddHandler(ProgressChangedEvent, value); }
            remove { RemoveHandler(ProgressChangedEvent, value); }
        }

        public event RoutedEventHandler VolumeChanged
        {
            add { AddHandler(VolumeChangedEvent, value); }
            remove { RemoveHandler(VolumeChangedEvent, value); }
        }

        public event RoutedEventHandler MuteChanged
        {
            add { AddHandler(MuteChangedEvent, value); }
            remove { RemoveHandler(MuteChangedEvent, value); }
        }

        public TransportControls()
        {
            InitializeComponent();
        }

        private void stopButton_Click(object sender, RoutedEventArgs e)
        {
            // Each button only raises its routed event, and acting on it is left to whoever
            // handles the event.
            RaiseEvent(new RoutedEventArgs(StopClickEvent));
        }

        private void playButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(PlayClickEvent));
        }

        private void skipPreviousButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(SkipPreviousClickEvent));
        }

        private void skipNextButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(SkipNextClickEvent));
        }

        public void SetPlayButtonToPause(bool isPlaying)
        {
            // FindResource throws if neither this control, its ancestors nor the application
            // resources define the key.
            if (isPlaying)
                playButton.Template = this.FindResource("TransportControlPauseButtonTemplate") as ControlTemplate;
            else
                playButton.Template = this.FindResource("TransportControlPlayButtonTemplate") as ControlTemplate;
        }

        // Playback progress slider dragging events

        private void playbackProgress_DragStarted(object sender, DragStartedEventArgs e)
        {
            // Until DragCompleted, both external progress sets and the slider's own value changes
            // are ignored.
            m_ignoreProgressSetting = true;
        }

        private void playbackProgress_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The flag is cleared before ProgressValue is written, so the callback refreshes the
            // time label to the drop position; then a single ProgressChanged is raised for the
            // whole drag.
            m_ignoreProgressSetting = false;
            ProgressValue = playbackProgress.Value;
            RaiseEvent(new RoutedEventArgs(ProgressChangedEvent));
        }

        private void playbackProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // We only want to track the changes that are done by the user, not by the ProgressValue itself
            if (m_ignoreProgressSetting || ProgressValue == playbackProgress.Value)
                return;

            // Delay processing the new value until the dragging is completed
            Dispatcher.BeginInvoke(new MethodInvoker(()=>
                {
                    // Writing ProgressValue runs its callback with the flag clear, which sets the
                    // slider to the same value and refreshes the time label.
                    ProgressValue = playbackProgress.Value;
                    RaiseEvent(new RoutedEventArgs(ProgressChangedEvent));
                }), System.Windows.Threading.DispatcherPriority.Input);
        }

        // Volume slider dragging events

        private void volumeSlider_DragStarted(object sender, DragStartedEventArgs e)
        {
            // Unlike the progress slider, volume changes still raise VolumeChanged during the
            // drag; the flag only stops external sets from fighting the thumb.
            m_volumeSliding = true;
        }

        private void volumeSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            m_volumeSliding = false;
        }

        private void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // We only want to track the changes that are done by the user, not by the VolumeValue itself
            if (VolumeValue == volumeSlider.Value)
                return;

            // Writing VolumeValue runs its callback, which either skips the slider while dragging
            // or sets the same value back; that raises no further ValueChanged, so no loop forms.
            VolumeValue = volumeSlider.Value;
            RaiseEvent(new RoutedEventArgs(VolumeChangedEvent));
        }

        private void muteButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, and .Value throws if the button is three-state and left
            // indeterminate.
            MuteValue = muteButton.IsChecked.Value;
            RaiseEvent(new RoutedEventArgs(MuteChangedEvent));
        }
    }
}
