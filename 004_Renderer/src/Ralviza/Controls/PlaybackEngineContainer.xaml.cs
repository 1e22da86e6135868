using System;
using System.Windows;
using System.Windows.Controls;
using PVLocalRendererManagedLibrary;
using PVNMCUtilManagedLibrary;
using System.Diagnostics;
using System.Windows.Media.Imaging;

namespace Ralviza.Controls
{
    /// <summary>
    /// This user control can be used for any playback UI with a proper styled progress bar.
    /// </summary>
    public partial class PlaybackEngineContainer : UserControl
    {
        #region DependecyProperty
        /// <summary>
        /// Changing the URL selects an engine and loads the media. The setter is private, so
        /// callers go through SetMedia.
        /// </summary>
        public static readonly DependencyProperty URLProperty =
            DependencyProperty.Register("URL", typeof(string), typeof(PlaybackEngineContainer), new PropertyMetadata(urlChanged));

        public static readonly DependencyProperty VolumeProperty =
            DependencyProperty.Register("Volume", typeof(uint), typeof(PlaybackEngineContainer), new PropertyMetadata(volumeChanged));

        public static readonly DependencyProperty MuteProperty =
            DependencyProperty.Register("Mute", typeof(bool), typeof(PlaybackEngineContainer), new PropertyMetadata(muteChanged));

        public static readonly DependencyProperty ImageOrientationProperty =
            DependencyProperty.Register("ImageOrientation", typeof(int), typeof(PlaybackEngineContainer));
        #endregion // DependecyProperty

        // Events for PlaybackEngine

        /// <summary>
        /// Occurs when the media starts.
        /// </summary>
        public event EventHandler MediaStarted;

        /// <summary>
        /// Occurs when the media has completed playing.
        /// </summary>
        public event EventHandler MediaFinished;

        /// <summary>
        /// Occurs when the playback has failed.
        /// </summary>
        public event EventHandler EngineFailed;

        //Members
        private IPlayer m_currentPlayer;
        private string m_metadata;
        private PVMetadataParserM m_metadataParser;
        /// <summary>
        /// When true, the WMP engine is never chosen and a URL neither engine plays does not raise
        /// EngineFailed. Nothing shown ever sets it to true.
        /// </summary>
        private bool forcingQTPlayer;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlaybackEngineContainer"/> class.
        /// </summary>
        public PlaybackEngineContainer()
        {
            // InitializeComponent must run first, because it creates wmp, qt and thumbnail, which
            // the lines below use.
            InitializeComponent();
            //Events
            wmp.MediaStarted += player_MediaStarted;
            wmp.MediaFinished += player_MediaFinished;
            wmp.EngineFailed += player_EngineFailed;
            wmp.MediaBufferingStarted += player_BufferingStarted;
            wmp.MediaBufferingEnded += player_BufferingEnded;

            qt.MediaStarted += player_MediaStarted;
            qt.MediaFinished += player_MediaFinished;
            qt.EngineFailed += player_EngineFailed;

            // Starts on the WMP engine and copies its current volume into the Volume property, so
            // the property callbacks always have a non-null player.
            CurrentPlayer = wmp;
            Volume = wmp.PlayerVolume;
        }

        /// <summary>
        /// Sets the media for the engine.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="metadata">The metadata.</param>
        /// <returns>True if media was set otherwise false</returns>
        public bool SetMedia(string url, string metadata)
        {
            WriteLogEntry((uint)LoggingLevels.eRdrLogModeController, (uint)LoggingLevels.eRdrLogLevelDetailed, "New media set in local renderer:\n\tURL = " + url + "\n\tmetadata = " + metadata);

            m_metadata = metadata;
            // The parser is built from metadata that may be null. The orientation is read only
            // when metadata was given.
            m_metadataParser = new PVMetadataParserM(m_metadata);

            if (m_metadataParser != null && m_metadata != null)
            {
                ImageOrientation = m_metadataParser.CurrentImageOrientation;
            }
            // Must come last, because the URL callback selects the engine using the parser created
            // above.
            URL = url;
            return true;
        }

        #region Properties

        /// <summary>
        /// Gets or sets the URL to play, when changed the new media is loaded and starts to play.
        /// </summary>
        public string URL
        {
            get { return (string)GetValue(PlaybackEngineContainer.URLProperty); }
            private set { SetValue(PlaybackEngineContainer.URLProperty, value); }
        }
        
