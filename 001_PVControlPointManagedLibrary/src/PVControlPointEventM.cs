/*
 * Wraps a native control point event for managed callers and holds one native reference for the
 * wrapper's lifetime. The constructor retains a non-null event, and Dispose or the finalizer
 * releases it once. EventType reads the native type. The two lookup methods map the renderer or
 * server that the event carries to the wrapper already held in the control point singleton's
 * lists, then release the native object they fetched.
 */
using System;

namespace PVControlPointManagedLibrary
{
    public class PVControlPointEventM : IDisposable
    {
        #region Fields

        /// <summary>
        /// Native event this wrapper holds a reference to. It is null after the private
        /// constructor, after a null argument, or after release, and every member checks it before
        /// use.
        /// </summary>
        private unsafe PVControlPointEvent * m_pEvent;

        #endregion Fields

        #region Constructors

        private PVControlPointEventM() : base()
        {
unsafe            
{

            m_pEvent = null;
}
        }

        /// <summary>
        /// Takes its own reference so the event stays valid while the wrapper lives; a null event
        /// is stored but not retained.
        /// </summary>
        public unsafe PVControlPointEventM(PVControlPointEvent * pEvent) : base()
        {
            m_pEvent = pEvent;
            if (null == pEvent)
            {
                return;
            }
            PVControlPoint_Public.CP_RetainMediaServerEvent(pEvent);
        }

        #endregion Constructors

        #region Destructors

        /// <summary>
        /// Runs only when Dispose was not called, because Dispose suppresses finalization.
        /// </summary>
        ~PVControlPointEventM()
        {
            this.Dispose(false);
        }

        #endregion Destructors

        #region Methods

        private void RawDispose()
        {
unsafe
{
            // Nulling the pointer after the release means any later call releases nothing.
            if (null != m_pEvent)
            {
                PVControlPoint_Public.CP_ReleaseMediaServerEvent(m_pEvent);
                m_pEvent = null;
            }
}
        }

        private void CleanUpManagedObject()
        {
unsafe
{
            if (null != m_pEvent)
            {
                PVControlPoint_Public.CP_ReleaseMediaServerEvent(m_pEvent);
                m_pEvent = null;
            }
}
        }

        #endregion Methods

        #region Properties

        public unsafe CONTROL_POINT_M_EVENT EventType
        {
            get
            {
            PVControlPointEvent * pEvent = m_pEvent;
            // A released or null event reports UNKNOWN instead of touching native memory.
            if( null == pEvent )
            {
                return CONTROL_POINT_M_EVENT.UNKNOWN;
            }
                else
                {
                    // The native type value is cast directly to the managed enum, so the two enums
                    // must keep matching values.
                    return (CONTROL_POINT_M_EVENT)PVControlPoint_Public.MediaServerEvent_GetType(pEvent);                  
                }
            }
        }

        /// <summary>
        /// Returns the matching wrapper from the singleton's renderer list. It returns null when
        /// the event is released, carries no renderer, or has no wrapper. GetInstance creates the
        /// singleton if none exists yet.
        /// </summary>
        public unsafe PVMediaRendererM GetRendererForEvent()
        {
            PVMediaRenderer * pRenderer;
            PVMediaRendererM rendererM = null;
            PVControlPointEvent * pEvent = m_pEvent;
            if (null != pEvent)
            {
                pRenderer = PVControlPoint_Public.ControlPointEvent_GetRendererObject(pEvent);
                if (null != pRenderer)
                {
                    rendererM = PVControlPointM.GetInstance().GetRendererList().FindRenderer(pRenderer);
                    // The lookup only compares pointers, so the renderer reference from the event
                    // getter is released straight after it.
                    PVControlPoint_Public.CP_ReleaseMediaRenderer(pRenderer);
                }
            }
            return rendererM;
        }

        /// <summary>
        /// Same lookup as the renderer version, against the server list, with the fetched server
        /// released after the match.
        /// </summary>
        public unsafe PVMediaServerM GetServerForEvent()
        {
            PVMediaServerM serverM = null;
            PVControlPointEvent * pEvent = m_pEvent;
            if (null != pEvent)
            {
                PVMediaServer * pServer = PVControlPoint_Public.ControlPointEvent_GetServerObject(pEvent);
                if (null != pServer)
                {
                    serverM = PVControlPointM.GetInstance().GetServerList().FindServer(pServer);
                    NativeMethods.PVMediaServer_release(pServer);
                }
            }
            return serverM;
        }

        #endregion Properties


        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // check to see if Dispose() was called.
unsafe            
{
            if (disposing)
            {
                // dispose ManagedProperty here.
                if( null != m_pEvent )
                {
                    PVControlPoint_Public.CP_ReleaseMediaServerEvent(m_pEvent);
                    m_pEvent = null;
                }
            }
            else
            {
                // the object user forgot to call Dispose()
                // therefore we take care of destroying the native object.
                RawDispose();
            }
}
        }

		/// <summary>
		/// Implementation of the IDisposable interface.
		/// </summary>
        public void Dispose()
        {
            //  Tell the GC that the Finalize process no longer needs
            //  to be run for this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
