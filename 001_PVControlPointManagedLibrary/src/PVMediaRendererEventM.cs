/*
 * Wraps a native renderer event and holds its own reference: the constructor adds one, and Dispose
 * or the finalizer releases it and nulls the pointer, so later calls release nothing. Once the
 * pointer is null, accessors return UNKNOWN, null or 0. GetRendererForEvent looks up the managed
 * renderer in the control point's renderer list and then releases the native renderer pointer it
 * was handed.
 */
using System;
using static PVControlPointManagedLibrary.NativeMethods;

namespace PVControlPointManagedLibrary
{
public unsafe class PVMediaRendererEventM : IDisposable
{
  PVMediaRendererEvent* m_pEvent;

  private unsafe PVMediaRendererEventM()
  {
    m_pEvent = null;
  }

  public unsafe PVMediaRendererEventM(PVMediaRendererEvent* pEvent)
  {
    m_pEvent = pEvent;
    if (pEvent != null)
    {
      PVMediaRendererEvent_addReference(pEvent);
    }
  }

  ~PVMediaRendererEventM()
  {
    Dispose(false);
  }

  private unsafe void Free()
  {
    if (m_pEvent != null)
    {
      PVMediaRendererEvent_release(m_pEvent);
      m_pEvent = null;
    }
  }

  /// <summary>
  /// Both branches release the constructor's reference; the finalizer path does so through Free.
  /// </summary>
  protected unsafe virtual void Dispose(bool disposing)
  {
    if (disposing)
    {
      PVMediaRendererEvent* pEvent = m_pEvent;

      if (pEvent != null)
      {
        PVMediaRendererEvent_release(pEvent);
        m_pEvent = null;
      }
    }
    else
    {
      Free();
    }
  }

  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  public unsafe MEDIA_RENDERER_M_EVENT EventType
  {
    get
    {
      PVMediaRendererEvent* pEvent = m_pEvent;

      return pEvent == null
	? MEDIA_RENDERER_M_EVENT.UNKNOWN
	: (MEDIA_RENDERER_M_EVENT)
	PVControlPoint_Public.MediaRendererEvent_GetType(pEvent);
    }
  }

  public unsafe PVMediaRendererM GetRendererForEvent()
  {
    PVMediaRendererM renderer = null;
    PVMediaRendererEvent* pEvent = m_pEvent;

    if (pEvent != null)
    {
      PVMediaRenderer* pRenderer =
	PVControlPoint_Public.MediaRendererEvent_GetRenderer(pEvent);

      if (pRenderer != null)
      {
        renderer = PVControlPointM.GetInstance().GetRendererList().FindRenderer(pRenderer);

        PVControlPoint_Public.CP_ReleaseMediaRenderer(pRenderer);
      }
    }

    return renderer;
  }

  public unsafe UInt32 PercentComplete
  {
    get
    {
      PVMediaRendererEvent* pEvent = m_pEvent;

      return unchecked((UInt32)(pEvent == null
	? 0 : PVMediaRendererEvent_getProgress(pEvent)));
    }
  }
}
}
