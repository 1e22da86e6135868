using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using PVNMCUtilManagedLibrary;

namespace PVLocalRendererManagedLibrary
{
    // note: requires an unsafe context; be sure to mark your project to allow this using the
    // option at build
    public unsafe class PVQueueItemM : IDisposable
    {
        ///////////////////////
        //   Construction    //
        ///////////////////////
        protected PVQueueItemM() {}
        // should only be created by the renderer passing in pItem != null
        public unsafe PVQueueItemM(PVQueueItem* pItem) {
            // A null pointer is kept, so every property returns an empty string and nothing is
            // released.
            m_pItem = pItem;
            // This wrapper owns one native reference from here until DoFinalize.
            if (pItem != null) NativeMethods.AddRefPVQueueItem(pItem);
        }
        // actual finalizer code; belongs in finalizer, but should be callable from a non-destructor
        // designated Dispose method (it is up to the caller to be sure that there are no other references
        // to this instance at the time this is called)
        private void DoFinalize() {
            if (m_pItem != (PVQueueItem*)0)
            { // normally, since items are not created locally, it would not be our job to release this
               // resource, but we need to so that the item won't leak if it's never retrieved by the external
               // using code
               NativeMethods.ReleasePVQueueItem(m_pItem);
               // Zeroing makes a later finalizer run a no-op after explicit Dispose.
               m_pItem = (PVQueueItem*)0;
            }
        }

		~PVQueueItemM() { DoFinalize(); }

		//////////////////////
		//    Marshaling    //
		//////////////////////
        public static unsafe String ConvertUTF8ToUnicodeString(sbyte* inUTF8String)
        {
            String ret = "";
            try
            {
                if (inUTF8String == null)
                {
                    return "";
                }

                // figure out length of null terminated string and use as encoding parameter to overload of
                // Encoding.GetString() method; see http://stackoverflow.com/questions/1513437/managed-wrapper-with-pointer-to-utf-8-c-char-string-how-to-marshal/12874264#12874264
                sbyte* pEnd = inUTF8String;
                // Counts bytes up to the terminator; e.g. "abc\0" gives numBytes 3, and multibyte
                // UTF-8 sequences are counted in bytes, not characters.
                while (*pEnd != '\0')
                    pEnd++;
		        int numBytes = (int) (pEnd - inUTF8String);
                ret = new String(inUTF8String, 0, numBytes, System.Text.Encoding.UTF8);
            }
            catch (System.Exception)
            {
                // Any decoding failure yields an empty string rather than propagating, so callers
                // cannot tell failure from an empty value.
                Debug.WriteLine("Error");
            }
            return ret;
        }

		//////////////////////
		//   Properties     //
		//////////////////////
        public unsafe String Title
        {
            get
            {
                return m_pItem != (PVQueueItem*)0 ?
                   ConvertUTF8ToUnicodeString(NativeMethods.GetPVQueueItemTitle(m_pItem))
                   : "";
            }
        }
        public unsafe String Artist
        {
            get
            {
                return m_pItem != (PVQueueItem*)0 ?
                   ConvertUTF8ToUnicodeString(NativeMethods.GetPVQueueItemArtist(m_pItem))
                   : "";
            }
        }
        public unsafe String ThumbnailURI
        {
            get
            {
                return m_pItem != (PVQueueItem*)0 ?
                   ConvertUTF8ToUnicodeString(NativeMethods.GetPVQueueItemThumbnailURI(m_pItem))
                   : "";
            }
        }


        //////////////////////
        //    Disposable    //
        //////////////////////
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            // Both paths return the single native reference, since it leaks otherwise if callers
            // never Dispose.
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
        protected unsafe PVQueueItem* m_pItem; // the native queue item
    }
}
