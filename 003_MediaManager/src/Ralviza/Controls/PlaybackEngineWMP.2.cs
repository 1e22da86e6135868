using System;
using System.Windows.Controls;
using Ralviza.Controls;
using System.Windows;
using Microsoft.Win32;
using System.IO;

namespace Ralviza.Controls
{
    public class PlaybackEngineWMP : MediaElement, IPlayer
    {
        private bool m_isPaused;
        private bool m_mediaIsStarted;
        /// <summary>
        /// Gates the AAC, M4A, MOV, 3GP and MP4 types below; it is true only when the installed
        /// player's major version is 12 or more.
        /// </summary>
        private bool m_hasAACandMOVSupport;

        public event EventHandler MediaStarted;
        public event EventHandler MediaFinished;
        public event EventHandler EngineFailed;
        public event EventHandler MediaBufferingStarted;
        public event EventHandler MediaBufferingEnded;

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // Manual keeps a new Source from starting on its own; playback starts only through
            // PlayerPlay.
            LoadedBehavior = MediaState.Manual;
            MediaEnded += PlaybackEngineWMP_MediaEnded;
            MediaOpened += PlaybackEngineWMP_MediaOpened;
            MediaFailed += PlaybackEngineWMP_MediaFailed;
            BufferingStarted += PlaybackEngineWMP_BufferingStarted;
            BufferingEnded += PlaybackEngineWMP_BufferingEnded;

            try
            {
                RegistryKey reg_key = Registry.LocalMachine;

                RegistryKey wmp = reg_key.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\{22d6f312-b0f6-11d0-94ab-0080c74c7e95}");

                String version = (string)wmp.GetValue("Version");

                // Only the first two characters are parsed: "12,0,7601,..." gives 12. A
                // single-digit major such as "9,0,..." gives "9,", which Convert rejects, and the
                // flag stays false. A missing key leaves wmp null; that exception is caught too.
                version = version.Substring(0, 2);
                Int32 ver = Convert.ToInt32(version);

                if (ver >= 12)
                {
                    m_hasAACandMOVSupport = true;
                }
            }
            catch (Exception)
            {
                // Do nothing
            }


        }

        // IPlayer
        public String URL
        {
            get
            {
                // Requires a Source; with none set, this throws.
                return Source.ToString();
            }
            set
            {
                Stop(); // stop the currently playing music...

                // PlayerIsPlaying stays false from here until MediaOpened fires for the new
                // source.
                m_mediaIsStarted = false;

                if (string.IsNullOrEmpty(value) == true)
                {
                    Source = null;

                    (Parent as UIElement).InvalidateVisual();

                    return;
                }

                // The string must be an absolute URI; a relative one throws here.
                Source = new Uri(value);
                // Don't Play, as then the UPnP player things we are playing and asks for the seek speed
                // However, we need to trigger the Buffering Start event to tell the renderer that we are
                // Opening the URL


            }
        }

        public UInt32 PlayerVolume
        {
            get
            {
                // Volume runs 0 to 1 and is exposed as a percentage, truncated: 0.333 reads as 33.
                return (uint)(Volume * 100);
            }
            set
            {
                Volume = (((double)value) / 100);
            }
        }

        // IPlayer
        public bool PlayerMute
        {
            get
            {
                return IsMuted;
            }
            set
            {
                IsMuted = value;
            }
        }

        public UInt32 PlayerPosition
        {
            get
            {
                return (UInt32)Position.TotalMilliseconds;
            }
            set
            {
                TimeSpan new_pos = new TimeSpan(0, 0, 0, 0, (int)value);
                Position = new_pos;
            }
        }

        public bool PlayerIsPlaying
        {
            get
            {
                return m_mediaIsStarted == true && m_isPaused == false;
            }
        }

        public bool PlayerCanPause
        {
            get
            {
                return CanPause;
            }
        }

        public bool PlayerIsPaused
        {
            get
            {
                return m_isPaused;
            }
        }

        public UInt32 PlayerDuration
        {
            get
            {
                UInt32 mseconds = 0;

                try
                {
                    Duration duration = NaturalDuration;

                    // Before media opens, or for media with no known length, this returns 0.
                    if (NaturalDuration.HasTimeSpan)
                    {
                        mseconds = (UInt32)NaturalDuration.TimeSpan.TotalMilliseconds;
                    }
                }
                catch (Exception)
                {
                    // Nothing to do, will leave the value as 0 in this case
                }

                return mseconds;
            }
        }

        public bool PlayerHasVideo
        {
            get
            {
                return HasVideo;
            }
        }

        public bool PlayerHasAudio
        {
            get
            {
                return HasAudio;
            }
        }

