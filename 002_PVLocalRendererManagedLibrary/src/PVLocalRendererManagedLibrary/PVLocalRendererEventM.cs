using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using PVNMCUtilManagedLibrary;

namespace PVLocalRendererManagedLibrary
{
    // note: requires an unsafe context; be sure to mark your project to allow this using the
    // option at build
    public unsafe class PVLocalRendererEventM : IDisposable
    {
        ///////////////////////
        //   Construction    //
        ///////////////////////
        protected PVLocalRendererEventM() {}
        // should only be created by callback mechanism passing in pEvent != null
        public unsafe PVLocalRendererEventM(PVLocalRendererEvent* pEvent) {
            // The pointer is stored even when null; the properties then report UNKNOWN and
            // finalization does nothing.
            m_pEvent = pEvent;
            // Takes a native reference that this wrapper owns; DoFinalize gives it back exactly
            // once.
            if (pEvent != null) NativeMethods.AddRefPVLocalRendererEvent(pEvent);
        }

        // actual finalizer code; belongs in finalizer, but should be callable from a non-destructor
        // designated Dispose method (it is up to the caller to be sure that there are no other references
        // to this instance at the time this is called)
        private void DoFinalize() {
            if (m_pEvent != (PVLocalRendererEvent*)0)
            { // normally, since events are not created locally, it would not be our job to release this
               // resource, but we need to so that the event won't leak if it's never retrieved by the external
               // using code
               NativeMethods.ReleasePVLocalRendererEvent(m_pEvent);
               // Zeroing after release makes DoFinalize idempotent, so explicit Dispose followed
               // by a finalizer run cannot release twice.
               m_pEvent = (PVLocalRendererEvent*)0;
            }
        }

		~PVLocalRendererEventM() { DoFinalize(); }

		//////////////////////
		//   Properties     //
		//////////////////////
        public unsafe LOCAL_RENDERER_M_EVENT EventType
        {
            get
            {
                // Once released, the event reports UNKNOWN instead of touching freed native
                // memory.
                return m_pEvent != (PVLocalRendererEvent*) 0 ?
                   (LOCAL_RENDERER_M_EVENT) NativeMethods.GetPVLocalRendererEventType(m_pEvent)
                   : LOCAL_RENDERER_M_EVENT.UNKNOWN;
            }
        }

        //////////////////////
        //    Disposable    //
        //////////////////////
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            // Both branches release the same native reference, since the reference is the only
            // resource held and it must be returned whether or not Dispose was called.
            if (disposing) {
               DoFinalize();
            } else {
               // it may occasionally happen that the garbage collector never calls our Dispose method (which
               // often is called by DependencyObject.Dispatch()), so make sure that we remove our references
               // when we're finalized
               DoFinalize();
            }
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

		//////////////////////
		//    Data Members  //
		//////////////////////
        protected unsafe PVLocalRendererEvent* m_pEvent; // the native event
    }
}