        /// <summary>
        /// Gets or sets the image orientation.
        /// </summary>
        /// <value>The image orientation.</value>
        public int ImageOrientation
        {
            get { return (int)GetValue(PlaybackEngineContainer.ImageOrientationProperty); }
            private set { SetValue(PlaybackEngineContainer.ImageOrientationProperty, value); }
        }

        /// <summary>
        /// Gets or sets the volume, values from 0 to 100.
        /// </summary>
        public uint Volume 
        {
            get { return (uint)GetValue(PlaybackEngineContainer.VolumeProperty); }
            set { SetValue(PlaybackEngineContainer.VolumeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the wheter the media is playing muted.
        /// </summary>
        public bool Mute
        {
            get { return (bool)GetValue(PlaybackEngineContainer.MuteProperty); }
            set { SetValue(PlaybackEngineContainer.MuteProperty, value); }
        }

        /// <summary>
        /// Gets the current position.
        /// </summary>
        public uint Position
        {
            // These getters forward to whichever engine is current, which changes only when a new
            // URL is accepted.
            get { return m_currentPlayer.PlayerPosition;}
        }

        /// <summary>
        /// Gets a value indicating whether this instance is playing.
        /// </summary>
        public bool IsPlaying
        {
            get { return m_currentPlayer.PlayerIsPlaying;}
        }

        /// <summary>
        /// Gets a value indicating whether this instance can pause.
        /// </summary>
        public bool CanPause
        {
            get { return m_currentPlayer.PlayerCanPause;}
        }

        /// <summary>
        /// Gets a value indicating whether this instance is paused.
        /// </summary>
        public bool IsPaused
        {
            get { return m_currentPlayer.PlayerIsPaused; }
        }

        /// <summary>
        /// Gets the duration.
        /// </summary>
        public uint Duration
        {
            get { return m_currentPlayer.PlayerDuration;}
        }

        /// <summary>
        /// Gets a value indicating whether this instance has video.
        /// </summary>
        public bool HasVideo
        {
            get { return m_currentPlayer.PlayerHasVideo; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has audio.
        /// </summary>
        public bool HasAudio
        {
            get { return m_currentPlayer.PlayerHasAudio; }
        }
        /// <summary>
        /// Sets the current player.
        /// </summary>
        private IPlayer CurrentPlayer
        {
            set
            {
                // Setting the same engine again does nothing. Switching shows the chosen engine's
                // surface and collapses the other.
                if (value != m_currentPlayer)
                {
                    if (value == wmp)
                    {
                        wmp.Visibility = Visibility.Visible;
                        qt.Visibility = Visibility.Collapsed;
                    }
                    else if (value == qt)
                    {
                        wmp.Visibility = Visibility.Collapsed;
                        qt.Visibility = Visibility.Visible;
                    }
                    m_currentPlayer = value;
                }
            }
        }
        #endregion // Properties

        #region PlaybackEngine
        /// <summary>
        /// Stops playback.
        /// </summary>
        /// <returns>True if playback has stopped</returns>
        public bool Stop()
        {
            WriteLogEntry((uint)LoggingLevels.eRdrLogModeController, (uint)LoggingLevels.eRdrLogLevelDetailed, "Playback engine STOP");
            // The QuickTime surface is hidden on stop; the WMP surface stays visible.
            if (m_currentPlayer == qt)
            {
                qt.Visibility = Visibility.Collapsed;
            }
            return m_currentPlayer.PlayerStop();
        }

        /// <summary>
        /// Request playback to start.
        /// </summary>
        /// <returns>True if playback initiaded, otherwise false</returns>
        public bool Play()
        {
            WriteLogEntry((uint)LoggingLevels.eRdrLogModeController, (uint)LoggingLevels.eRdrLogLevelDetailed, "Playback engine PLAY");
            return m_currentPlayer.PlayerPlay();
        }
        
        /// <summary>
        /// Requests playback to pause.
        /// </summary>
        /// <returns>True if pause was requested, otherwise false</returns>
        public bool Pause()
        {
            WriteLogEntry((uint)LoggingLevels.eRdrLogModeController, (uint)LoggingLevels.eRdrLogLevelDetailed, "Playback engine PAUSE");
            return m_currentPlayer.PlayerPause();
        }

        /// <summary>
        /// Seeks to the the given position.
        /// </summary>
        /// <param name="positionMS">The position in milliseconds.</param>
        /// <returns>True if seek succeeded, otherwise false</returns>
        public bool Seek(uint positionMS)
        {
            WriteLogEntry((uint)LoggingLevels.eRdrLogModeController, (uint)LoggingLevels.eRdrLogLevelDetailed, "Playback engine SEEK: " + positionMS);
            return m_currentPlayer.PlayerSeek(positionMS);
        }
        #endregion // PlaybackEngine

        #region PrivateProperties

        /// <summary>
        /// Handler for setting a new URL to the playback engine, player is selected and sets the player URL.
        /// </summary>
        /// <param name="newURL">The new URL.</param>
        private void UrlChanged(string newURL)
        {
            // Both engines are cleared before the new one is chosen, so the previous media does
            // not keep playing on the engine that is not selected.
            wmp.URL = null;
            qt.URL = null;
            thumbnail.Source = null;

            // A null or empty URL stops at the cleared state and does not raise EngineFailed.
            if (string.IsNullOrEmpty(newURL))
            {
                thumbnail.Source = null;
                return;
            }

            WriteLogEntry((uint)LoggingLevels.eRdrLogModeController, (uint)LoggingLevels.eRdrLogLevelDetailed, "Playback engine got URL: " + newURL);
            IPlayer newPlayer = GetPlayerForURL(newURL);
            if (newPlayer != null)
            {
                WriteLogEntry((uint)LoggingLevels.eRdrLogModeController, (uint)LoggingLevels.eRdrLogLevelDetailed, "Playback engine selected: " + ((newPlayer == wmp) ? "WMP" : (newPlayer == qt) ? "QT" : "OTHER"));
                CurrentPlayer = newPlayer;
                m_currentPlayer.URL = newURL;
            }
            else if (!forcingQTPlayer)
            {
                // Raised with a null sender and null arguments when neither engine accepts the
                // URL.
                player_EngineFailed(null, null);
            }
        }

        /// <summary>
        /// Gets the player for URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns></returns>
        private IPlayer GetPlayerForURL(string url)
        {
            IPlayer player = null;

            //
            // Workaround for Windows 7: QuickTime takes some time to initialize, therefore we have to force s
            // initialization first before estimating which component can play the new media.
            //
            if (!qt.IsQTInitialized())
            {
                CurrentPlayer = qt;
                qt.InitializeQTPlayer();
                CurrentPlayer = wmp;
            }

            String mime = "";
            if (m_metadataParser != null)
            {
                mime = m_metadataParser.GetMimeTypeForURL(url);
            }

            // The content type from the metadata decides first, and WMP is preferred over
            // QuickTime. The file extension is tried only if neither engine claims the content
            // type.
            if (!string.IsNullOrEmpty(mime))
            {
                if (!forcingQTPlayer && wmp.PlaysMimeType(mime))
                {
                    player = wmp;
                }
                else if (qt.PlaysMimeType(mime))
                {
                    player = qt;
                }
            }
            //
            // If the player has not yet been choosen try to find it by its supported file extension
            //
            if (player == null)
            {
                if (!forcingQTPlayer && wmp.PlaysFile(url))
                {
                    player = wmp;
                }
                else if (qt.PlaysFile(url))
                {
                    player = qt;
                }
            }

            return player;
        }

        /// <summary>
        /// Defines the action that should be performed when the URL is set.
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void urlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PlaybackEngineContainer container = (PlaybackEngineContainer)d;
            container.UrlChanged(e.NewValue as string);
        }

        /// <summary>
        /// Defines the action that should be performed when the volume is set.
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void volumeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PlaybackEngineContainer container = (PlaybackEngineContainer)d;
            // Only the current engine gets the new value. The other engine receives it through
            // player_MediaStarted when it next starts.
            container.m_currentPlayer.PlayerVolume = (uint)e.NewValue;
        }

        /// <summary>
        /// Defines the action that should be performed when the mute is set.
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void muteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PlaybackEngineContainer container = (PlaybackEngineContainer)d;
            container.m_currentPlayer.PlayerMute = (bool)e.NewValue;
        }

        /// <summary>
        /// Handler for media started event, raises the public event "MediaStarted".
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void player_MediaStarted(object sender, EventArgs e)
        {
            WriteLogEntry((uint)LoggingLevels.eRdrLogModeController, (uint)LoggingLevels.eRdrLogLevelDetailed, "Media playback started");
            if (MediaStarted != null)
                MediaStarted(this, e);

            // Each time media starts, the stored volume and mute are pushed again, because the
            // engine may have changed since they were set.
            m_currentPlayer.PlayerVolume = Volume;
            m_currentPlayer.PlayerMute = Mute;

            // QuickTime's surface is shown only for video. Audio instead shows the metadata
            // thumbnail when one is present.
            if (m_currentPlayer.PlayerHasVideo)
            {
                if (m_currentPlayer == qt)
                {
                    qt.Visibility = Visibility.Visible;
                }
                thumbnail.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (m_currentPlayer == qt)
                {
                    qt.Visibility = Visibility.Collapsed;
                }
                if (m_metadataParser != null)
                {
                    String src = m_metadataParser.CurrentThumbnailURI;
                    // A thumbnail string that is empty or not an absolute URI shows no thumbnail.
                    Uri srcUri;
                    if (Uri.TryCreate(src, UriKind.Absolute, out srcUri))
                    {
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = srcUri;
                        bmp.EndInit();

                        thumbnail.Visibility = Visibility.Visible;
                        thumbnail.Source = bmp;
                    }
                }
            }
        }

        /// <summary>
        /// Handler for media finished event, raises the public event "MediaFinished".
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void player_MediaFinished(object sender, EventArgs e)
        {
            WriteLogEntry((uint)LoggingLevels.eRdrLogModeController, (uint)LoggingLevels.eRdrLogLevelDetailed, String.Format("Playback engine media finished: {0}", (e is RoutedEventArgs) ? (e as RoutedEventArgs).RoutedEvent.ToString() : "Unknown Event"));
            // ignore finish event for media with video but without audio
            if (m_currentPlayer.PlayerHasVideo && !m_currentPlayer.PlayerHasAudio)
            {
                return; 
            }
            if (MediaFinished != null)
                MediaFinished(this, e);
 
            if (m_currentPlayer == qt)
            {
                qt.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Handler for engine failed event, raises the public event "EngineFailed".
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void player_EngineFailed(object sender, EventArgs e)
        {
            WriteLogEntry((uint)LoggingLevels.eRdrLogModeController, (uint)LoggingLevels.eRdrLogLevelDetailed, String.Format("Playback engine failed: {0}", (e is ExceptionRoutedEventArgs) ? (e as ExceptionRoutedEventArgs).ErrorException.ToString() : "Unknown Event"));
            // The QuickTime surface is hidden only when EngineFailed has a subscriber.
            if (EngineFailed != null)
            {
                EngineFailed(this, e);

                if (m_currentPlayer == qt)
                {
                    qt.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Player buffering started handler
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void player_BufferingStarted(object sender, EventArgs e)
        {
            WriteLogEntry((uint)LoggingLevels.eRdrLogModeController, (uint)LoggingLevels.eRdrLogLevelDetailed, String.Format("Playback engine buffering started", new Object[] { }));
        }

        /// <summary>
        /// Player buffering ended handler
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void player_BufferingEnded(object sender, EventArgs e)
        {
            WriteLogEntry((uint)LoggingLevels.eRdrLogModeController, (uint)LoggingLevels.eRdrLogLevelDetailed, String.Format("Playback engine buffering ended", new Object[] { }));
        }

        /// <summary>
        /// Both conditional attributes remove every call to this method, including the argument
        /// evaluation, unless LOCALRENDERER or CONTROLPOINT is defined.
        /// </summary>
        [Conditional("LOCALRENDERER")]
        [Conditional("CONTROLPOINT")]
        private void WriteLogEntry(UInt32 requiredFlag, UInt32 messageLevel, String strMessage)
        {
            PVLocalRendererM.WriteLogEntry(requiredFlag, messageLevel, strMessage);
        }
        #endregion // PrivateProperties

    }
}
