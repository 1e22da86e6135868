using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using PVControlPointManagedLibrary;
using PVNMCUtilManagedLibrary;

namespace Ralviza.Controls
{
    /// <summary>
    /// Interaction logic for PlaybackEngineContainer.xaml
    /// </summary>
    public partial class PlaybackEngineContainer : UserControl
    {
        //
        // Events
        //
        public event EventHandler MediaStarted;
        public event EventHandler MediaFinished;
        public event EventHandler EngineFailed;

        //
        // Dependency properties
        //
        public static readonly DependencyProperty URLProperty =
            DependencyProperty.Register("URL", typeof(string), typeof(PlaybackEngineContainer),
            new PropertyMetadata(new PropertyChangedCallback(urlChanged)));

        public static readonly DependencyProperty VolumeProperty =
            DependencyProperty.Register("Volume", typeof(uint), typeof(PlaybackEngineContainer),
            new PropertyMetadata(new PropertyChangedCallback(volumeChanged)));

        public static readonly DependencyProperty MuteProperty =
            DependencyProperty.Register("Mute", typeof(bool), typeof(PlaybackEngineContainer),
            new PropertyMetadata(new PropertyChangedCallback(muteChanged)));

        public static readonly DependencyProperty ImageOrientationProperty =
            DependencyProperty.Register("ImageOrientation", typeof(Int32), typeof(PlaybackEngineContainer));

        //
        // Private members
        //
        private IPlayer m_currentPlayer;
        private String m_metadata;
        private PVMetadataParserM m_metadataParser;
        private bool forcingQTPlayer = false;
        private PVMediaItemM m_item;
        //
        // Constructor
        //
        public PlaybackEngineContainer()
        {
            InitializeComponent();

            this.wmp.MediaStarted += new EventHandler(player_MediaStarted);
            this.wmp.MediaFinished += new EventHandler(player_MediaFinished);
            this.wmp.EngineFailed += new EventHandler(player_EngineFailed);
            this.wmp.MediaBufferingStarted += new EventHandler(player_BufferingStarted);
            this.wmp.MediaBufferingEnded += new EventHandler(player_BufferingEnded);

            this.qt.MediaStarted += new EventHandler(player_MediaStarted);
            this.qt.MediaFinished += new EventHandler(player_MediaFinished);
            this.qt.EngineFailed += new EventHandler(player_EngineFailed);

            this.CurrentPlayer = this.wmp;
            this.Volume = wmp.PlayerVolume;
        }

        public bool SetMedia(PVMediaItemM item)
        {
            m_metadata = null;
            m_metadataParser = null;
            m_item = item;
            URL = (item == null) ? null : item.ItemURI;
            ImageOrientation = (item == null) ? 0 : item.ImageOrientation;
            return true;
        }

        public bool SetMedia(String url, String metadata)
        {
#if LOCALRENDERER
            this.WriteLogEntry(2u, 1u, "New media set in local renderer:\n\tURL = " + url + "\n\tmetadata = " + metadata);
#endif
            m_metadata = metadata;
            m_metadataParser = new PVMetadataParserM(m_metadata);
            m_item = null;
            if (m_metadataParser != null && m_metadata != null) ImageOrientation = m_metadataParser.CurrentImageOrientation;
            URL = url;
            return true;
        }

        public String URL
        {
            get { return (String)GetValue(URLProperty); }
            private set { SetValue(URLProperty, value); }
        }

        public Int32 ImageOrientation
        {
            get { return (Int32)GetValue(ImageOrientationProperty); }
            private set { SetValue(ImageOrientationProperty, value); }
        }

        public bool CanPlayItem(PVMediaItemM item)
        {
            return (item != null && GetPlayerForURL(item.ItemURI, item) != null);
        }

        public uint Volume
        {
            get { return (uint)GetValue(VolumeProperty); }
            set
            {
                SetValue(VolumeProperty, value);
            }
        }

        public bool Mute
        {
            get { return (bool)GetValue(MuteProperty); }
            set
            {
                SetValue(MuteProperty, value);
            }
        }

        public uint Position
        {
            get { return m_currentPlayer.PlayerPosition; }
        }

