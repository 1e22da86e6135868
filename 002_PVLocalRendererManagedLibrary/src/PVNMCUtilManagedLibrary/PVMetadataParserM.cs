using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PVNMCUtilManagedLibrary
{
	// note: this class requires an unsafe context; be sure to mark your project to allow this using the
	// option at build
	public unsafe class PVMetadataParserM : IDisposable
	{
		private static Encoding utf8 = System.Text.Encoding.UTF8;
		private static Encoding unicode = System.Text.Encoding.Unicode;

		/// <summary>
		/// Zero means no native parser; every property falls back to an empty string or 0 while
		/// this holds.
		/// </summary>
		private unsafe PVMetadataParser* m_pMetadataParser = (PVMetadataParser*) 0; // native metadata parser

		private PVMetadataParserM() {}

		/// <summary>
		/// Parses the metadata (a DIDL-Lite item); null metadata gives no native parser.
		/// </summary>
		public PVMetadataParserM(String metadata) {
			if (metadata != null)
			{
				IntPtr sbyteBuf = Marshal.StringToCoTaskMemUTF8(metadata);
				m_pMetadataParser = NativeMethods.CreatePVMetadataParser((sbyte*)(void*) sbyteBuf);
				Marshal.FreeCoTaskMem(sbyteBuf);
			}
		}

		// actual finalizer code; belongs in finalizer, but should be callable from a non-destructor
		// designated Dispose method (it is up to the caller to be sure that there are no other references
		// to this instance at the time this is called)
		private void DoFinalize()
		{
			if (m_pMetadataParser != (PVMetadataParser*) 0)
			   NativeMethods.DestroyPVMetadataParser(m_pMetadataParser);
			m_pMetadataParser = (PVMetadataParser*) 0;
		}

		~PVMetadataParserM() { DoFinalize(); }

		public unsafe String CurrentTitle
		{
			get
			{
				// The native result is a null-terminated UTF-8 string, like the renderer strings.
				return m_pMetadataParser != (PVMetadataParser*)0 ?
				   Marshal.PtrToStringUTF8((IntPtr)NativeMethods.GetPVMetadataParserCurrentTitle(m_pMetadataParser))
				   : "";
			}
		}
		public unsafe String CurrentArtist
		{
			get
			{
				return m_pMetadataParser != (PVMetadataParser*)0 ?
				   Marshal.PtrToStringUTF8((IntPtr)NativeMethods.GetPVMetadataParserCurrentArtist(m_pMetadataParser))
				   : "";
			}
		}
		public unsafe String CurrentAlbum
		{
			get
			{
				return m_pMetadataParser != (PVMetadataParser*)0 ?
				   Marshal.PtrToStringUTF8((IntPtr)NativeMethods.GetPVMetadataParserCurrentAlbum(m_pMetadataParser))
				   : "";
			}
		}
		public unsafe String CurrentThumbnailURI
		{
			get
			{
				return m_pMetadataParser != (PVMetadataParser*)0 ?
				   Marshal.PtrToStringUTF8((IntPtr)NativeMethods.GetPVMetadataParserCurrentThumbnailURI(m_pMetadataParser))
				   : "";
			}
		}
		public unsafe int CurrentImageOrientation
		{
			get
			{
				return m_pMetadataParser != (PVMetadataParser*)0 ?
				   NativeMethods.GetPVMetadataParserCurrentOrientation(m_pMetadataParser)
				   : 0;
			}
		}
		/// <summary>
		/// The MIME type of the resource with this URL (from its protocolInfo), or "".
		/// </summary>
		public unsafe String GetMimeTypeForURL(String url)
		{
			if (m_pMetadataParser == (PVMetadataParser*)0 || url == null)
				return "";
			IntPtr sbyteBuf = Marshal.StringToCoTaskMemUTF8(url);
			String mimeType = Marshal.PtrToStringUTF8((IntPtr)NativeMethods.GetPVMetadataParserMimeTypeForURL(m_pMetadataParser, (sbyte*)(void*) sbyteBuf));
			Marshal.FreeCoTaskMem(sbyteBuf);
			return mimeType;
		}
		/// <summary>
		/// Dispose(true) destroys the native parser, else the finalizer does; the pointer is zeroed
		/// afterwards, so a second Dispose call does nothing.
		/// </summary>
		protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
			if (disposing) {
				DoFinalize();
			}
		}
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
