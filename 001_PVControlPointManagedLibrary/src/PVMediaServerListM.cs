/*
 * Observable collection of server wrappers that the control point's event callback fills and
 * empties as servers are added and removed. FindServer maps a native server pointer to its wrapper
 * by comparing stored pointers, so the caller can drop its native reference after the lookup.
 */
using System;
using System.Collections.Generic;

using System.Reflection;
using System.Collections.ObjectModel;

namespace PVControlPointManagedLibrary
{
    /// <summary>
    /// Names the indexer as the type's default member for late-bound access.
    /// </summary>
    [DefaultMember("Item")]
    public class PVMediaServerListM : System.Collections.ObjectModel.ObservableCollection<PVMediaServerM>, IDisposable
    {
        #region Methods

        /// <summary>
        /// Both paths only empty the collection; the server wrappers are not disposed here.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // check to see if Dispose() was called.
            if (disposing)
            {
                // dispose ManagedProperty here.
                Clear();
            }
            else
            {
                // the object user forgot to call Dispose()
                Clear();
            }
        }

        public void AddServer(PVMediaServerM pServer)
        {
            Add(pServer);
        }

        /// <summary>
        /// Always returns true; null is ignored, and a wrapper that is not in the list leaves it
        /// unchanged.
        /// </summary>
        public bool RemoveServer(PVMediaServerM pServer)
        {
            if (pServer != null)
            {
                Remove(pServer);
            }
            return true;
        }

        /// <summary>
        /// Linear scan where the first match wins; returns null when no wrapper holds that pointer.
        /// </summary>
        public unsafe PVMediaServerM FindServer(PVMediaServer * pNativeServer)
        {
             PVMediaServerM pServerM = null;            
            for (int i = 0; i < base.Count; i++)
            {
               if( this[i].WrapsNative(pNativeServer) )
               {
                   pServerM = this[i];
                   break;
               }
            }
            return pServerM;
        }

        public int Count()
        {
            return base.Count;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside 0 to Count() - 1.
        /// </summary>
        public PVMediaServerM GetServer(int nIndex)
        {
            return this[nIndex];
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
