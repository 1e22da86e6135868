using System;
using System.Collections.Generic;

using System.Reflection;
using System.Collections.ObjectModel;

namespace PVControlPointManagedLibrary
{
    [DefaultMember("Item")]
    public class PVMediaServerListM : System.Collections.ObjectModel.ObservableCollection<PVMediaServerM>, IDisposable
    {
        #region Fields

        private readonly List<PVMediaServerM> m_Servers;

        #endregion Fields

        #region Methods

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // check to see if Dispose() was called.
            if (disposing)
            {
                // dispose ManagedProperty here.
                m_Servers.Clear();
            }
            else
            {
                // the object user forgot to call Dispose()
                m_Servers.Clear();
            }
        }

        public void AddServer(PVMediaServerM pServer)
        {
            m_Servers.Add(pServer);
        }

        public bool RemoveServer(PVMediaServerM pServer)
        {
            if (pServer != null)
            {
                m_Servers.Remove(pServer);
            }
            // Always returns true, even when the server was not in the list or was null.
            return true;
        }

        public unsafe PVMediaServerM FindServer(PVMediaServer * pNativeServer)
        {
             PVMediaServerM pServerM = null;            
            for (int i = 0; i < m_Servers.Count; i++)
            {
               // Returns the first match, or null when no wrapper holds that pointer.
               if( m_Servers[i].WrapsNative(pNativeServer) )
               {
                   pServerM = m_Servers[i];
                   break;
               }
            }
            return pServerM;
        }

        public int Count()
        {
            return m_Servers.Count;
        }

        public PVMediaServerM GetServer(int nIndex)
        {
            return m_Servers[nIndex];
        }

        public void Dispose()
        {
            //  Tell the GC that the Finalize process no longer needs
            //  to be run for this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion Methods
    }
}
