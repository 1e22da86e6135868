// Stand-in for the QuickTime object type library (QTOLibrary), which is not here.
// Without QuickTime no movie is ever created, so nothing here does work.
namespace QTOLibrary
{
  public enum QTEventClassesEnum
  {
  }

  public enum QTEventIDsEnum
  {
  }

  public enum QTEventObjectParametersEnum
  {
  }

  public class QTEventObject
  {
    public object GetParam(QTEventObjectParametersEnum param)
    {
      return null;
    }
  }

  public class QTEventListeners
  {
    public void Add(QTEventClassesEnum eventClass, QTEventIDsEnum eventID, object target, object specifier)
    {
    }
  }

  public class QTMovie
  {
    public QTEventListeners EventListeners { get; set; }
    public float AudioVolume { get; set; }
    public bool AudioMute { get; set; }
    public int Time { get; set; }
    public int TimeScale { get; set; }
    public int Duration { get; set; }
    public string MIMEType { get; set; }

    public void Play(float rate)
    {
    }

    public void Pause()
    {
    }

    public void Stop()
    {
    }
  }
}
