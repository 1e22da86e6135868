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

		/// <summary>
		/// Private and the only constructor, so the native pointer is never assigned here and stays
		/// zero unless set elsewhere in the class.
		/// </summary>
		private PVMetadataParserM() {}

		// actual finalizer code; belongs in finalizer, but should be callable from a non-destructor
		// designated Dispose method (it is up to the caller to be sure that there are no other references
		// to this instance at the time this is called)
		private void DoFinalize()
		{
			if (m_pMetadataParser != (PVMetadataParser*) 0)
			   NativeMethods.DestroyPVMetadataParser(m_pMetadataParser);
		}

		public unsafe String CurrentTitle
		{
			get
			{
				// The native result is read as a null-terminated char pointer by the String
				// constructor, not decoded as UTF-8 like the renderer strings are.
				return m_pMetadataParser != (PVMetadataParser*)0 ?
				   new String(NativeMethods.GetPVMetadataParserCurrentTitle(m_pMetadataParser))
				   : "";
			}
		}
		public unsafe String CurrentArtist
		{
			get
			{
				return m_pMetadataParser != (PVMetadataParser*)0 ?
				   new String(NativeMethods.GetPVMetadataParserCurrentArtist(m_pMetadataParser))
				   : "";
			}
		}
		public unsafe String CurrentAlbum
		{
			get
			{
				return m_pMetadataParser != (PVMetadataParser*)0 ?
				   new String(NativeMethods.GetPVMetadataParserCurrentAlbum(m_pMetadataParser))
				   : "";
			}
		}
		public unsafe String CurrentThumbnailURI
		{
			get
			{
				return m_pMetadataParser != (PVMetadataParser*)0 ?
				   new String(NativeMethods.GetPVMetadataParserCurrentThumbnailURI(m_pMetadataParser))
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
		/// The native parser is destroyed only when disposing is true; the pointer is left as it
		/// was afterwards, so a second Dispose call passes it to the destroy call again.
		/// </summary>
		protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
			if (disposing) {
				if (m_pMetadataParser != (PVMetadataParser*)0)
					NativeMethods.DestroyPVMetadataParser(m_pMetadataParser);
			}
		}
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
