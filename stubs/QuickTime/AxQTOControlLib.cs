// Stand-in for the QuickTime ActiveX control (AxQTOControlLib), which is not here.
// It behaves as the control does where QuickTime is not installed: QuickTimeInitialize() throws,
// so the playback engines mark QuickTime unavailable and play through MediaElement.
using System;
using System.Runtime.InteropServices;

namespace AxQTOControlLib
{
  public delegate void _IQTControlEvents_QTEventEventHandler(object sender, _IQTControlEvents_QTEventEvent e);
  public delegate void _IQTControlEvents_StatusUpdateEventHandler(object sender, _IQTControlEvents_StatusUpdateEvent e);
  public delegate void _IQTControlEvents_ErrorEventHandler(object sender, _IQTControlEvents_ErrorEvent e);

  public class _IQTControlEvents_QTEventEvent
  {
    public int eventClass;
    public int eventID;
    public QTOLibrary.QTEventObject eventObject;
  }

  public class _IQTControlEvents_StatusUpdateEvent
  {
    public int statusCodeType;
    public int statusCode;
    public string statusMessage;
  }

  public class _IQTControlEvents_ErrorEvent
  {
    public int origin;
    public int errorCode;
  }

  public class _IQTControlEvents_SizeChangedEvent
  {
  }

  /// <summary>
  /// The QuickTime control, hosted in a WindowsFormsHost. No movie is ever loaded.
  /// </summary>
  public class AxQTControl : System.Windows.Forms.Control
  {
    public event _IQTControlEvents_QTEventEventHandler QTEvent;
    public event _IQTControlEvents_StatusUpdateEventHandler StatusUpdate;
    public event _IQTControlEvents_ErrorEventHandler Error;

    public int QuickTimeInitialize()
    {
      throw new COMException("QuickTime is not installed.");
    }

    public string URL { get; set; }

    public QTOLibrary.QTMovie Movie
    {
      get { return null; }
    }

    public int ErrorCode { get; }

    public bool MovieControllerVisible { get; set; }

    public QTOControlLib.QTSizingModeEnum Sizing { get; set; }
  }
}
