using System;
using System.Collections.Generic;

namespace PVControlPointManagedLibrary
{
    public class PVMediaRendererListM : IDisposable
    {
        readonly List<PVMediaRendererM> m_Renderers = new List<PVMediaRendererM>();

        /// <summary>
        /// Takes a snapshot of the native renderer list; renderers that appear later must be added
        /// through AddRenderer.
        /// </summary>
        public unsafe PVMediaRendererListM()
        {
            PVControlPoint * pManager = PVControlPoint_Public.GetControlPointManagerInstance();
            PVMediaRendererList * pRendererList = PVControlPoint_Public.ControlPointManager_GetRendererList(pManager);
            if( null != ( pRendererList ) )
            {
                int numberOfRenderers =PVControlPoint_Public.MediaRendererList_NumberOfRenderers(pRendererList);
                for (int i = 0; i < numberOfRenderers; i++)
                {
                    PVMediaRenderer * pRenderer = PVControlPoint_Public.MediaRendererList_GetRenderer(pRendererList, i);
                    PVMediaRendererM rendererM = new PVMediaRendererM(pRenderer);
                    m_Renderers.Add(rendererM);
            			// Released right after wrapping, so the wrapper's pointer stays valid only
            			// while the native list keeps its own reference.
            			PVControlPoint_Public.CP_ReleaseMediaRenderer(pRenderer);
				}
			}
        }

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			// check to see if Dispose() was called.
			if (disposing)
			{
				// dispose ManagedProperty here.
				m_Renderers.Clear();
			}
			else
			{
				// the object user forgot to call Dispose()
				m_Renderers.Clear();
			}
		}

        public void AddRenderer(PVMediaRendererM pRenderer)
        {
            m_Renderers.Add(pRenderer);
 
        }

        /// <summary>
        /// Always returns true, even when the renderer was not found.
        /// </summary>
        public bool RemoveRenderer(PVMediaRendererM pRenderer)
        {
            if (pRenderer != null)
            {
                m_Renderers.Remove(pRenderer);
            }

            return true;
        }

        public unsafe PVMediaRendererM FindRenderer(PVMediaRenderer * pNativeRenderer)
        {
             PVMediaRendererM rendererM = null;
           
            for (int i = 0; i < m_Renderers.Count; i++)
            {
               if( m_Renderers[i].WrapsNative(pNativeRenderer) )
               {
                   rendererM = m_Renderers[i];
                   break;
               }
            }
            return rendererM;
        }

        public int Count()
        {
            return m_Renderers.Count;
        }

        public PVMediaRendererM GetRenderer(int nIndex)
        {
            return m_Renderers[nIndex];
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
