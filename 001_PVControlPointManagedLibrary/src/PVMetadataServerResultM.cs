/*
 * Wraps a native metadata server result and holds one reference, added in the constructor and
 * released once by Free through Dispose or the finalizer.
 */
using System;
using static PVControlPointManagedLibrary.NativeMethods;

namespace PVControlPointManagedLibrary
{
public unsafe class PVMetadataServerResultM : IDisposable
{
  unsafe PVMetadataServerResult* m_pResult;

  private unsafe PVMetadataServerResultM()
  {
    m_pResult = null;
  }

  public unsafe PVMetadataServerResultM(PVMetadataServerResult* pResult)
  {
    m_pResult = pResult;
    if (pResult != null)
    {
      PVMetadataServerResult_addReference(pResult);
    }
  }

  private unsafe void Free()
  {
    if (m_pResult != null)
    {
      PVMetadataServerResult_release(m_pResult);
      m_pResult = null;
    }
  }

  ~PVMetadataServerResultM()
  {
    Free();
  }

  public unsafe Int32 RequestID {
    get {
      PVMetadataServerResult* pResult = m_pResult;

      // Reads m_requestID straight from the native struct; returns -1 without a pointer.
      return pResult == null ? -1 : pResult->m_requestID;
    }
  }

  protected unsafe virtual void Dispose(bool disposing)
  {
    if (disposing) {
      Free();
    } else {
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