        // IPlayer
        public bool PlaysMimeType(String mimeType)
        {
            // Convert to lowercase, to address a whole bunch of conformance errors
            mimeType = mimeType.ToLower();

            // The match is exact after lowercasing, with no trimming or parameters, so
            // "audio/mpeg; x=1" is rejected.
            if (
                mimeType.CompareTo("image/jpeg") != 0 &&
                mimeType.CompareTo("image/bmp") != 0 &&
                mimeType.CompareTo("image/gif") != 0 &&
                mimeType.CompareTo("image/png") != 0 &&
                mimeType.CompareTo("image/tiff") != 0 &&
                mimeType.CompareTo("audio/mpeg") != 0 &&
                mimeType.CompareTo("audio/x-ms-wma") != 0 &&
                mimeType.CompareTo("audio/x-wav") != 0 &&
                !(mimeType.CompareTo("audio/mp4") == 0 && m_hasAACandMOVSupport == true) &&
                !(mimeType.CompareTo("audio/x-m4a") == 0 && m_hasAACandMOVSupport == true) &&
                !(mimeType.CompareTo("audio/x-aac") == 0 && m_hasAACandMOVSupport == true) &&
                !(mimeType.CompareTo("video/quicktime") == 0 && m_hasAACandMOVSupport == true) &&
                !(mimeType.CompareTo("video/3gpp") == 0 && m_hasAACandMOVSupport == true) &&
                mimeType.CompareTo("video/x-msvideo") != 0 &&
                mimeType.CompareTo("video/x-ms-wmv") != 0 &&
                mimeType.CompareTo("video/mpeg") != 0 &&
                !(mimeType.CompareTo("video/mp4") == 0 && m_hasAACandMOVSupport == true) &&
                mimeType.CompareTo("video/x-ms-asf") != 0 &&
                mimeType.CompareTo("video/x-m4v") != 0 &&
                mimeType.CompareTo("video/m4v") != 0
            )
            {   // MIME not supported
                return (false);
            }
            else
            {   // MIME supported
                return (true);
            }
        }

        // IPlayer
        public bool PlaysFile(String strFilename)
        {

            String ext = Path.GetExtension(strFilename).ToLower();
            int test;

            test = ext.IndexOf("?");
            if (test > 0) // remote detected
            {
                ext = ext.Remove(test);
            }

            // Convert to lowercase, to address a whole bunch of conformance errors
            ext = ext.ToLower();

            if (!(
                    ext.CompareTo(".jpg") == 0 ||
                    ext.CompareTo(".jpeg") == 0 ||
                    ext.CompareTo(".bmp") == 0 ||
                    ext.CompareTo(".gif") == 0 ||
                    ext.CompareTo(".png") == 0 ||
                    ext.CompareTo(".tif") == 0 ||
                    ext.CompareTo(".tiff") == 0 ||
                    ext.CompareTo(".avi") == 0 ||
                    ext.CompareTo(".asf") == 0 ||
                    ext.CompareTo(".mpeg") == 0 ||
                    ext.CompareTo(".wmv") == 0 ||
                    ext.CompareTo(".mpg") == 0 ||
                    ext.CompareTo(".m1v") == 0 ||
                    ext.CompareTo(".divx") == 0 ||
                    ext.CompareTo(".wma") == 0 ||
                    ext.CompareTo(".mp3") == 0 ||
                    (ext.CompareTo(".m4a") == 0 && m_hasAACandMOVSupport == true) ||
                    (ext.CompareTo(".aac") == 0 && m_hasAACandMOVSupport == true) ||
                    (ext.CompareTo(".mov") == 0 && m_hasAACandMOVSupport == true) ||
                    (ext.CompareTo(".3gp") == 0 && m_hasAACandMOVSupport == true) ||
                    ext.CompareTo(".wav") == 0
             ))
            {   // File type not supported
                return (false);
            }
            else
            {  // File type supported
                return (true);
            }
        }

        // IPlayer
        public bool PlayerStop()
        {
            // Stop also clears both flags, so the next source starts from the not-playing state.
            Stop();
            m_isPaused = false;
            m_mediaIsStarted = false;

            return true;
        }

        // IPlayer
        public bool PlayerPlay()
        {
            // This does not set the started flag; that comes from MediaOpened.
            Play();
            m_isPaused = false;

            return true;
        }

        // IPlayer
        public bool PlayerPause()
        {
            Pause();
            m_isPaused = true;

            return true;
        }

        // IPlayer
        public bool PlayerSeek(UInt32 positionMS)
        {
            TimeSpan new_time = new TimeSpan(0, 0, 0, 0, (int)positionMS);
            Position = new_time;

            return true;
        }

        void PlaybackEngineWMP_MediaOpened(Object sender, RoutedEventArgs e)
        {
            bool hasVideo = HasVideo;

            if (MediaStarted != null)
            {
                m_mediaIsStarted = true;

                MediaStarted(this, e);
            }
        }

        void PlaybackEngineWMP_MediaEnded(Object sender, RoutedEventArgs e)
        {
            if (MediaFinished != null)
            {
                // Handlers run before the flags are reset, so during MediaFinished the player
                // still reports its old state.
                MediaFinished(this, e);

                m_mediaIsStarted = false;
                m_isPaused = false;
            }
        }

        void PlaybackEngineWMP_MediaFailed(Object sender, ExceptionRoutedEventArgs e)
        {
            if (EngineFailed != null)
            {
                // As with MediaFinished, handlers see the state from before the failure.
                EngineFailed(this, e);

                m_mediaIsStarted = false;
                m_isPaused = false;
            }
        }

        void PlaybackEngineWMP_BufferingStarted(Object sender, RoutedEventArgs e)
        {
            if (MediaBufferingStarted != null)
            {
                MediaBufferingStarted(this, e);
            }
        }

        void PlaybackEngineWMP_BufferingEnded(Object sender, RoutedEventArgs e)
        {
            if (MediaBufferingEnded != null)
            {
                MediaBufferingEnded(this, e);
            }
        }

    }
}
