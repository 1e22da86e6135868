/*
 * Wraps a native play-command event so managed code can read the requested command. The
 * constructor hands the pointer to the base class. The Command property adds 12 to that address
 * and reads the 32-bit integer stored there as a PLAY_CONTROL_COMMAND_M. When the pointer is null,
 * it returns UNKNOWN (4).
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace PVLocalRendererManagedLibrary
{
    public class PVLocalRendererPlayCommandEventM : PVLocalRendererEventM
    {

        private PVLocalRendererPlayCommandEventM() { }
        public unsafe PVLocalRendererPlayCommandEventM(PVLocalRendererPlayCommandEvent* pEvent) : base((PVLocalRendererEvent*)pEvent) { }

        private void Dispose_Unmanaged() { }

        private void Dispose_Managed() { Dispose_Unmanaged(); }

        /// <summary>
        /// Both branches first run this class's own cleanup, which holds nothing. They then call
        /// the base Dispose inside a finally, so base cleanup still runs if the local step throws.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
		protected override void Dispose ([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing) {
                try {
                    Dispose_Managed();
                } finally {
                    base.Dispose(true);
                }
            } else {
                try {
                    Dispose_Unmanaged();
                }
                finally {
                    base.Dispose(false);
                }
            }


		}

        //Information
        public unsafe PLAY_CONTROL_COMMAND_M Command{ get { PVLocalRendererEvent* pEvent = m_pEvent; if (pEvent == null) { return PLAY_CONTROL_COMMAND_M.UNKNOWN; } else { return (PLAY_CONTROL_COMMAND_M)(*((Int32*)((int)pEvent + 12))); } } }

    }
}
