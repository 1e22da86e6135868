using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Linq;
using PVControlPointManagedLibrary;
using System.Windows.Forms;

namespace MediaManager.Controls
{
    /// <summary>
    /// Interaction logic for TransportControls.xaml.
    /// </summary>
    public partial class TransportControls : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Specifies the media renderer to be linked to the UserControl.
        /// </summary>
        public PVMediaRendererM Renderer
        {
            get { return (PVMediaRendererM)GetValue(RendererProperty); }
            set { SetValue(RendererProperty, value); }
        }
        
        // Using a DependencyProperty as the backing store for Renderer.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty RendererProperty =
            DependencyProperty.Register("Renderer", typeof(PVMediaRendererM), typeof(TransportControls),
            new PropertyMetadata(null, new PropertyChangedCallback(rendererChangedCallback)));

        /// <summary>
        /// Specifies whether the running text is trimmed.
        /// </summary>
        public bool IsTextTrimmed
        {
            get { return (bool)GetValue(IsTextTrimmedProperty); }
            set { SetValue(IsTextTrimmedProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so it defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsTextTrimmedProperty =
            DependencyProperty.Register("IsTextTrimmed", typeof(bool), typeof(TransportControls));

        /// <summary>
        /// Occurs when the running text is trimmed.
        /// </summary>
        public event RoutedEventHandler TextTrimmed
        {
            add { AddHandler(TextTrimmedEvent, value); }
            remove { RemoveHandler(TextTrimmedEvent, value); }
        }

        /// <summary>
        /// Bubbles, so ancestors of this control can handle it.
        /// </summary>
        public static readonly RoutedEvent TextTrimmedEvent = EventManager.RegisterRoutedEvent("TextTrimmed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TransportControls));

        /// <summary>
        /// Initializes the <see cref="TransportControls"/> class.
        /// </summary>
        static TransportControls()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransportControls"/> class.
        /// </summary>
        public TransportControls()
        {
            // Wires the Click handlers declared in the XAML.
            InitializeComponent();
        }

        ~TransportControls()
        {
        }

        /// <summary>
        /// Cleans up unmanaged references used by this user control.
        /// </summary>
        public void CleanUp()
        {
            // SetValue runs rendererChangedCallback synchronously, so this flag makes it return
            // early for this reset only, once the old renderer's handler is removed. It is lowered
            // again so later assignments are handled.
            m_cleaningUp = true;
            Renderer = null;
            m_cleaningUp = false;
        }

        #region Event Handlers

        /// <summary>
        /// Handles the rendererChanged event of the TransportControl UserControl.
        /// </summary>
        /// <param name="d">The dependency object this event was raised from.</param>
        /// <param name="e">The event arguments.</param>
        private static void rendererChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The "as" cast guards against callbacks raised for objects other than
            // TransportControls.
            TransportControls instance = d as TransportControls;
            if (instance != null)
                instance.rendererChangedCallback(e);
        }

        /// <summary>
        /// Handles the rendererChanged event of the TransportControl UserControl.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        private void rendererChangedCallback(DependencyPropertyChangedEventArgs e)
        {
            // The outgoing renderer is unsubscribed first, also during CleanUp, so its events no
            // longer reach this control.
            PVMediaRendererM oldRenderer = e.OldValue as PVMediaRendererM;
            if (oldRenderer != null)
                oldRenderer.MediaRendererEvent -= new MediaRendererEventHandler(OnRendererEvent);

            if (m_cleaningUp)
                return;

            PVMediaRendererM newRenderer = e.NewValue as PVMediaRendererM;
            // The incoming renderer is subscribed. A null value adds no handler. Setting the
            // same instance again raises no change, so it is not subscribed twice by that.
            if (newRenderer != null)
                newRenderer.MediaRendererEvent += new MediaRendererEventHandler(OnRendererEvent);
        }

        #region Button Events

        /// <summary>
        /// Defines the action to be taken when a user clicks on the Stop button.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">The event data.</param>
        private void stopButton_Click(object sender, RoutedEventArgs e)
        {
            // With no renderer set, the buttons do nothing.
            if (Renderer != null)
                Renderer.Stop();
        }
        
        /// <summary>
        /// Defines the action to be taken when a user clicks on the Play button.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">The event data.</param>
        private void playButton_Click(object sender, RoutedEventArgs e)
        {
            if (Renderer != null)
            {
                // Order matters: a playing renderer is paused first, a paused one resumed, and
                // anything else starts with Play(0).
                if (Renderer.IsPlaying)
                    Renderer.Pause();
                else if (Renderer.IsPaused)
                    Renderer.Resume();
                else
                    Renderer.Play(0);
            }
        }
        
        /// <summary>
        /// Defines the action to be taken when a user clicks on the Skip Previous button.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">The event data.</param>
        private void skipPreviousButton_Click(object sender, RoutedEventArgs e)
        {
            if (Renderer != null)
                Renderer.SkipToPreviousItem();
        }
        
        /// <summary>
        /// Defines the action to be taken when a user clicks on the Skip Next button.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">The event data.</param>
        private void skipNextButton_Click(object sender, RoutedEventArgs e)
        {
            if (Renderer != null)
                Renderer.SkipToNextItem();
        }

        #endregion 

        /// <summary>
        /// Handles the rendererEvent raised by the PVMediaRendererM object corresponding to this UserControl.
        /// </summary>
        /// <param name="renderer">The object raising the event.</param>
        /// <param name="rendererEvent">The event.</param>
        private void OnRendererEvent(PVMediaRendererM renderer, PVMediaRendererEventM rendererEvent)
        {
            // Queued onto this control's dispatcher because the button's Template may only be set
            // on its owning thread. The handler returns before the template changes.
            Dispatcher.BeginInvoke(new MethodInvoker(delegate
                {
                    switch (rendererEvent.EventType)
                    {
                        case PVControlPointManagedLibrary.MEDIA_RENDERER_M_EVENT.PLAYING:
                            // FindResource throws if the key is not found in the resource lookup.
                            // The "as" cast yields null if the resource is not a ControlTemplate.
                            playButton.Template = this.FindResource("TransportControlPauseButtonTemplate") as ControlTemplate;
                            break;

                        // Stopped and paused both restore the play look, so the next click can
                        // start or resume.
                        case PVControlPointManagedLibrary.MEDIA_RENDERER_M_EVENT.STOPPED:
                        case PVControlPointManagedLibrary.MEDIA_RENDERER_M_EVENT.PAUSED:
                            playButton.Template = this.FindResource("TransportControlPlayButtonTemplate") as ControlTemplate;
                            break;

                        // Other renderer events leave the button unchanged.
                        default:
                            break;
                    }
                }));
        }

        #endregion


        private bool m_cleaningUp = false;
    }
}
