/*
 * Wraps a native media server event and holds one reference: the constructor adds it, and Free
 * releases it and nulls the pointer, whether called from Dispose or the finalizer. Each result
 * getter wraps the native result in its own managed result class, which adds its own reference.
 * Once the pointer is null, the getters return UNKNOWN, 0 or null.
 */
using System;
using static PVControlPointManagedLibrary.NativeMethods;

namespace PVControlPointManagedLibrary
{
public unsafe class PVMediaServerEventM : IDisposable
{
  unsafe PVMediaServerEvent* m_pEvent;

  private unsafe PVMediaServerEventM()
  {
    m_pEvent = null;
  }

  public unsafe PVMediaServerEventM(PVMediaServerEvent* pEvent)
  {
    m_pEvent = pEvent;
    if (pEvent != null)
    {
      PVMediaServerEvent_addReference(pEvent);
    }
  }

  private unsafe void Free()
  {
    if (m_pEvent != null)
    {
      PVMediaServerEvent_release(m_pEvent);
      m_pEvent = null;
    }
  }

  ~PVMediaServerEventM()
  {
    Free();
  }

  public unsafe MEDIA_SERVER_M_EVENT EventType
  {
    get
    {
      PVMediaServerEvent* pEvent = m_pEvent;

      return pEvent == null
	? MEDIA_SERVER_M_EVENT.UNKNOWN
	: (MEDIA_SERVER_M_EVENT)PVMediaServerEvent_getEventType(pEvent);
    }
  }

  public unsafe UInt32 PercentComplete
  {
    get
    {
      PVMediaServerEvent* pEvent = m_pEvent;

      return unchecked((UInt32)(pEvent == null
	? 0 : PVMediaServerEvent_getProgress(pEvent)));
    }
  }

  /// <summary>
  /// The wrapper adds its own reference before release is called on the fetched pointer, so the
  /// returned object keeps the result alive. Returns null when there is no event or no media
  /// result.
  /// </summary>
  public unsafe PVMediaServerResultM GetMediaResultForEvent()
  {
    PVMediaServerResultM mediaResult = null;
    PVMediaServerEvent* pEvent = m_pEvent;

    if (pEvent != null)
    {
      PVMediaServerResult* pResult =
	PVMediaServerEvent_getMediaResult(pEvent);

      if (pResult != null)
      {
	mediaResult = new PVMediaServerResultM(pResult);
	PVMediaServerResult_release(pResult);
      }
    }

    return mediaResult;
  }

  /// <summary>
  /// Follows the same wrap-then-release pattern for metadata results; returns null when either
  /// pointer is absent.
  /// </summary>
  public unsafe PVMetadataServerResultM GetMetadataResultForEvent()
  {
    PVMetadataServerResultM metadataResult = null;
    PVMediaServerEvent* pEvent = m_pEvent;

    if (pEvent != null)
    {
      PVMetadataServerResult* pResult =
	PVMediaServerEvent_getMetadataResult(pEvent);

      if (pResult != null)
      {
	metadataResult = new PVMetadataServerResultM(pResult);
	PVMetadataServerResult_release(pResult);
      }
    }

    return metadataResult;
  }

  /// <summary>
  /// Builds the container result wrapper; returns null when there is no event or no container
  /// result.
  /// </summary>
  public unsafe PVContainerServerResultM GetContainerResultForEvent()
  {
    PVContainerServerResultM containerResult = null;
    PVMediaServerEvent* pEvent = m_pEvent;

    if (pEvent != null)
    {
      PVContainerServerResult* pResult =
	PVMediaServerEvent_getContainerResult(pEvent);

      if (pResult != null)
      {
	containerResult = new PVContainerServerResultM(pResult);
	pResult->fq();
      }
    }

    return containerResult;
  }

  /// <summary>
  /// Both paths call Free, so explicit disposal and finalization release the same single reference.
  /// </summary>
  protected unsafe virtual void Dispose(bool disposing)
  {
    if (disposing)
    {
      Free();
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
}
}
