/*
 * Wraps a native media server result and holds one reference, released once by Free through
 * Dispose or the finalizer. Its ID, start index and count getters read the native result; the lazy
 * list uses them to match and store background fetch results.
 */
using System;
using static PVControlPointManagedLibrary.NativeMethods;

namespace PVControlPointManagedLibrary
{
public unsafe class PVMediaServerResultM : IDisposable
{
  unsafe PVMediaServerResult* m_pResult;

  private unsafe PVMediaServerResultM()
  {
    m_pResult = null;
  }

  public unsafe PVMediaServerResultM(PVMediaServerResult* pResult)
  {
    m_pResult = pResult;
    if (pResult != null)
    {
      PVMediaServerResult_addReference(pResult);
    }
  }

  private unsafe void Free()
  {
    if (m_pResult != null)
    {
      PVMediaServerResult_release(m_pResult);
      m_pResult = null;
    }
  }

  ~PVMediaServerResultM()
  {
    Free();
  }

  public unsafe Int32 RequestID
  {
    get
    {
      PVMediaServerResult* pResult = m_pResult;

      // All three getters return -1 when the pointer is null, for example after Dispose.
      return pResult == null ? -1
        : PVMediaServerResult_getRequestID(pResult);
    }
  }

  public unsafe Int32 StartIndex
  {
    get
    {
      PVMediaServerResult* pResult = m_pResult;

      return pResult == null ? -1
        : PVMediaServerResult_getStartIndex(pResult);
    }
  }

  public unsafe Int32 NumItems
  {
    get
    {
      PVMediaServerResult* pResult = m_pResult;

      return pResult == null ? -1
        : PVMediaServerResult_getNumItems(pResult);
    }
  }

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
