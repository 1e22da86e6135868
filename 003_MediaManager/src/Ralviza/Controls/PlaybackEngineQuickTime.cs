/*
 * Hosts a QuickTime ActiveX control inside WPF and implements IPlayer on it. OnInitialized creates
 * the control and wires its QTEvent, StatusUpdate and Error events, and InitializeQTPlayer then
 * runs QuickTime's initialization, whose result sets the availability flag that PlaysMimeType and
 * PlaysFile check. Setting URL loads a movie and registers this object for rate, load, end and
 * size notifications. Rate changes and status updates drive the started and paused flags and raise
 * MediaStarted once per load, the end notification raises MediaFinished, and errors raise
 * EngineFailed. Times cross the interface in milliseconds and volume as 0 to 100.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;

using QTOControlLib;

namespace Ralviza.Controls
{
    /// <summary>
    /// WindowsFormsHost to host QuickTime control
    /// </summary>
    public class PlaybackEngineQuickTime : Forms.Integration.WindowsFormsHost, IPlayer
    {
        /// <summary>
        /// Created in OnInitialized, and dereferenced by nearly every member, so members other than
        /// the availability checks must not be used before initialization.
        /// </summary>
        private AxQTOControlLib.AxQTControl m_quicktime;
        bool m_isPaused = false;
        /// <summary>
        /// True once MediaStarted has been raised for the current movie; cleared by setting URL,
        /// PlayerStop and the movie ending, which re-arms MediaStarted.
        /// </summary>
        bool m_sentMovieStarted = false;

        /// <summary>
        /// Stays false until QuickTimeInitialize returns 0.
        /// </summary>
        bool m_isQuickTimeAvailable = false;
        /// <summary>
        /// Set at the start of InitializeQTPlayer whether or not initialization succeeds, so it
        /// records that initialization was attempted, not that it worked.
        /// </summary>
        bool m_isQTInitialized = false;

        public event EventHandler MediaStarted;
        public event EventHandler MediaFinished;
        public event EventHandler EngineFailed;
        public event EventHandler MediaBufferingStarted;
        public event EventHandler MediaBufferingEnded;

        /// <summary>
        /// Create and host the QuickTime Control
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            this.SizeChanged += new System.Windows.SizeChangedEventHandler(PlaybackEngineQuickTime_SizeChanged);

            m_quicktime = new AxQTOControlLib.AxQTControl();
            this.Child = m_quicktime;

            // If wiring the control's events throws, the availability flag stays false.
            try
            {
                m_quicktime.QTEvent += new AxQTOControlLib._IQTControlEvents_QTEventEventHandler(quicktime_QTEvent);
                m_quicktime.StatusUpdate += new AxQTOControlLib._IQTControlEvents_StatusUpdateEventHandler(m_quicktime_StatusUpdate);
                m_quicktime.Error += new AxQTOControlLib._IQTControlEvents_ErrorEventHandler(m_quicktime_Error);
            }
            catch (Exception)
            {
                m_isQuickTimeAvailable = false;
            }
        }

        #region Helpers

        public bool IsQTInitialized()
        {
            return m_isQTInitialized;
        }

        /// <summary>
        /// A return of 0 from QuickTimeInitialize marks QuickTime available; any other value or an
        /// exception leaves it unavailable. QuickTime's own controller bar is hidden only when
        /// initialization did not throw.
        /// </summary>
        public void InitializeQTPlayer()
        {
            m_isQTInitialized = true;

            try
            {
                int iResult = m_quicktime.QuickTimeInitialize();
                if (iResult == 0)
                {
                    m_isQuickTimeAvailable = true;
                }
                else
                {
                    m_isQuickTimeAvailable = false;
                }

                m_quicktime.MovieControllerVisible = false;
            }
            catch (Exception)
            {
                m_isQuickTimeAvailable = false;
            }
        }

        public bool IsQuickTimeAvailable
        {
            get
            {
                try
                {
                    return m_isQuickTimeAvailable;
                }
                catch (Exception)
                {
                    m_isQuickTimeAvailable = false;
                    return false;
                }
            }
        }

        #endregion
        #region IPlayer Members

        public string URL
        {
            get { return m_quicktime.URL; }
            // A null URL collapses the host and leaves the current movie alone. Any other value
            // resets the started flag, loads the movie, and registers listeners on that new movie.
            // Any exception is swallowed, so assigning URL does not throw.
            set
            {
                try
                {
                    if (value == null)
                    {
                        this.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        m_sentMovieStarted = false;

                        m_quicktime.URL = value;

                        //Register Event Listeners after URL has been set.
                        if (m_quicktime.Movie != null)
                        {
                            const int stateChangeEventClass = 1937006964; //'stat'

                            const int rateChangeEventID = 1918989413; //'rate'
                            // This object is passed as listener; the notifications are handled in
                            // quicktime_QTEvent, which matches on the same IDs.
                            m_quicktime.Movie.EventListeners.Add(
                            (QTOLibrary.QTEventClassesEnum)stateChangeEventClass, //type
                            (QTOLibrary.QTEventIDsEnum)rateChangeEventID, //id
                            this, Type.Missing);

                            const int loadStateChangeEventID = 1819238756; //'load'
                            m_quicktime.Movie.EventListeners.Add(
                            (QTOLibrary.QTEventClassesEnum)stateChangeEventClass, //type
                            (QTOLibrary.QTEventIDsEnum)loadStateChangeEventID, //id
                            this, Type.Missing);

                            const int movieEndedEventID = 1835363940; //'mend'
                            m_quicktime.Movie.EventListeners.Add(
                            (QTOLibrary.QTEventClassesEnum)stateChangeEventClass, //type
                            (QTOLibrary.QTEventIDsEnum)movieEndedEventID, //id
                            this, Type.Missing);

                            const int sizeChangeEventID = 1936292453; //'size'
                            m_quicktime.Movie.EventListeners.Add(
                            (QTOLibrary.QTEventClassesEnum)stateChangeEventClass, //type
                            (QTOLibrary.QTEventIDsEnum)sizeChangeEventID, //id
                            this, Type.Missing);
                        }
                        else
                        {
                            // A null Movie after assignment means the load failed, and only the
                            // control's error code is logged.
                            WriteLogEntry(2u, 1u,
                              string.Format("QuickTime Movie not created for " + value + ": error = " + m_quicktime.ErrorCode.ToString()));

                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        public uint PlayerVolume
        {
            // QuickTime volume is a fraction and IPlayer uses 0 to 100, so 0.75 reads as 75 and
            // setting 75 writes 0.75. With no movie the getter returns 0 and the setter does
            // nothing.
            get { return (m_quicktime.Movie != null ? (uint)(m_quicktime.Movie.AudioVolume * 100.0) : 0); }
            set
            {
                if (m_quicktime.Movie != null)
                    m_quicktime.Movie.AudioVolume = ((float)value / 100);
            }
        }
        public bool PlayerMute
        {
            get { return (m_quicktime.Movie != null &&  m_quicktime.Movie.AudioMute); }
            set
            {
                if (m_quicktime.Movie != null)
                    m_quicktime.Movie.AudioMute = value;
            }
        }
        public uint PlayerPosition
        {
            // The quotient is cast to uint before multiplying by 1000, so positions are whole
            // seconds: Time 4500 at TimeScale 600 gives 7.5, cut to 7, returned as 7000 ms. The
            // setter drops milliseconds by integer division, so 7500 ms becomes 7 × 600 = 4200
            // time units.
            get { return (m_quicktime.Movie != null ? (uint)(m_quicktime.Movie.Time / m_quicktime.Movie.TimeScale) * 1000 : 0); }
            set
            {
                if (m_quicktime.Movie != null)
                    m_quicktime.Movie.Time = (int)((value / 1000) * (long)(m_quicktime.Movie.TimeScale));
            }
        }
        public bool PlayerIsPlaying
        {
            // False until MediaStarted has been raised for the current movie, even if playback was
            // requested.
            get { return (m_sentMovieStarted && !PlayerIsPaused); }
        }
        public bool PlayerCanPause
        {
            get { return true; }
        }
        public bool PlayerIsPaused
        {
            get { return m_isPaused; }
        }
        public uint PlayerDuration
        {
            // Uses the same whole-second conversion as PlayerPosition: Duration 3000 at TimeScale
            // 600 gives 5000 ms; with no movie it is 0.
            get { return (m_quicktime.Movie != null ? (uint)(m_quicktime.Movie.Duration / m_quicktime.Movie.TimeScale) * 1000 : 0); }
        }
        public bool PlayerHasVideo
        {
            // Decided only by the movie's MIME type starting with "video"; false when no movie is
            // loaded.
            get { 
                bool b = false;
                if (m_quicktime.Movie != null)
                    b = m_quicktime.Movie.MIMEType.StartsWith("video");
                return b;
            }
        }
        public bool PlayerHasAudio
        {
            get {
                // Starts true so that with no movie loaded audio is assumed; with a movie, only a
                // "video" or "audio" MIME type counts, so an image movie reports false.
                bool b = true;
                if (m_quicktime.Movie != null)
                    b = (m_quicktime.Movie.MIMEType.StartsWith("video")
                            || m_quicktime.Movie.MIMEType.StartsWith("audio"));
                return b;
            }
        }

        public bool PlaysMimeType(string mimeType)
        {
            // Nothing is claimed as playable until InitializeQTPlayer has succeeded; the match
            // below is exact and case-sensitive.
            if(!IsQuickTimeAvailable)
                return false;

            return mimeType == "image/jpeg" ||
                mimeType == "image/bmp" ||
                mimeType == "image/gif" ||
                mimeType == "image/png" ||
                mimeType == "image/tiff" ||
                mimeType == "audio/mpeg" ||
                mimeType == "audio/L16" ||
                mimeType == "audio/mp4" ||
                mimeType == "audio/x-ac3" ||
                mimeType == "audio/x-aac" ||
                mimeType == "video/mpeg" ||
                mimeType == "video/3gpp" ||
                mimeType == "video/mp4" ||
                mimeType == "video/x-m4v" ||
                mimeType == "video/m4v" ||
                mimeType == "video/quicktime";
        }

        public bool PlaysFile(string strFilename)
        {
            if (!IsQuickTimeAvailable)
                return false;

            // For "clip.MOV?x=1" the extension is ".MOV?x=1", the query cut leaves ".MOV", and
            // lowering gives ".mov", which matches. A name with no extension yields an empty
            // string and no match.
            string strExt = System.IO.Path.GetExtension(strFilename);

            // remove URL parameters
            int qmarkIdx = strExt.IndexOf("?");
            if (qmarkIdx > 0)
                strExt = strExt.Remove(qmarkIdx);
            strExt = strExt.ToLower();

            return strExt == ".mov" || strExt == ".aac" || strExt == ".3gp" || strExt == ".jpg" || strExt == ".jpeg" || strExt == ".gif" ||
                strExt == ".png" || strExt == ".tif" || strExt == ".tiff" || strExt == ".m4a" || strExt == ".mpeg" || strExt == ".mpg" || strExt == ".m1v";
        }

        /// <summary>
        /// Clearing both flags means the next rate change raises MediaStarted again; the result is
        /// always true, even with no movie.
        /// </summary>
        public bool PlayerStop()
        {
            if (m_quicktime.Movie != null)
                m_quicktime.Movie.Stop();
            m_isPaused = false;
            m_sentMovieStarted = false;

            return true;
        }

        /// <summary>
        /// Plays at rate 1.0 and reapplies aspect-preserving fit sizing. The started flag is not
        /// set here; MediaStarted comes later from the rate-change notification. Always returns
        /// true.
        /// </summary>
        public bool PlayerPlay()
        {
            if (m_quicktime.Movie != null)
            {
                m_quicktime.Sizing = QTSizingModeEnum.qtMovieFitsControlMaintainAspectRatio;
                m_quicktime.Movie.Play(1.0f);
                m_isPaused = false;
            }

            return true;
        }

        /// <summary>
        /// Sets the paused flag only when a movie exists, but always returns true.
        /// </summary>
        public bool PlayerPause()
        {
            if (m_quicktime.Movie != null)
            {
                m_quicktime.Movie.Pause();
                m_isPaused = true;
            }

            return true;
        }

        public bool PlayerSeek(uint positionMS)
        {
            // Goes through the PlayerPosition setter, so seeks land on whole seconds.
            PlayerPosition = positionMS;

            return true;
        }

        private void quicktime_QTEvent(object sender, AxQTOControlLib._IQTControlEvents_QTEventEvent e)
        {
             // Every event is logged before it is filtered; load and size notifications are only
             // logged.
             WriteLogEntry(2u, 1u,
                                    string.Format("QuickTime Event update: class= " + e.eventClass.ToString() +
                                    "; id=" + e.eventID.ToString() + "; obj=" + e.eventObject.ToString()));           

            int movieRateChangeEventID = 1918989413; //'rate'
            int movieEndedEventID = 1835363940; //'mend'
            
            if(e.eventID == movieRateChangeEventID)
            {
                // The new rate is read from the event object, with the rate ID used as the
                // parameter key.
                float MOVIE_RATE = (float)e.eventObject.GetParam(
                    (QTOLibrary.QTEventObjectParametersEnum)movieRateChangeEventID);

                // A nonzero rate counts as playing; a zero rate counts as pausing only after
                // MediaStarted was sent, so a zero rate before start changes nothing.
                if (MOVIE_RATE != 0) //Starting play
                {
                    PlaybackEngineQuickTime_MediaOpened(sender, null);
                    m_isPaused = false;
                }
                else if (MOVIE_RATE == 0 && m_sentMovieStarted == true) //Pausing
                {
                    m_isPaused = true;
                }
            }            
            else if (e.eventID == movieEndedEventID)
            {
                PlaybackEngineQuickTime_MediaEnded(sender, null);
            } 
        }

        /// <summary>
        /// The guard lets MediaStarted fire once until the started flag is reset. Both callers pass
        /// null, so subscribers receive null event arguments.
        /// </summary>
        private void PlaybackEngineQuickTime_MediaOpened(object sender, System.Windows.RoutedEventArgs e)
        {
            if (m_sentMovieStarted)
                return;

            m_sentMovieStarted = true;

            if (PlayerHasVideo)
            {
                m_quicktime.Sizing = QTSizingModeEnum.qtMovieFitsControlMaintainAspectRatio;
            }

            if (MediaStarted != null)
                MediaStarted(this, e);

        }

        /// <summary>
        /// Clears both flags before raising MediaFinished, so PlayerIsPlaying is false inside the
        /// handlers.
        /// </summary>
        private void PlaybackEngineQuickTime_MediaEnded(object sender, System.Windows.RoutedEventArgs e)
        {
            m_isPaused = false;
            m_sentMovieStarted = false;

            if (MediaFinished != null)
                MediaFinished(this, e);
        }

        private void PlaybackEngineQuickTime_MediaFailed(object sender, System.Windows.ExceptionRoutedEventArgs e)
        {
            if (EngineFailed != null)
                EngineFailed(this, e);
        }

        #endregion

        private void PlaybackEngineQuickTime_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
        }

        private void m_quicktime_SizeChangedEvent(object sender, AxQTOControlLib._IQTControlEvents_SizeChangedEvent e)
        {
        }

        /// <summary>
        /// Every error from the control is logged and raises EngineFailed, with no attempt to
        /// recover.
        /// </summary>
        private void m_quicktime_Error(object sender, AxQTOControlLib._IQTControlEvents_ErrorEvent e)
        {
             WriteLogEntry(2u, 1u,
                                    string.Format("QuickTime Error: orgin= " + e.origin.ToString() +
                                    "; code=" + e.errorCode.ToString()));

             PlaybackEngineQuickTime_MediaFailed(sender, null);
        }

        private void m_quicktime_StatusUpdate(object sender, AxQTOControlLib._IQTControlEvents_StatusUpdateEvent e)
        {
             WriteLogEntry(2u, 1u,
                                    string.Format("QuickTime Status update: type= " + e.statusCodeType.ToString() +
                                    "; code=" + e.statusCode.ToString() + "; msg=" + e.statusMessage));

            // Status code 10000 takes no action, 100000 is treated as the media opening, -1 as
            // failure, and any other code is only logged.
            if (e.statusCode == 10000)
            {
            }
            else if (e.statusCode == 100000)
            {
                PlaybackEngineQuickTime_MediaOpened(sender, null);
            }
            else if (e.statusCode == -1)
            {
                PlaybackEngineQuickTime_MediaFailed(sender, null);
            }
        }

        /// <summary>
        /// Forwards to the library's static logger with the given flag and level unchanged.
        /// </summary>
        private void WriteLogEntry(uint requiredFlag, uint messageLevel, string strMessage)
        {
            PVControlPointManagedLibrary.PVControlPointM.WriteLogEntry(requiredFlag, messageLevel, strMessage);
        }

    }
}
