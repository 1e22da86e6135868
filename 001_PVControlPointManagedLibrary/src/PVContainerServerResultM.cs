/*
 * Wraps a native container-server result pointer for managed callers. The public constructor calls
 * fp() on a non-null pointer, and disposal or finalization calls fq() once and then clears the
 * pointer. While the pointer is set, the properties read the request id, start index, item count
 * and child type from it. After disposal they return -1, or ALL for the child type. Container
 * passes the native container to PVMediaItemContainerM.GetContainer.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
using System.Security;

namespace PVControlPointManagedLibrary
{
   public class PVContainerServerResultM : IDisposable
   {
      /// <summary>
      /// Null after disposal or when built from a null pointer; every property checks it before
      /// reading.
      /// </summary>
      private unsafe PVContainerServerResult* m_pResult;

      private unsafe PVContainerServerResultM() { m_pResult = null; }

      ~PVContainerServerResultM()
      {
         Dispose(false);
      }

      unsafe public PVContainerServerResultM(PVContainerServerResult *pResult)
      {
         // A null pointer is stored as is, and fq() is then never called for it.
         m_pResult = pResult;
         if (null != pResult)
            pResult->fp();
      }
      
      private unsafe void CleanupStatic()
      {
         PVContainerServerResult *pResult = m_pResult;

         if (null != pResult)
         {
            pResult->fq();
            // Clearing the pointer keeps a later Dispose or finalizer from calling fq() a second
            // time.
            m_pResult = null;        
         }
      }

      private unsafe void Cleanup()
      {
         PVContainerServerResult *pResult = m_pResult;
      
         if (null != pResult)
         {
            pResult->fq();
            m_pResult = null;
         }
      }

      public PVMediaItemContainerM Container
      {
         get
         {
            PVMediaItemContainerM container = null;
            unsafe
            {
               PVContainerServerResult *pResult = m_pResult;
            
               if (null != pResult)
               {
                  // The container pointer from fr() is wrapped and then released with Release(); each
                  // read of this property makes a new wrapper and adds it to the static container
                  // list.
                  PVMediaItemContainer *pContainer = pResult->fr();

                  if (null != pContainer)
                  {
                     container = PVMediaItemContainerM.GetContainer(pContainer);
                     
                     ((PVMediaItem*)pContainer)->Release();
                  }
               }
            }
            // Null when the result is disposed or fr() returned null.
            return container;
         }
      }

      public int RequestID
      {
         get
         {
            unsafe
            {
               return null != m_pResult ? m_pResult->RequestID : -1;
            }
         }
      }

      public int StartIndex
      {
         get
         {
            unsafe
            {
               return null != m_pResult ? m_pResult->StartIndex : -1;
            }
         }
      }

      public int NumItems
      {
         get
         {
            unsafe
            {
               return null != m_pResult ? m_pResult->NumItems : -1;
            }
         }
      }

      public MEDIA_SERVER_CHILD_TYPE ChildType
      {
         get
         { 
            unsafe
            {
               // ALL is the fallback when no native result is held.
               return null != m_pResult ? (MEDIA_SERVER_CHILD_TYPE)m_pResult->ChildType : MEDIA_SERVER_CHILD_TYPE.ALL;
            }
         }
      }

      [HandleProcessCorruptedStateExceptions]
      protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
      {
         if (disposing)
         {
            unsafe
            {
               PVContainerServerResult *pResult = m_pResult;
            
               if (null != pResult)
               {
                  pResult->fq();
                  m_pResult = null;
               }
            }
         }
         else
         {
            // The finalizer reaches this path and does the same fq() and clear step as the
            // disposing branch.
            CleanupStatic();
         }
      }

      public void Dispose()
      {
         Dispose(true);
         // Dispose(true) has already run fq(), so the finalizer is skipped to avoid a second
         // cleanup pass.
         GC.SuppressFinalize(this);     
      }
   }
}
