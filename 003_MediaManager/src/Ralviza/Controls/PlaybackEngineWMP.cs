/*
 * Adapts the WPF MediaElement to the IPlayer interface. It turns the element's open, end, failure
 * and buffering events into IPlayer events, converts volume, position and duration to integer
 * percent and milliseconds, and answers whether a MIME type or file extension can be played.
 * Playback state lives in four flags: paused, started, opened and error. MediaOpened and
 * PlayerPlay set started; PlayerStop, MediaEnded and MediaFailed can clear it; setting URL resets
 * it for a new source. Some formats depend on a player version read from the registry once at
 * initialization.
 */
using Ralviza.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace Ralviza.Controls
{

    public class PlaybackEngineWMP : MediaElement, IPlayer
    {
        public event EventHandler MediaStarted;
        public event EventHandler MediaFinished;
        public event EventHandler EngineFailed;
        public event EventHandler MediaBufferingStarted;
        public event EventHandler MediaBufferingEnded;

        protected override void OnInitialized(EventArgs e)
        {
            //initialize member variables
            base.OnInitialized(e);
            // Manual mode is what lets Play, Pause and Stop be called from code; in the other
            // modes the element throws on those calls.
            LoadedBehavior = MediaState.Manual;
            MediaEnded += new RoutedEventHandler(PlaybackEngineWMP_MediaEnded);
            MediaOpened += new RoutedEventHandler(PlaybackEngineWMP_MediaOpened);
            MediaFailed += new EventHandler<ExceptionRoutedEventArgs>(PlaybackEngineWMP_MediaFailed);
            BufferingStarted +=new RoutedEventHandler(PlaybackEngineWMP_BufferingStarted);
            BufferingEnded +=new RoutedEventHandler(PlaybackEngineWMP_BufferingEnded);

            try
            {
                // check WMP version. If version 12, AAC files are supported
                //
                string version;
                RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine;
                registryKey = registryKey.OpenSubKey( "SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\{22d6f312-b0f6-11d0-94ab-0080c74c7e95}");
                version = (string)registryKey.GetValue("Version");
                // The first two characters are taken as the major version. For example,
                // "12,0,7600,16385" gives 12 and enables the extra formats. A missing key or
                // value, or a one-digit major such as "9,00,…", throws and is swallowed, which
                // leaves the formats off.
                version = version.Substring(0, 2);
                int nVersion = Convert.ToInt32(version);
                if (12 <= nVersion)
                {
                    m_hasAACandMOVSupport = true;
                }
            }
            catch (Exception)
            {
            }
        }

        public string URL
        {
            get
            {
                return (this.Source != null) ? this.Source.ToString() : null;
            }
            // Stops and resets started and opened so the previous source's state can't carry over;
            // MediaOpened sets them again once the new source loads.
            set
            {
                //Make sure we aren't playing anything
                Stop();
                m_mediaIsStarted = false;
                m_mediaIsOpened = false;

                if (String.IsNullOrEmpty(value))
                {
                    // Asks the parent, which must be a UIElement, to redraw; the error flag is
                    // left as it was.
                    this.Source = null;
                    ((UIElement)this.Parent).InvalidateVisual();
                }
                else
                {
                    // Only a non-empty URL clears a previous failure. The one-argument Uri
                    // constructor needs an absolute URI or a rooted file path and throws
                    // otherwise.
                    m_errorEncountered = false;
                    this.Source = new Uri(value);
                }
            }
        }

        public UInt32 PlayerVolume
        {
            get
            {
                // Volume runs from 0.0 to 1.0, and the fraction truncates: 0.5 gives 50 and 0.337
                // gives 33.
                return (UInt32)(this.Volume * 100);
            }
            set
            {
                // Dividing by 100.0 keeps the fraction, so 75 becomes 0.75.
                this.Volume = (value/100.0);
            }
        }

        public bool PlayerMute
        {
            get
            {
                return this.IsMuted;
            }
            set
            {
                this.IsMuted = value;
            }
        }

        public UInt32 PlayerPosition
        {
            get
            {
                // Position in whole milliseconds, truncated.
                return (System.UInt32)this.Position.TotalMilliseconds;
            }
            set
            {
                // Same millisecond conversion as PlayerSeek.
                TimeSpan newPosition = new TimeSpan(0, 0, 0, 0, (int)value);
                this.Position = newPosition;
            }
        }

        public bool PlayerIsPlaying
        {
            get
            {
                // True only from a start until a pause, stop, end or failure; a paused player
                // reports false.
                return (this.m_mediaIsStarted && !this.m_isPaused);
            }
        }

        public bool PlayerCanPause
        {
            get { return this.CanPause; }
        }

        public bool PlayerIsPaused
        {
            get  { return m_isPaused;   }
        }

        public UInt32 PlayerDuration
        {
            get
            {
                // Stays 0 while the duration is unknown, as before the media opens, or when
                // reading it throws.
                UInt32 duration = 0;
                try
                {
                    if (this.NaturalDuration.HasTimeSpan)
                    {
                        duration = (UInt32)this.NaturalDuration.TimeSpan.TotalMilliseconds;
                    }
                }
                catch (Exception)
                {
                }
                return duration;
            }
        }
        
        public bool PlayerHasVideo
        {
            get { return this.HasVideo; }
        }

        public bool PlayerHasAudio
        {
            get { return this.HasAudio; }
        }
        
        /*Helper functions that determine if this player can play media */
        public bool PlaysMimeType(string mimeType)
        {
            // Matching is case-insensitive, and a null type throws here. Types joined with the
            // support flag answer false unless the registry check set it, while video/x-m4v and
            // video/m4v are accepted either way.
            mimeType = mimeType.ToLower();
            return ( mimeType == "image/jpeg"
                        || mimeType == "image/bmp"
                        || mimeType == "image/gif"
                        || mimeType == "image/png"
                        || mimeType == "image/tiff"
                        || mimeType == "audio/mpeg"
                        || mimeType == "audio/x-ms-wma"
                        || mimeType == "audio/x-wav"
                        || (mimeType == "audio/mp4" && m_hasAACandMOVSupport)
                        || (mimeType == "audio/x-m4a" && m_hasAACandMOVSupport)
                        || (mimeType == "audio/x-aac" && m_hasAACandMOVSupport)
                        || (mimeType == "video/quicktime" && m_hasAACandMOVSupport)
                        || (mimeType == "video/3gpp" && m_hasAACandMOVSupport)
                        || mimeType == "video/x-msvideo"
                        || mimeType == "video/x-ms-wmv"
                        || mimeType == "video/mpeg"
                        || (mimeType == "video/mp4" && m_hasAACandMOVSupport)
                        || mimeType == "video/x-ms-asf"
                        || mimeType == "video/x-m4v"
                        || (mimeType == "video/m4v" ));
        }
        
        public bool PlaysFile(string strFilename)
        {
            string extension = Path.GetExtension(strFilename).ToLower();

            // add parameters on purpose to distinguish between types of the requested item (PCTV use case)
            //
            int parIdx = extension.IndexOf(DUMMY_PARAMETER);
            // Path.GetExtension keeps everything after the last dot, so "clip.wmv?pctv" gives
            // ".wmv?pctv" and cutting at the first ? leaves ".wmv". The index can't be 0, because
            // an extension starts with a dot.
            if (parIdx > 0)
            {
                extension = extension.Remove(parIdx);
            }

            extension = extension.ToLower();
            return (extension == ".jpg"
                        || extension == ".jpeg"
                        || extension == ".bmp"
                        || extension == ".gif"
                        || extension == ".png"
                        || extension == ".tif"
                        || extension == ".tiff"
                        || extension == ".avi"
                        || extension == ".asf"
                        || extension == ".mpeg"
                        || extension == ".wmv"
                        || extension == ".mpg"
                        || extension == ".m1v"
                        || extension == ".divx"
                        || extension == ".wma"
                        || extension == ".mp3"
                        || (extension == ".m4a" && m_hasAACandMOVSupport)
                        || (extension == ".aac" && m_hasAACandMOVSupport)
                        || (extension == ".mov" && m_hasAACandMOVSupport)
                        || (extension == ".3gp" && m_hasAACandMOVSupport)
                        || extension == ".wav" );
        }

        //Player control functions
        public bool PlayerStop()
        {
            // Clears pause and start so PlayerIsPlaying is false. Opened is kept, so a later
            // PlayerPlay marks the same source started again.
            this.Stop();
            m_isPaused = false;
            m_mediaIsStarted = false;
            return true;
        }

        public bool PlayerPlay()
        {
            // Clears the paused flag for resuming. MediaOpened sets the started flag, but it is not
            // raised again when a source that has opened is played after a stop, so the flag is set
            // here then.
            this.Play();
            m_isPaused = false;
            if (m_mediaIsOpened && !m_errorEncountered)
            {
                m_mediaIsStarted = true;
            }
            return true;
        }

        public bool PlayerPause()
        {
            this.Pause();
            // Set even when CanPause is false, so PlayerIsPaused reflects the request rather than
            // the element.
            m_isPaused = true;
            return true;
        }


        public bool PlayerSeek(UInt32 positionMS)
        {
            // Same millisecond conversion as the PlayerPosition setter.
            TimeSpan newPosition = new TimeSpan(0, 0, 0, 0, (int)positionMS);
            this.Position = newPosition;
            return true;
        }

        void PlaybackEngineWMP_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (true == m_errorEncountered) return; //just in case this fires after the error event... don't want to say we started playing.
            // The flags are set only when a MediaStarted handler is attached. Without one, opened
            // stays false and PlayerPlay can't mark the source started.
            if (this.MediaStarted != null)
            {
                m_mediaIsStarted = true;
                m_mediaIsOpened = true;
                this.MediaStarted(this, e);
            }
        }

        void PlaybackEngineWMP_MediaEnded(object sender, RoutedEventArgs e)
        {
            // The flags are reset only when a handler is attached and only after it returns, so a
            // handler that calls PlayerPlay ends with started false again.
            if (this.MediaFinished != null)
            {
                this.MediaFinished(this, e);
                m_mediaIsStarted = false;
                m_isPaused = false;
            }
        }

        void PlaybackEngineWMP_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Set before the subscriber check and whatever the subscribers do. It suppresses a
            // later MediaOpened and stops PlayerPlay from marking started until URL is set to a
            // non-empty value.
            m_errorEncountered = true;
            if (this.EngineFailed != null)
            {
                this.EngineFailed(this, e);
                m_mediaIsStarted = false;
                m_isPaused = false;
            }
        }

        void PlaybackEngineWMP_BufferingStarted(object sender, RoutedEventArgs e)
        {
            // Forwarded only when a handler is attached; no flags change.
            if (this.MediaBufferingStarted != null)
            {
                this.MediaBufferingStarted(this, e);
            }
        }

        void PlaybackEngineWMP_BufferingEnded(object sender, RoutedEventArgs e)
        {
            if (this.MediaBufferingEnded != null)
            {
                this.MediaBufferingEnded(this, e);
            }
        }

        /// <summary>
        /// Set by PlayerPause; cleared by PlayerPlay, PlayerStop and, when handlers are attached,
        /// by end or failure.
        /// </summary>
        private bool m_isPaused;
        private bool m_mediaIsStarted;
        private bool m_mediaIsOpened;
        /// <summary>
        /// Marks where a parameter appended to an extension begins in PlaysFile.
        /// </summary>
        private const string DUMMY_PARAMETER = "?";
        /// <summary>
        /// Set once in OnInitialized; it gates the extra formats in PlaysMimeType and PlaysFile.
        /// </summary>
        private bool m_hasAACandMOVSupport;
        private bool m_errorEncountered;
    }
}
