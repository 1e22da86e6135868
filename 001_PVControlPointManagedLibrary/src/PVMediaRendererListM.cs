/*
 * Observable collection of renderer wrappers that the control point keeps in step as renderers
 * arrive and leave. The constructor snapshots the renderers the native control point already
 * knows. Later changes arrive through AddRenderer and RemoveRenderer. FindRenderer maps a native
 * pointer back to its wrapper by comparing pointers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PVControlPointManagedLibrary
{
    public class PVMediaRendererListM : ObservableCollection<PVMediaRendererM>, IDisposable
    {
        public unsafe PVMediaRendererListM()
        {
            PVControlPoint * pManager = PVControlPoint_Public.GetControlPointManagerInstance();
            PVMediaRendererList * pRendererList = PVControlPoint_Public.ControlPointManager_GetRendererList(pManager);
            // With no native list, the collection starts empty.
            if( null != ( pRendererList ) )
            {
                int numberOfRenderers =PVControlPoint_Public.MediaRendererList_NumberOfRenderers(pRendererList);
                for (int i = 0; i < numberOfRenderers; i++)
                {
                    PVMediaRenderer * pRenderer = PVControlPoint_Public.MediaRendererList_GetRenderer(pRendererList, i);
                    Add(new PVMediaRendererM(pRenderer));
            			// Released right after wrapping; the wrapper keeps its own reference.
            			PVControlPoint_Public.CP_ReleaseMediaRenderer(pRenderer);
				}
			}
        }

		/// <summary>
		/// Both paths only empty the collection; the wrappers themselves are not disposed here.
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

        public void AddRenderer(PVMediaRendererM pRenderer)
        {
            Add(pRenderer);
 
        }

        /// <summary>
        /// Returns true whether or not the wrapper was present; a null argument is ignored.
        /// </summary>
        public bool RemoveRenderer(PVMediaRendererM pRenderer)
        {
            if (pRenderer != null)
            {
                Remove(pRenderer);
            }

            return true;
        }

        /// <summary>
        /// Scans linearly and returns the first wrapper whose stored pointer equals the argument,
        /// or null. A null pointer matches any wrapper holding null, such as an offline renderer if
        /// one was added.
        /// </summary>
        public unsafe PVMediaRendererM FindRenderer(PVMediaRenderer * pNativeRenderer)
        {
             PVMediaRendererM rendererM = null;
           
            for (int i = 0; i < base.Count; i++)
            {
               if( this[i].WrapsNative(pNativeRenderer) )
               {
                   rendererM = this[i];
                   break;
               }
            }
            return rendererM;
        }

        public int Count()
        {
            return base.Count;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside 0 to Count() - 1.
        /// </summary>
        public PVMediaRendererM GetRenderer(int nIndex)
        {
            return this[nIndex];
        }


        public void Dispose()
        {
            // Tell the GC that the object no longer needs
            // Finalized to be run, because we've already 
            // done the dirty work above.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