        public bool IsPlaying
        {
            get { return m_currentPlayer.PlayerIsPlaying; }
        }

        public bool IsPaused
        {
            get { return m_currentPlayer.PlayerIsPaused; }
        }

        public bool CanPause
        {
            get { return m_currentPlayer.PlayerCanPause; }
        }

        public uint Duration
        {
            get { return m_currentPlayer.PlayerDuration; }
        }

        public bool HasVideo
        {
            get { return m_currentPlayer.PlayerHasVideo; }
        }

        public bool HasAudio
        {
            get { return m_currentPlayer.PlayerHasAudio; }
        }

        private IPlayer CurrentPlayer
        {
            set
            {
                if (value != m_currentPlayer)
                {
                    if (value == this.wmp)
                    {
                        this.wmp.Visibility = Visibility.Visible;
                        this.qt.Visibility = Visibility.Hidden;
                    }
                    else if (value == this.qt)
                    {
                        this.wmp.Visibility = Visibility.Hidden;
                        this.qt.Visibility = Visibility.Visible;
                    }

                    m_currentPlayer = value;
                }
            }
        }

        public bool Stop()
        {
#if LOCALRENDERER
            WriteLogEntry(2u, 1u, "Playback engine STOP");
#endif
            if (this.qt == m_currentPlayer)
            {
                this.qt.Visibility = Visibility.Hidden;
            }
            return m_currentPlayer.PlayerStop();
        }

        public bool Play()
        {
#if LOCALRENDERER
            WriteLogEntry(2u, 1u, "Playback engine PLAY");
#endif
            return m_currentPlayer.PlayerPlay();
        }

        public bool Pause()
        {
#if LOCALRENDERER
            WriteLogEntry(2u, 1u, "Playback engine PAUSE");
#endif
            return m_currentPlayer.PlayerPause();
        }

        public bool Seek(uint positionMS)
        {
#if LOCALRENDERER
            WriteLogEntry(2u, 1u, "Playback engine SEEK: " + positionMS);
#endif
            return m_currentPlayer.PlayerSeek(positionMS);
        }


