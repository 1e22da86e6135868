/*
 * Holds a pointer to a native metadata parser and reads its current title, artist, album,
 * thumbnail URI and image orientation through exports of PVNetMedia_i.dll. Each getter checks the
 * pointer first and returns "" or 0 when it is null. Dispose(true) destroys the native parser and
 * clears the pointer, and every getter after that falls back the same way. The only constructor is
 * private and leaves the pointer null.
 */
using System.Runtime.InteropServices;
using System;
using System.Text;

namespace PVNMCUtilManagedLibrary
{
    public unsafe class PVMetadataParserM : IDisposable
    {
        private static Encoding utf8 = Encoding.UTF8;
        private static Encoding unicode = Encoding.Unicode;

        /// <summary>
        /// Null means there is no native parser: getters return their fallbacks and Dispose frees
        /// nothing.
        /// </summary>
        unsafe PVMetadataParser* m_pMetadataParser = null;

        /// <summary>
        /// Private, so instances can only be created inside this class, and the pointer starts out
        /// null.
        /// </summary>
        private PVMetadataParserM()
        {
            
        }

        void NativeDestruct()
        {
            if (m_pMetadataParser != null)
                DestroyPVMetadataParserM(m_pMetadataParser);
        }


        /// <summary>
        /// Each export takes the parser pointer. The string exports return zero-terminated bytes,
        /// which the getters copy into managed strings with new string.
        /// </summary>
        [DllImport("PVNetMedia_i.dll",CharSet = CharSet.Ansi)]
        private static extern void DestroyPVMetadataParserM(PVMetadataParser* pMetadataParser);

        [DllImport("PVNetMedia_i.dll", CharSet = CharSet.Ansi)]
        private static extern sbyte* GetTitle(PVMetadataParser* pMetadataParser);

        [DllImport("PVNetMedia_i.dll", CharSet = CharSet.Ansi)]
        private static extern sbyte* GetArtist(PVMetadataParser* pMetadataParser);

        [DllImport("PVNetMedia_i.dll", CharSet = CharSet.Ansi)]
        private static extern sbyte* GetAlbumName(PVMetadataParser* pMetadataParser);

        [DllImport("PVNetMedia_i.dll", CharSet = CharSet.Ansi)]
        private static extern sbyte* GetThumbnailURI(PVMetadataParser* pMetadataParser);

        [DllImport("PVNetMedia_i.dll", CharSet = CharSet.Ansi)]
        private static extern int GetImageOrientationM(PVMetadataParser* pMetadataParser);




        /// <summary>
        /// Copies the native text again on every read, so the returned string never shares memory
        /// with the parser.
        /// </summary>
        public string CurrentTitle
        {
            get
            {
                
                string title;
                if (m_pMetadataParser == null)
                    title = "";
                else
                    title = new string(GetTitle(m_pMetadataParser));
                return title;
            }
        }

        public string CurrentArtist
        {
            get
            {
                string artist;
                if (m_pMetadataParser == null)
                    artist = "";
                else
                    artist = new string(GetArtist(m_pMetadataParser));
                return artist;
            }
        }

        public string CurrentAlbum
        {
            get
            {
                string album;
                if (m_pMetadataParser == null)
                    album = "";
                else
                    album = new string(GetAlbumName(m_pMetadataParser));
                return album;
            }
        }

        public string CurrentThumbnailURI
        {
            get
            {
                string thumbnailURI;
                if (m_pMetadataParser == null)
                    thumbnailURI = "";
                else
                    thumbnailURI = new string(GetThumbnailURI(m_pMetadataParser));
                return thumbnailURI;
            }
        }

        /// <summary>
        /// Gives 0 when there is no parser. Otherwise it returns the native value unchanged.
        /// </summary>
        public int CurrentImageOrientation
        {
            get
            {
                int orientation;
                if (m_pMetadataParser == null)
                    orientation = 0;
                else
                    orientation = GetImageOrientationM(m_pMetadataParser);
                return orientation;
            }
        }

        /// <summary>
        /// Only an explicit call frees the native parser, and clears the pointer so that a second
        /// call or a later getter does not use it. A call with false leaves the pointer alone.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool isExplicitCall)
        {
            if (isExplicitCall)
            {
                if (m_pMetadataParser != null)
                    DestroyPVMetadataParserM(m_pMetadataParser);
                // Cleared even when it was already null, so a repeated Dispose calls
                // DestroyPVMetadataParserM at most once.
                m_pMetadataParser = null;
            }
        }




        #region IDisposable Members

        /// <summary>
        /// Passes true, so this is the path that frees the native parser. GC.SuppressFinalize then
        /// marks the object as needing no finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
