using System;
using System.Text;
using System.Runtime.InteropServices;

namespace PVControlPointManagedLibrary
{
    public partial class PVControlPointM : IDisposable
    {

        #region Fields

public event ControlPointEventHandler ControlPointEvent;

private static PVControlPointM s_pSingleton= null;

private PVMediaServerListM m_pServerListM;
private PVMediaRendererListM m_pRendererListM;
private PVMediaRendererM m_pOfflineRendererM;

private unsafe PVControlPoint * m_pCP;
private GCHandle m_hCallbackDelegate;

private Boolean m_initialized;

static Encoding utf8 = System.Text.Encoding.UTF8;
static Encoding unicode = System.Text.Encoding.Unicode;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Lazily creates the singleton and runs Init once; there is no locking, so concurrent
        /// first calls could create two instances.
        /// </summary>
        public static PVControlPointM GetInstance()
        {
            if (s_pSingleton == null)
            {
                s_pSingleton = new PVControlPointM();
                s_pSingleton.Init();
            }
            return s_pSingleton;
        }

		public static PVControlPointM GetInstanceNoCreate()
		{
			return s_pSingleton;
		}

        /// <summary>
        /// Only drops the reference; it does not dispose, so native cleanup waits for Dispose.
        /// </summary>
        public static void Cleanup()
        {
			if (s_pSingleton != null)
			{
				s_pSingleton = null;
			}
        }

        public Boolean IsInit()
        {
            return m_initialized;
        }

        // called when our hosting app is closing - this allows the control point to unregister any items 
        // with the windows network stack that can't themselves unregister during process shutdown (e.g. whose dtors won't be called)
        public void Closing()
        {
            PVControlPoint_Public.Marshalled_ControlPoint_Closing();
        }

        public PVMediaServerListM GetServerList()
        {
            if( m_pServerListM == null )
            {
                m_pServerListM = new PVMediaServerListM();
            }
            return m_pServerListM;
        }

        public PVMediaRendererListM GetRendererList()
        {
            if (m_pRendererListM == null)
            {
                m_pRendererListM = new PVMediaRendererListM();
            }
            return m_pRendererListM;
        }

        /// <summary>
        /// The offline renderer wraps a null pointer, so every queue call on it returns false or 0.
        /// </summary>
        public unsafe PVMediaRendererM GetOfflineRenderer()
        {
            if( m_pOfflineRendererM == null )
            {
                m_pOfflineRendererM = new PVMediaRendererM(null);
            }
            return m_pOfflineRendererM;
        }

        #region Shared queues and stationaries

        public unsafe void EnableSharedQueues()
        {
            PVControlPoint_Public.CP_EnableSharedQueues(m_pCP);
        }

        public unsafe void DisableSharedQueues()
        {
            PVControlPoint_Public.CP_DisableSharedQueues(m_pCP);
        }

        /// <summary>
        /// Index as given at the start of a StationaryList entry.
        /// </summary>
        public unsafe void SetMasterStationary(int index)
        {
            PVControlPoint_Public.CP_SetMasterStationary(m_pCP, index);
        }

        public unsafe string NMCState
        {
            get { return PVMediaRendererM.ConvertUTF8ToUnicodeString(PVControlPoint_Public.CP_GetNMCState(m_pCP)); }
        }

        /// <summary>
        /// '|' separated entries, each "index name".
        /// </summary>
        public unsafe string StationaryList
        {
            get { return PVMediaRendererM.ConvertUTF8ToUnicodeString(PVControlPoint_Public.CP_GetStationaryList(m_pCP)); }
        }

        /// <summary>
        /// URL of the master stationary; empty when there is none.
        /// </summary>
        public unsafe string StationaryNMCURL
        {
            get { return PVMediaRendererM.ConvertUTF8ToUnicodeString(PVControlPoint_Public.CP_GetStationaryNMCURL(m_pCP)); }
        }

        public PVMediaServerM GetServerWithBaseURL(string baseURL)
        {
            PVMediaServerListM servers = GetServerList();
            for (int i = 0; i < servers.Count(); i++)
            {
                if (string.Equals(servers.GetServer(i).BaseURL, baseURL, StringComparison.OrdinalIgnoreCase))
                {
                    return servers.GetServer(i);
                }
            }
            return null;
        }

        #endregion Shared queues and stationaries

        #region External
        /** This is the logging interface to the control point general functionality.  This is not the interface to logging for NMC.  That is selected
      * using the StartNMCLogging interface.
      * @param strLogFilename - the file to log to.
      * @param flags - specify logging categories to enable for writing.
      * @minimumMessageLevel - restrict messages to those at this logging level and above.  That is, specify the most important level of the messages that should be written. 
      */
        static public void StartLogging( string strLogFilename, uint flags, uint minimumMessageLevel )
        {
            unsafe 
            {
                // The filename is copied to unmanaged ANSI memory and freed right after the call,
                // so native code must not keep the pointer.
                IntPtr strPtr = Marshal.StringToHGlobalAnsi(strLogFilename);
                sbyte * pStrLogFilename = (sbyte *)strPtr.ToPointer();
                PVControlPoint_Public.PVControlPoint_StartLogging(pStrLogFilename, flags, minimumMessageLevel);
                Marshal.FreeHGlobal(strPtr);
            }
        }

        /** Stop logging */
        static public void StopLogging()
        {
            PVControlPoint_Public.PVControlPoint_StopLogging();
            PVControlPoint_Public.PVControlPoint_CleanupNMCLogger();
            return;
        }

