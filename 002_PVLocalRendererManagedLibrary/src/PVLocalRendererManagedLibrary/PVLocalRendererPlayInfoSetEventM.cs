/*
 * Wraps a native play-info-set event and exposes its fields by reading fixed byte offsets from the
 * base class's m_pEvent pointer. URL and Metadata read character pointers at offsets 12 and 16 and
 * copy the text into new managed strings. Volume, Seek and Mute read the values at offsets 20, 24
 * and 28. The bytes at offsets 29 to 32 tell whether URL and metadata, volume, mute and seek are
 * set. Every getter returns an empty string, 0 or false when the pointer is null.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace PVLocalRendererManagedLibrary
{
    public class PVLocalRendererPlayInfoSetEventM : PVLocalRendererEventM
    {

        private PVLocalRendererPlayInfoSetEventM() { }
        /// <summary>
        /// The native pointer is cast to the base event type; the base keeps it, and the getters
        /// below read from it.
        /// </summary>
        public unsafe PVLocalRendererPlayInfoSetEventM(PVLocalRendererPlayInfoSetEvent* pEvent) : base((PVLocalRendererEvent*)pEvent) { }

        private void Dispose_Unmanaged() { }

        private void Dispose_Managed() { Dispose_Unmanaged(); }

        /// <summary>
        /// Follows the same pattern as the play-command wrapper: the local cleanup is empty, and
        /// base.Dispose runs in a finally for either value of disposing.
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

        //Value to indicate special information
        public unsafe bool HasURLAndMetadata{ [return: MarshalAs(UnmanagedType.U1)] get { PVLocalRendererEvent* pEvent = m_pEvent; if (pEvent == null) { return false; } else { return (*((byte*)((int)pEvent + 29)))!=0; } } }
        /// <summary>
        /// Any nonzero byte at offset 30 counts as true.
        /// </summary>
        public unsafe bool HasVolume{ [return: MarshalAs(UnmanagedType.U1)] get { PVLocalRendererEvent* pEvent = m_pEvent; if (pEvent == null) { return false; } else { return (*((byte*)((int)pEvent + 30)))!=0; } } }
        public unsafe bool HasMute{ [return: MarshalAs(UnmanagedType.U1)] get { PVLocalRendererEvent* pEvent = m_pEvent; if (pEvent == null) { return false; } else { return (*((byte*)((int)pEvent + 31)))!=0; } } }
        public unsafe bool HasSeek{ [return: MarshalAs(UnmanagedType.U1)] get { PVLocalRendererEvent* pEvent = m_pEvent; if (pEvent == null) { return false; } else { return (*((byte*)((int)pEvent + 32)))!=0; } } }

        //Information
        public unsafe string URL{ get { PVLocalRendererEvent* pEvent = m_pEvent; if (pEvent == null) { return ""; } else { return new string (*((char**)((int)pEvent + 12))); } } }
        /// <summary>
        /// Reads the pointer stored at offset 16 and copies the null-terminated UTF-16 text it
        /// points to.
        /// </summary>
        public unsafe string Metadata { get { PVLocalRendererEvent* pEvent = m_pEvent; if (pEvent == null) { return ""; } else { return new string (*((char**)((int)pEvent + 16))); } } }
        public unsafe UInt32 Volume { get { PVLocalRendererEvent* pEvent = m_pEvent; if (pEvent == null) { return 0; } else { return *((UInt32*)((int)pEvent + 20)); } } }
        public unsafe bool Mute { [return: MarshalAs(UnmanagedType.U1)] get { PVLocalRendererEvent* pEvent = m_pEvent; if (pEvent == null) { return false; } else { return (*((byte*)((int)pEvent + 28)))!=0; } } }
        /// <summary>
        /// Seek is read as a signed 32-bit integer at offset 24, while Volume at offset 20 is read
        /// as unsigned.
        /// </summary>
        public unsafe Int32 Seek { get { PVLocalRendererEvent* pEvent = m_pEvent; if (pEvent == null) { return 0; } else { return *((Int32*)((int)pEvent + 24)); } } }

    }
}
