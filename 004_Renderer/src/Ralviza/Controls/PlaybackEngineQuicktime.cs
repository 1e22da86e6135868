/*
 * Hosts a QuickTime ActiveX control inside a WPF element and exposes it through IPlayer.
 * OnInitialized creates the control and subscribes to its event, status and error callbacks.
 * InitializeQTPlayer then starts QuickTime and sets the availability flag that PlaysMimeType and
 * PlaysFile check. Setting URL loads a movie and registers state-change listeners on it. The
 * rate-change, end, status and error notifications that follow become MediaStarted, MediaFinished
 * and EngineFailed. The flags m_sentMovieStarted and m_isPaused are shared between the transport
 * methods and these handlers, and volume, position and duration are converted between QuickTime
 * units and percent or milliseconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using PVLocalRendererManagedLibrary;


namespace Ralviza.Controls
{
  public class PlaybackEngineQuickTime : System.Windows.Forms.Integration.WindowsFormsHost, IPlayer
  {
    public event EventHandler MediaStarted;
    public event EventHandler MediaFinished;
    public event EventHandler EngineFailed;
    public event EventHandler MediaBufferingStarted;
    public event EventHandler MediaBufferingEnded;

    /// <summary>
    /// OnInitialized Method - creates the embedded QuickTime control
    /// </summary>
    /// <param name="e"></param>
    protected override void OnInitialized(EventArgs e)
    {
      base.OnInitialized(e);

      SizeChanged += PlaybackEngineQuickTime_SizeChanged;

      // The control is created and set as the hosted child before its handlers are attached; if
      // attaching them throws, QuickTime is marked unavailable.
      m_quicktime = new AxQTOControlLib.AxQTControl();
      Child = m_quicktime;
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

    public Boolean IsQTInitialized()
    {
      return m_isQTInitialized;
    }
    /// <summary>
    /// Marks the player as initialized before the call, so a failing initialize is not retried.
    /// Availability is set true only for result code 0, and false for any other code or an exception.
    /// </summary>
    public void InitializeQTPlayer()
    {
      m_isQTInitialized = true;
      try
      {
        int result = m_quicktime.QuickTimeInitialize();
        if (result == 0)
          m_isQuickTimeAvailable = true;
        else
          m_isQuickTimeAvailable = false;
        // Hides QuickTime's built-in movie controller; this runs even when the initialize result
        // code was non-zero.
        m_quicktime.MovieControllerVisible = false; 
      }
      catch (Exception)
      {
        m_isQuickTimeAvailable = false;
      }

    }

    /// <summary>
    /// checks if quicktimePlayer is available 
    /// - can happen that QT gets uninstalled before application is started
    /// </summary>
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
          // not available, update flag
          m_isQuickTimeAvailable = false;
          return false;
        }
      }
    }
    #region IPlayer Members

    public String URL
    {
      get
      {
        return m_quicktime.URL;
      }

      set
      {
        try
        {
          // A null URL only collapses this host; the control and any loaded movie are not touched.
          if (value == null)
          {
            Visibility = Visibility.Collapsed;
          }
          else
          {
            // Clearing the flag lets the next rate change or status 100000 for this movie raise
            // MediaStarted again.
            m_sentMovieStarted = false;
            m_quicktime.URL = value;
            // If no movie object exists after loading, the control's ErrorCode is logged instead
            // of registering listeners.
            if (m_quicktime.Movie !=null)
            {
              // Registers this object for four state-change notifications on the movie;
              // quicktime_QTEvent acts only on rate-changed and ended. Any exception from loading
              // or registering is swallowed by the empty catch.
              m_quicktime.Movie.EventListeners.Add((QTOLibrary.QTEventClassesEnum)(int)QT_EVENT_CLASS_FOURCC.QT_EVENT_CLASS_STATE_CHANGE, (QTOLibrary.QTEventIDsEnum)(int)QT_EVENT_FOURCC.QT_EVENT_MOVIE_CM_RATECHANGED, this, System.Reflection.Missing.Value);
              m_quicktime.Movie.EventListeners.Add((QTOLibrary.QTEventClassesEnum)(int)QT_EVENT_CLASS_FOURCC.QT_EVENT_CLASS_STATE_CHANGE, (QTOLibrary.QTEventIDsEnum)(int)QT_EVENT_FOURCC.QT_EVENT_MOVIE_CM_LOADEDCHANGED, this, System.Reflection.Missing.Value);
              m_quicktime.Movie.EventListeners.Add((QTOLibrary.QTEventClassesEnum)(int)QT_EVENT_CLASS_FOURCC.QT_EVENT_CLASS_STATE_CHANGE, (QTOLibrary.QTEventIDsEnum)(int)QT_EVENT_FOURCC.QT_EVENT_MOVIE_CM_ENDED, this, System.Reflection.Missing.Value);
              m_quicktime.Movie.EventListeners.Add((QTOLibrary.QTEventClassesEnum)(int)QT_EVENT_CLASS_FOURCC.QT_EVENT_CLASS_STATE_CHANGE, (QTOLibrary.QTEventIDsEnum)(int)QT_EVENT_FOURCC.QT_EVENT_MOVIE_CM_SIZECHANGED, this, System.Reflection.Missing.Value);
            }
            else
            {
              PVLocalRendererM.WriteLogEntry((uint)LogFlags.L_MP, (uint)LogLevel.Log_ERROR, String.Format("QuickTime Movie not created for " + value + ": error = " + m_quicktime.ErrorCode.ToString()));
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
      get
      {
        uint currentVolume = 0;
        if (m_quicktime.Movie != null)
        {
          // AudioVolume is a fraction scaled to a percent and truncated, e.g. 0.755 gives 75; with
          // no movie the result is 0.
          currentVolume = (uint)(m_quicktime.Movie.AudioVolume * 100.0);
        }

        return currentVolume;
      }
      set
      {
        if (m_quicktime.Movie != null)
        {
          // Inverse of the getter, e.g. 40 becomes 0.4.
          m_quicktime.Movie.AudioVolume = (float)value / 100.0f;
        }
      }
    }

    public bool PlayerMute
    {
      get
      {
        bool mute = false;
        if (m_quicktime.Movie != null)
        {
          mute = m_quicktime.Movie.AudioMute;
        }

        return mute;
      }
      set
      {
        if (m_quicktime.Movie != null)
        {
          m_quicktime.Movie.AudioMute = value;
        }
      }
    }
    public uint PlayerPosition
    {
      get
      {
        uint position = 0;
        if (m_quicktime.Movie!=null)
        {
          // Movie time counts TimeScale units per second, e.g. Time 1200 at TimeScale 600 gives 2
          // s, reported as 2000 ms.
          position = (uint)(m_quicktime.Movie.Time / m_quicktime.Movie.TimeScale * 1000);
        }
        return position;
      }
      set
      {
        if (m_quicktime.Movie != null)
        {
          // value is a uint, so value / 1000 is integer division and drops the sub-second part:
          // 2500 ms becomes 2 s, times TimeScale 600 gives 1200.
          m_quicktime.Movie.Time = (int)(value / 1000 * m_quicktime.Movie.TimeScale);
        }
      }
    }

    public bool PlayerIsPlaying
    {
      get
      {
        // Playing requires that a start was reported for the current movie and that no pause is
        // recorded.
        return m_sentMovieStarted && !PlayerIsPaused;
      }
    }

    public bool PlayerCanPause
    {
      get
      {
        return true;
      }
    }

    public bool PlayerIsPaused
    {
      get
      {

        return m_isPaused;
      }
    }

    public uint PlayerDuration
    {
      get
      {
        uint duration = 0;
        if (m_quicktime.Movie != null)
          duration = (uint)(m_quicktime.Movie.Duration / m_quicktime.Movie.TimeScale * 1000);
        return duration;
      }
    }

    #endregion

    public bool PlayerHasVideo
    {
      get
      {
        bool hasVideo = false;
        if (m_quicktime.Movie!=null)
          hasVideo = m_quicktime.Movie.MIMEType.StartsWith("video");
        return hasVideo;
      }
    }

    public bool PlayerHasAudio
    {
      get
      {
        // Defaults to true when no movie is loaded; otherwise true only for video or audio MIME
        // types, so an image reports no audio.
        bool hasAudio = true;
        if (m_quicktime.Movie != null)
          hasAudio = (m_quicktime.Movie.MIMEType.StartsWith("video") ||
                      m_quicktime.Movie.MIMEType.StartsWith("audio"));
        return hasAudio;
      }
    }

    public bool PlaysMimeType(string mimeType)
    {
      // Returns false until InitializeQTPlayer has seen result code 0.
      if (!IsQuickTimeAvailable)
        return false;

      // Exact, case-sensitive comparison against a fixed list; "Video/MP4" would not match.
      return (mimeType == "image/jpeg"     ||
             mimeType == "image/bmp"       ||
             mimeType == "image/gif"       ||
             mimeType == "image/png"       ||
             mimeType == "audio/mpeg"      ||
             mimeType == "audio/L16"       ||
             mimeType == "audio/mp4"       ||
             mimeType == "audio/x-ac3"     ||
             mimeType == "audio/x-aac"     ||
             mimeType == "video/mpeg"      ||
             mimeType == "video/3gpp"      ||
             mimeType == "video/mp4"       ||
             mimeType == "video/x-m4v"     ||
             mimeType == "video/m4v"       ||
             mimeType == "image/tiff"      ||
             mimeType == "video/quicktime");
    }

    public bool PlaysFile(string strFilename)
    {
      if (!IsQuickTimeAvailable)
        return false;

      string extension = Path.GetExtension(strFilename);
      // Strips a query string from the extension, e.g. "clip.MOV?x=1" gives ".MOV?x=1", then
      // ".MOV", then ".mov" after lowering. The check is index > 0 because position 0 holds the
      // dot.
      int index = extension.IndexOf("?");
      if (index > 0)
      {
        extension = extension.Remove(index);
      }

      extension = extension.ToLower();

      return (extension == ".mov"      ||
             extension == ".aac"      ||
             extension == ".3gp"      ||
             extension == ".jpg"      ||
             extension == ".jpeg"     ||
             extension == ".gif"      ||
             extension == ".png"      ||
             extension == ".tif"      ||
             extension == ".tiff"     ||
             extension == ".m4a"      ||
             extension == ".mpeg"     ||
             extension == ".mpg"      ||
             extension == ".m1v");
    }

    public bool PlayerStop()
    {
      // Both flags are cleared even without a movie, so PlayerIsPlaying turns false and the next
      // start is reported again.
      if (m_quicktime.Movie != null)
      {
        m_quicktime.Movie.Stop();
      }
      m_isPaused = false;
      m_sentMovieStarted = false;
      return true;
    }

    public bool PlayerPlay()
    {
      if (m_quicktime.Movie != null)
      {
        // Scaling to the control is set before playback starts; MediaStarted is raised later by
        // the rate-change notification, not here.
        m_quicktime.Sizing = QTOControlLib.QTSizingModeEnum.qtMovieFitsControl;
        m_quicktime.Movie.Play(1.0f);
        m_isPaused = false;
      }
      return true;
    }

    public bool PlayerPause()
    {
      if (m_quicktime.Movie != null)
      {
        m_quicktime.Movie.Pause();
        // m_isPaused is only changed when a movie exists, so pausing with nothing loaded leaves
        // the flags as they were.
        m_isPaused = true;
      }

      return true;
    }



    public bool PlayerSeek(uint positionMS)
    {
      // Goes through the PlayerPosition setter, so seeking also rounds down to a whole second.
      PlayerPosition = positionMS;
      return true;
    }
    #region Events
    private void quicktime_QTEvent(object sender, AxQTOControlLib._IQTControlEvents_QTEventEvent e)
    {
      // Every notification is logged at error level, whatever its class or ID.
      PVLocalRendererM.WriteLogEntry((uint)LogFlags.L_MP, (uint)LogLevel.Log_ERROR, String.Format("QuickTime Event update: class= " + e.eventClass.ToString() + "; id=" + e.eventID.ToString() + "; obj=" + e.eventObject.ToString()));

      if (e.eventID == (int)QT_EVENT_FOURCC.QT_EVENT_MOVIE_CM_RATECHANGED) //rateChanged
      {
        // A non-zero rate reports the start once and clears the pause flag. A zero rate marks
        // pause only after a start was reported, so a zero rate before playback begins is ignored.
        float rate = (float)e.eventObject.GetParam((QTOLibrary.QTEventObjectParametersEnum)(int)QT_EVENT_OBJECT_FOURCC.QT_EVENT_OBJECT_MOVIE_CM_RATECHANGED_RATE);
        if (rate != 0)
        {
          PlaybackEngineQuickTime_MediaOpened(sender, null);
          m_isPaused = false;
        }
        else if (rate == 0)
        {
          if (m_sentMovieStarted == true)
            m_isPaused = true;
        }
      }
      else if (e.eventID == (int)QT_EVENT_FOURCC.QT_EVENT_MOVIE_CM_ENDED) //finished
      {
        // The movie end resets the playback flags and raises MediaFinished.
        this.PlaybackEngineQuickTime_MediaEnded(sender, null);
      }
    }

    /// <summary>
    /// Event Handler executed after media was opened..   
    /// </summary>
    private void PlaybackEngineQuickTime_MediaOpened(object sender, RoutedEventArgs e)
    {
      // Both a rate change and status 100000 arrive here, and this guard keeps MediaStarted to one
      // raise per load or stop cycle.
      if (m_sentMovieStarted)
        return; // we get two open events .. one if paused

      m_sentMovieStarted = true;

      if (PlayerHasVideo)
      {
        m_quicktime.Sizing = QTOControlLib.QTSizingModeEnum.qtMovieFitsControl;
      }

      // Subscribers receive null event arguments from every internal caller.
      if (MediaStarted != null)
        MediaStarted(this, e);
    }

    private void PlaybackEngineQuickTime_MediaEnded(object sender, RoutedEventArgs e)
    {
      // Clearing both flags after the end makes PlayerIsPlaying false and lets a replay raise
      // MediaStarted again.
      m_isPaused = false;
      m_sentMovieStarted = false;
      if (MediaFinished != null)
        MediaFinished(this, e);
    }

    private void PlaybackEngineQuickTime_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
      // Raised with null arguments for both control errors and status code -1.
      if (this.EngineFailed != null)
        EngineFailed(this, e);
    }

    #endregion

    private void PlaybackEngineQuickTime_SizeChanged(object sender, SizeChangedEventArgs e)
    {

    }

    private void m_quicktime_SizeChangedEvent(object sender, AxQTOControlLib._IQTControlEvents_SizeChangedEvent e)
    {
      
    }

    private void m_quicktime_Error(object sender, AxQTOControlLib._IQTControlEvents_ErrorEvent e)
    {
      PVLocalRendererM.WriteLogEntry((uint)LogFlags.L_MP, (uint)LogLevel.Log_ERROR, String.Format("QuickTime Error: orgin= " + e.origin.ToString() + "; code=" + e.errorCode.ToString()));
      // Every error the control reports is logged and then turned into EngineFailed.
      PlaybackEngineQuickTime_MediaFailed(sender, null);
    }


    private void m_quicktime_StatusUpdate(object sender, AxQTOControlLib._IQTControlEvents_StatusUpdateEvent e)
    {
      PVLocalRendererM.WriteLogEntry((uint)LogFlags.L_MP, (uint)LogLevel.Log_ERROR, String.Format("QuickTime Status update: type= " + e.statusCodeType.ToString() + "; code=" + e.statusCode.ToString() + "; msg=" + e.statusMessage));
      // Status 10000 is ignored, 100000 is treated as opened, -1 as failure; any other code is
      // only logged.
      if(e.statusCode == 10000)
          return;
      else if(e.statusCode == 100000)
      {
        PlaybackEngineQuickTime_MediaOpened(sender, null);
      }
      else if(e.statusCode == -1)
      {
        PlaybackEngineQuickTime_MediaFailed(sender, null);
      }
    }

    /// <summary>
    /// method unified log function
    /// </summary>
    /// <param name="requiredFlag"></param>
    /// <param name="messageLevel"></param>
    /// <param name="strMessage"></param>
    private void WriteLogEntry(uint requiredFlag, uint messageLevel, string strMessage)
    {
      PVLocalRendererM.WriteLogEntry(requiredFlag, messageLevel, strMessage);
    }

    private bool m_isPaused = false;
    /// <summary>
    /// Set when MediaStarted is raised; cleared by setting a URL, by PlayerStop and at the movie
    /// end.
    /// </summary>
    private bool m_sentMovieStarted = false;
    private bool m_isQuickTimeAvailable = false;
    private bool m_isQTInitialized = false;

    private AxQTOControlLib.AxQTControl m_quicktime = null;

    /// <summary>
    /// Each value packs the four ASCII characters shown in its comment, first character in the
    /// highest byte. The values are cast to QTOLibrary enum types when listeners are registered and
    /// events are compared.
    /// </summary>
    private enum QT_EVENT_FOURCC
    {
      QT_EVENT_MOVIE_CM_RATECHANGED = 0x72617465,     // 'rate'
      QT_EVENT_MOVIE_CM_LOADEDCHANGED = 0x6C6F6164,   // 'load'
      QT_EVENT_MOVIE_CM_ENDED = 0x6D656E64,           // 'mend'
      QT_EVENT_MOVIE_CM_SIZECHANGED = 0x73697A65      // 'size'
    }
    private enum QT_EVENT_CLASS_FOURCC
    {
      QT_EVENT_CLASS_STATE_CHANGE = 0x73746174        // 'stat'
    }

    private enum QT_EVENT_OBJECT_FOURCC
    {
      QT_EVENT_OBJECT_MOVIE_CM_RATECHANGED_RATE = 0x72617465       // 'rate'
    }
  }
}