        //
        // Static handlers for dependency properties
        //
        private static void urlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PlaybackEngineContainer).UrlChanged((string)e.NewValue);
        }

        private static void volumeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PlaybackEngineContainer).m_currentPlayer.PlayerVolume = (uint)e.NewValue;
        }

        private static void muteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PlaybackEngineContainer).m_currentPlayer.PlayerMute = (bool)e.NewValue;
        }


        //
        // Player event handlers
        //
        private void player_MediaStarted(object sender, EventArgs e)
        {
#if LOCALRENDERER
            WriteLogEntry(2u, 1u, "Media playback started");
#endif
            if (MediaStarted != null)
            {
                MediaStarted(this, e);
            }

            this.m_currentPlayer.PlayerVolume = Volume;    // Assure the current player uses the current volume
            this.m_currentPlayer.PlayerMute = Mute;

            if (m_currentPlayer.PlayerHasVideo)
            {
                if (qt == m_currentPlayer)
                {
                    this.qt.Visibility = Visibility.Visible;
                }
                thumbnail.Visibility = Visibility.Hidden;
            }
            else
            {
                // Hide the QT player so the background doesn't show while the thumbnail is.
                if (qt == m_currentPlayer)
                {
                    this.qt.Visibility = Visibility.Hidden;
                }

                if (this.m_metadataParser != null)
                {
                    String thumbnailURI = m_metadataParser.CurrentThumbnailURI;
                    Uri thumbnailUri;
                    if (Uri.TryCreate(thumbnailURI, UriKind.Absolute, out thumbnailUri))
                    {
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = thumbnailUri;
                        bmp.EndInit();

                        thumbnail.Visibility = Visibility.Visible;
                        thumbnail.Source = bmp;
                    }
                }
                else if (m_item != null)
                {
                    thumbnail.Source = m_item.Thumbnail;
                    thumbnail.Visibility = Visibility.Visible;
                }
            }
        }

        private void player_MediaFinished(object sender, EventArgs e)
        {
#if LOCALRENDERER
            WriteLogEntry(2u, 1u, String.Format("Playback engine media finished: {0}", (e is RoutedEventArgs) ? ((e as RoutedEventArgs).RoutedEvent.ToString()) : "Unknown Event"));
#endif
            if (!this.m_currentPlayer.PlayerHasVideo || this.m_currentPlayer.PlayerHasAudio)
            {
                if (MediaFinished != null)
                {
                    MediaFinished(this, e);
                }
            
                if (qt == m_currentPlayer)
                {
                    this.qt.Visibility = Visibility.Hidden;
                }
            }

        }

        private void player_EngineFailed(object sender, EventArgs e)
        {
#if LOCALRENDERER
            WriteLogEntry(2u, 1u, String.Format("Playback engine failed: {0}", (e is ExceptionRoutedEventArgs) ? ((e as ExceptionRoutedEventArgs).ErrorException.ToString()) : "Unknown Event"));
#endif
            if (EngineFailed != null)
            {
                EngineFailed(this, e);
                if (qt == m_currentPlayer)
                {
                    this.qt.Visibility = Visibility.Hidden;
                }
            }
        }

        private void player_BufferingStarted(object sender, EventArgs e)
        {
#if LOCALRENDERER
            WriteLogEntry(2u, 1u, String.Format("Playback engine buffering started"));
#endif
        }

        private void player_BufferingEnded(object sender, EventArgs e)
        {
#if LOCALRENDERER
            WriteLogEntry(2u, 1u, String.Format("Playback engine buffering ended"));
#endif
        }

        //
        // Log to console if in local renderer
        //
        [Conditional("LOCALRENDERER")]
        [Conditional("CONTROLPOINT")]
        private void WriteLogEntry(uint requiredFlag, uint messageLevel, String strMessage)
        {
            PVControlPointM.WriteLogEntry(requiredFlag, messageLevel, strMessage);
        }

        #region Media Player Stuff

        private void UrlChanged(String newURL)
        {
            // Stop anything that's currently playing and
            // get rid of the thumbnail.
            wmp.URL = null;
            qt.URL = null;
            this.thumbnail.Source = null;

            if (String.IsNullOrEmpty(newURL))
            {
                this.thumbnail.Source = null;
                return;
            }

#if LOCALRENDERER
            WriteLogEntry(2u, 1u, "Playback engine got URL: " + newURL);
#endif
            IPlayer newPlayer = GetPlayerForURL(newURL, m_item);
            if (newPlayer != null)
            {
#if LOCALRENDERER
                WriteLogEntry(2u, 1u, "Playback engine selected: " + ((newPlayer == this.wmp) ? "WMP" : ((newPlayer == this.qt) ? "QT" : "OTHER")));
#endif
                this.CurrentPlayer = newPlayer;
                m_currentPlayer.URL = newURL;
            }
            else
            {
                if (forcingQTPlayer)
                {
                    return;
                }

                player_EngineFailed(null, null);
            }
        }

        private IPlayer GetPlayerForURL(String url, PVMediaItemM item)
        {
            IPlayer result = null;

            if (!qt.IsQTInitialized())
            {
                this.CurrentPlayer = qt;
                qt.InitializeQTPlayer();
                this.CurrentPlayer = wmp;
            }

            // Use the MIME type first, so QT is only picked
            // when it is really needed.
            String mimetype = "";
            if (item == null && this.m_metadataParser != null)
            {
                mimetype = m_metadataParser.GetMimeTypeForURL(url);
            }
            else if (item != null)
            {
                mimetype = item.MimeType;
            }

            if (!String.IsNullOrEmpty(mimetype))
            {
                //
                // Use the Windows mediaplayer if we can
                //
                if (!forcingQTPlayer && wmp.PlaysMimeType(mimetype))
                {
                    result = wmp;
                }
                else if (qt.PlaysMimeType(mimetype))
                {
                    result = qt;
                }
            }

            // No player found by MIME type, so try with the URL itself.
            if (result == null)
            {
                if (!forcingQTPlayer && wmp.PlaysFile(url))
                {
                    result = wmp;
                }
                else if (qt.PlaysFile(url))
                {
                    result = qt;
                }
            }

            return result;
        }
        #endregion

    }
}