        public unsafe void StartNMCLogging(string strLogFilename, uint flags, uint minimumMessageLevel)
        {
                // Does nothing when there is no native control point.
                if (null == m_pCP)
                {
                    return;
                }
                IntPtr strPtr = Marshal.StringToHGlobalAnsi(strLogFilename);
                sbyte * pStrLogFilename = (sbyte *)strPtr.ToPointer();

                PVControlPoint_Public.PVControlPoint_StartNMCLogging(m_pCP, pStrLogFilename, flags, minimumMessageLevel);
                Marshal.FreeHGlobal(strPtr);
        }

        /** Write debugging output to a log.
      * @param requiredFlag - will only write to the log if this flag is configured.
      * @param messageLevel - the level of this messsage.  Important messages should be written at a high priority level, and debugging output with a low priority level.
      * @param strMessage - the message to write.
      */
        static public void WriteLogEntry( uint requiredFlag, uint messageLevel, string strMessage )
        {
            unsafe
            {
                // The message is passed as ANSI, so characters outside the current code page are
                // lost.
                IntPtr strPtr = Marshal.StringToHGlobalAnsi(strMessage);
                sbyte * pStrLogEntry = (sbyte *)strPtr.ToPointer();
                PVControlPoint_Public.PVControlPoint_WriteLogEntry(requiredFlag, messageLevel, pStrLogEntry);
                Marshal.FreeHGlobal(strPtr);
            }
        }

        static public unsafe string GetRendererIconNameByIndex( int index )
        {
            return new string(PVControlPoint_Public.PVControlPoint_GetRendererIconNameByIndex(index));
        }

        static public int GetTotalRendererIcons()
        {
            return PVControlPoint_Public.PVControlPoint_GetTotalRendererIcons();
        }

        #endregion External

        private unsafe PVControlPointM()
        {
            m_initialized = false;
            // Only fetches the native manager; Init, called from GetInstance, finishes the setup.
            m_pCP = PVControlPoint_Public.GetControlPointManagerInstance();
        }

        /// <summary>
        /// Registers for the native control point events; from then on the server and renderer
        /// lists follow the servers and renderers that come and go.
        /// </summary>
        private unsafe void Init()
        {
            if (null != m_pCP)
            {
                ControlPointEventCallbackDelegate callback = ControlPointEventCallback;
                // just need to hold onto this to avoid garbage collecting the delegate
                m_hCallbackDelegate = GCHandle.Alloc(callback);
                PVControlPoint_Public.ControlPointManager_SetCallback(m_pCP, callback, null);
            }
            m_initialized = true;
        }

        private static unsafe bool ControlPointEventCallback(PVControlPointEvent * pEvent, void * pPrivate)
        {
            PVControlPointM cp = s_pSingleton;
            if (null == cp)
            {
                return false;
            }
            PVControlPointEventM eventM = new PVControlPointEventM(pEvent);
            switch (eventM.EventType)
            {
                case CONTROL_POINT_M_EVENT.SERVER_ADDED:
                    {
                        PVMediaServer * pServer = PVControlPoint_Public.ControlPointEvent_GetServerObject(pEvent);
                        if (null != pServer && null == cp.GetServerList().FindServer(pServer))
                        {
                            cp.GetServerList().AddServer(new PVMediaServerM(pServer));
                        }
                        NativeMethods.PVMediaServer_release(pServer);
                    }
                    break;
                case CONTROL_POINT_M_EVENT.SERVER_REMOVED:
                    {
                        PVMediaServerM serverM = eventM.GetServerForEvent();
                        if (null != serverM)
                        {
                            cp.GetServerList().RemoveServer(serverM);
                            serverM.Dispose();
                        }
                    }
                    break;
                case CONTROL_POINT_M_EVENT.RENDERER_ADDED:
                    {
                        PVMediaRenderer * pRenderer = PVControlPoint_Public.ControlPointEvent_GetRendererObject(pEvent);
                        if (null != pRenderer && null == cp.GetRendererList().FindRenderer(pRenderer))
                        {
                            cp.GetRendererList().AddRenderer(new PVMediaRendererM(pRenderer));
                        }
                        PVControlPoint_Public.CP_ReleaseMediaRenderer(pRenderer);
                    }
                    break;
                case CONTROL_POINT_M_EVENT.RENDERER_REMOVED:
                    {
                        PVMediaRendererM rendererM = eventM.GetRendererForEvent();
                        if (null != rendererM)
                        {
                            cp.GetRendererList().RemoveRenderer(rendererM);
                        }
                    }
                    break;
            }
            ControlPointEventHandler handler = cp.ControlPointEvent;
            if (null != handler)
            {
                handler(eventM);
            }
            return true;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing)
        {
            // check to see if Dispose() was called.
            if (disposing)
            {
                // dispose ManagedProperty here.
                if (m_hCallbackDelegate.IsAllocated)
                {
                    // Freed before destroying the native control point; afterwards, callbacks
                    // routed through this handle are invalid.
                    m_hCallbackDelegate.Free();
                }
        
                if (null != m_pCP)
                {
                    // Destroys the native control point as a whole, not only m_pCP, then nulls the
                    // lists so they are rebuilt on the next access.
                    PVControlPoint_Public.PVControlPoint_Destroy();
                    m_pCP = null;
                }
                m_pServerListM = null;
                m_pRendererListM = null;
                m_pOfflineRendererM = null;
            }
            else
            {
                // the object user forgot to call Dispose()
                // therefore we take care of destroying the native object.
            if (m_hCallbackDelegate.IsAllocated)
            {
                m_hCallbackDelegate.Free();
            }
        
            if (null != m_pCP)
            {
                PVControlPoint_Public.PVControlPoint_Destroy();
                m_pCP = null;
            }
                    m_pServerListM = null;
                    m_pRendererListM = null;
                    m_pOfflineRendererM = null;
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
        #endregion Methods

    }
}
