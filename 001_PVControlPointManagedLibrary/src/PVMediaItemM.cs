/*
 * Wraps one native media item pointer and shows its metadata as managed properties, with text read
 * through UTF-8 conversion and written back through SetNativeString. CreateItem is the factory:
 * container and video-broadcast items go to PVMediaItemContainerM, and all other items get a plain
 * wrapper. Each wrapper built from a pointer takes a reference on it, gets the next sequential ID
 * and is entered into a static registry of weak references, so GetMediaItemFromID can find it
 * again. Dispose gives the native reference back and removes the registry entry. PropertyChanged
 * is raised by some setters and by MetadataUpdated when album art bytes arrive.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.ComponentModel;


namespace PVControlPointManagedLibrary
{
    /// <summary>
    /// The native reference taken in the pointer constructor is given back only by NativeDestruct,
    /// which only Dispose(bool) calls.
    /// </summary>
    public unsafe class PVMediaItemM : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// While this is null, every getter returns its fallback ("Error", "Unk", 0, false, null or
        /// UNKNOWN) and every setter does nothing.
        /// </summary>
        protected unsafe PVMediaItem *m_pItem;
        protected BitmapSource m_thumbnail = null;
        protected int m_ID;
        /// <summary>
        /// Raised before it is assigned, so the first wrapper gets ID 1, the second gets 2, and so
        /// on. An ID of 0 means the parameterless constructor was used.
        /// </summary>
        protected static int s_lastMediaItemID = 0;
        /// <summary>
        /// Weak references let wrappers be collected while still listed. Lookups skip dead entries,
        /// and only NativeDestruct removes one.
        /// </summary>
        protected static readonly List<WeakReference> s_mediaItemList = new List<WeakReference>();
        protected static Encoding utf8 = Encoding.UTF8;
        protected static Encoding unicode = Encoding.Unicode;

        /// <summary>
        /// pItem is dereferenced at once, so it must not be null. The caller keeps its own
        /// reference: the list constructor releases its copy right after this call, and the
        /// wrapper's AddRef keeps the item alive.
        /// </summary>
        public static PVMediaItemM CreateItem(PVMediaItem* pItem)
        {
            if (pItem->GetType() == PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_CONTAINER
                || pItem->GetType() == PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_VIDEO_BROADCAST)
                return PVMediaItemContainerM.GetContainer((PVMediaItemContainer *)pItem);
            else
                return new PVMediaItemM(pItem);
        }

        /// <summary>
        /// Takes no native reference and gives no ID or registry entry, so m_ID stays 0 and
        /// GetMediaItemFromID can never return this object.
        /// </summary>
        protected unsafe PVMediaItemM()
        {
            m_pItem = null;
        }

        protected unsafe PVMediaItemM(PVMediaItem *pItem)
        {
            m_pItem = pItem;
            m_thumbnail = null;

            // Balanced by the Release in NativeDestruct. A null pointer still gets an ID and a
            // registry entry.
            if (pItem != null)
                pItem->AddRef();

            s_lastMediaItemID++;
            m_ID = s_lastMediaItemID;
            // The weak reference lets the registry find this wrapper by ID without keeping it from
            // collection.
            s_mediaItemList.Add(new WeakReference(this));
        }

        /// <summary>
        /// Nulls the pointer after Release, so a second Dispose releases nothing. For a wrapper
        /// with ID 0, no registered item matches, so the registry is left unchanged.
        /// </summary>
        unsafe void NativeDestruct()
        {
            if (m_pItem != null)
            {
                m_pItem->Release();
                m_pItem = null;
            }

            // Clean up
            int index = GetMediaItemIndexFromID(m_ID);
            if (index >= 0)
                s_mediaItemList.RemoveAt(index);
        }

        public int ID
        {
            get { return m_ID; }
        }

        /// <summary>
        /// Virtual so subclasses can supply their own name. ToString shows this value.
        /// </summary>
        public virtual unsafe string Name
        {
            get
            {
                String name;
                if (m_pItem == null)
                    name = "Error";
                else
                    name = ConvertUTF8ToUnicodeString(m_pItem->GetName());
                return name;
            }
        }

        public unsafe string Artist
        {
            get
            {
                string artist;
                if (m_pItem == null)
                    artist = "Error";
                else
                    artist = ConvertUTF8ToUnicodeString(m_pItem->GetArtist());
                return artist;
            }
        }

        public unsafe string AlbumArtist
        {
            get
            {
                string albumArtist;
                if (m_pItem == null)
                    albumArtist = "Error";
                else
                    albumArtist = ConvertUTF8ToUnicodeString(m_pItem->GetAlbumArtist());
                return albumArtist;
            }
        }

        public unsafe string Genre
        {
            get
            {
                string genre;
                if (m_pItem == null)
                    genre = "Error";
                else
                    genre = ConvertUTF8ToUnicodeString(m_pItem->GetGenre());
                return genre;
            }
        }

        /// <summary>
        /// Receives a zero-terminated UTF-8 buffer that stays valid only for the length of the
        /// call.
        /// </summary>
        protected delegate void NativeStringSetter(sbyte* value);

        /// <summary>
        /// Hands the value to the native setter as UTF-8 and raises the change; does nothing when
        /// no native item is held.
        /// </summary>
        protected unsafe void SetNativeString(string value, string propertyName, NativeStringSetter setter)
        {
            if (m_pItem != null)
            {
                // Allocates a zero-terminated UTF-8 copy in COM task memory. For example, "Café"
                // becomes 5 bytes plus the terminator, because é takes two bytes.
                IntPtr p = Marshal.StringToCoTaskMemUTF8(value);
                setter((sbyte*)p);
                // The buffer is freed as soon as the setter returns, so native code that keeps the
                // value has to copy it first.
                Marshal.FreeCoTaskMem(p);
                // Raised only after the native setter has run. With no native item, the whole call
                // is skipped and nothing is raised.
                NotifyPropertyChanged(propertyName);
            }
        }

        public unsafe string Album
        {
            get
            {
                string album;
                if (m_pItem == null)
                    album = "Error";
                else
                    album = ConvertUTF8ToUnicodeString(m_pItem->GetAlbum());
                return album;
            }
            // The lambda reads m_pItem when SetNativeString invokes it, which happens only after
            // the null check there.
            set { SetNativeString(value, "Album", s => m_pItem->SetAlbum(s)); }
        }
        
        public unsafe string Folder
        {
            get 
            {
                string folder;
                if (m_pItem == null)
                    folder = "Error";
                else
                    folder = ConvertUTF8ToUnicodeString(m_pItem->GetFolder());
                return folder;
            }
            set { SetNativeString(value, "Folder", s => m_pItem->SetFolder(s)); }
        }

        public unsafe string Description
        {
            get
            {
                string descr;
                if (m_pItem == null)
                    descr = "Error";
                else
                    descr = ConvertUTF8ToUnicodeString(m_pItem->GetDescription());
                return descr;
            }
        }

        public unsafe string Keywords
        {
            get
            {
                string keywords;
                if (m_pItem == null)
                    keywords = "Error";
                else
                    keywords = ConvertUTF8ToUnicodeString(m_pItem->GetKeywords());
                return keywords;
            }
        }

        public unsafe string Creator
        {
            get
            {
                string creator;
                if (m_pItem == null)
                    creator = "Error";
                else
                    creator = ConvertUTF8ToUnicodeString(m_pItem->GetCreator());
                return creator;
            }
            set { SetNativeString(value, "Creator", s => m_pItem->SetCreator(s)); }
        }

        public unsafe string Author
        {
            get
            {
                string author;
                if (m_pItem == null)
                    author = "Error";
                else
                    author = ConvertUTF8ToUnicodeString(m_pItem->GetAuthor());
                return author;
            }
            set { SetNativeString(value, "Author", s => m_pItem->SetAuthor(s)); }
        }

        public unsafe string Composer
        {
            get
            {
                string composer;
                if (m_pItem == null)
                    composer = "Error";
                else
                    composer = ConvertUTF8ToUnicodeString(m_pItem->GetComposer());
                return composer;
            }
            set { SetNativeString(value, "Composer", s => m_pItem->SetComposer(s)); }
        }

        public unsafe string Date
        {

            get
            {
                string date;
                if (m_pItem == null)
                    date = "Error";
                else
                    date = ConvertUTF8ToUnicodeString(m_pItem->GetDate());
                return date;
            }
        }

        public unsafe int Year
        {
            get
            {
                int year;
                if (m_pItem == null)
                    year = 0;
                else
                    year = m_pItem->GetYear();
                return year;
            }
        }

        public unsafe int DiscNumber
        {
            get
            {
                int n;
                if (m_pItem == null)
                    n = 0;
                else
                    n = m_pItem->GetDiscNumber();
                return n;
            }
            // Writes straight to the native item without raising PropertyChanged, unlike the
            // Rating setter and the string setters.
            set
            {
                if (m_pItem != null) m_pItem->SetDiscNumber(value);
            }
        }

        public unsafe int TrackNumber
        {
            get
            {
                int n;
                if (m_pItem == null)
                    n = 0;
                else
                    n = m_pItem->GetTrackNumber();
                return n;
            }
            set
            {
                if (m_pItem != null) m_pItem->SetTrackNumber(value);
            }
        }


        public unsafe int Rating
        {
            get
            {
                int r;
                if (m_pItem == null)
                    r = 0;
                else
                    r = m_pItem->GetRating();
                return r;
            }
            set
            {
                if (m_pItem != null)
                {
                    m_pItem->SetRating(value);
                    // Raised only when a native item was present to receive the value.
                    NotifyPropertyChanged("Rating");
                }
            }
        }

        /// <summary>
        /// Builds the string with new string directly instead of ConvertUTF8ToUnicodeString, as
        /// FileType, Resolution, ItemURI, ThumbnailURI, UniqueID and MimeType also do.
        /// </summary>
        public unsafe string LastPlayedTime
        {
            get
            {
                string lastPlayedTime;
                if (m_pItem == null)
                    lastPlayedTime = "Error";
                else
                    lastPlayedTime = new string(m_pItem->GetLastPlayedTime());
                return lastPlayedTime;
            }
        }

        public unsafe int PlayCount
        {
            get
            {
                int playCount;
                if (m_pItem == null)
                    playCount = 0;
                else
                    playCount = m_pItem->GetPlayCount();
                return playCount;
            }
        }

        public unsafe int FileSize
        {
            get
            {
                int fileSize;
                if (m_pItem == null)
                    fileSize = 0;
                else
                    fileSize = m_pItem->GetMediaItemSize();
                return fileSize;
            }
        }

        public unsafe string FileType
        {
            get
            {
                string fType;
                if (m_pItem == null)
                    fType = "Error";
                else
                    fType = new string(m_pItem->GetFileType());
                return fType;
            }
        }

        /// <summary>
        /// Falls back to "Unk" rather than the "Error" used by the other text getters.
        /// </summary>
        public unsafe string Resolution
        {
            get
            {
                string resolution;
                if (m_pItem == null)
                    resolution = "Unk";
                else
                    resolution = new string(m_pItem->GetResolution());
                return resolution;
            }
        }

        public unsafe int ImageOrientation
        {
            get
            {
                int imageOrientation;
                if (m_pItem == null)
                    imageOrientation = 0;
                else
                    imageOrientation = m_pItem->GetImageOrientationM();
                return imageOrientation;
            }
        }

        public unsafe bool IsOnlineItem
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool online;
                if (m_pItem == null)
                    online = false;
                else
                    online = m_pItem->IsOnline();
                return online;
            }
        }

        public unsafe bool CanPlayItem
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool play;
                if (m_pItem == null)
                    play = false;
                else
                    play = (m_pItem->m_CanPlayItem != 0);
                return play;
            }
        }

        /// <summary>
        /// Returns null without a native item, unlike most text getters, which return "Error".
        /// Thumbnail depends on this null for ThumbnailURI.
        /// </summary>
        public unsafe string ItemURI
        {
            get
            {
                string uri;
                if (m_pItem == null)
                    uri = null;
                else
                    uri = new string(m_pItem->GetItemURI());
                return uri;
            }
        }

        public unsafe string ThumbnailURI
        {
            get
            {
                string uri;
                if (m_pItem == null)
                    uri = null;
                else
                    uri = new string(m_pItem->GetThumbnailURI());
                return uri;
            }
        }


        public unsafe string UniqueID
        {
            get
            {
                string id;
                if (m_pItem == null)
                    id = "Error";
                else
                    id = new string(m_pItem->GetUniqueID());
                return id;
            }
        }

        /// <summary>
        /// The UniqueId of the server the item comes from.
        /// </summary>
        public unsafe string ServerID
        {
            get
            {
                string id;
                if (m_pItem == null)
                    id = "Error";
                else
                    id = ConvertUTF8ToUnicodeString(m_pItem->GetServerID());
                return id;
            }
        }

        /// <summary>
        /// Loaded once from ThumbnailURI; null when the item has no thumbnail.
        /// </summary>
        public BitmapSource Thumbnail
        {
            // Reads ThumbnailURI on every call but loads an image only while no image is cached. A
            // null or empty URI returns null without trying.
            get
            {
                string uri = ThumbnailURI;
                if (m_thumbnail == null && !String.IsNullOrEmpty(uri))
                {
                    try
                    {
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.UriSource = new Uri(uri);
                        // Decodes to 160 pixels wide. With only the width set, the height follows
                        // the aspect ratio, which keeps memory small.
                        image.DecodePixelWidth = 160;
                        // OnLoad keeps the decoded pixels in memory once loading finishes.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.EndInit();
                        // A frozen BitmapSource is read-only and can be used from threads other
                        // than the one that created it.
                        image.Freeze();
                        m_thumbnail = image;
                    }
                    catch (Exception)
                    {
                    }
                }
                // After a failed load this is still null, so the next get tries again. After a
                // successful load, the cached image is returned from then on.
                return m_thumbnail;
            }
        }

        /// <summary>
        /// The cast assumes MEDIA_ITEM_M_TYPE uses the same numeric values as the native
        /// MEDIA_ITEM_TYPE.
        /// </summary>
        public unsafe MEDIA_ITEM_M_TYPE Type
        {
            get
            {
                MEDIA_ITEM_M_TYPE t;
                if (m_pItem == null)
                    t = MEDIA_ITEM_M_TYPE.UNKNOWN;
                else
                    t = (MEDIA_ITEM_M_TYPE)m_pItem->GetType();
                return t;
            }
        }

        public unsafe string MimeType
        {
            get
            {
                string type;
                if (m_pItem == null)
                    type = "Error";
                else
                    type = new string(m_pItem->GetMimeType());
                return type;
            }
        }

        /// <summary>
        /// Returns the held pointer without AddRef, so it is valid only until Dispose. NativeList
        /// hands it to the native list's Add.
        /// </summary>
        public unsafe PVMediaItem* NativeItem
        {
            get
            {
                return m_pItem;
            }
        }

        public unsafe bool IsContainer
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool cont;
                if (m_pItem == null)
                    cont = false;
                else
                    cont = m_pItem->IsContainer();
                return cont;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}", Name);
        }

        public unsafe void CancelMetadataRequests()
        {
            if (m_pItem != null)
                m_pItem->CancelMetadataRequests();
        }

        public unsafe void ElevateMetadataRequests()
        {
            if (m_pItem != null)
                m_pItem->ElevateMetadataRequests();
        }

        /// <summary>
        /// metadataFields is a bit mask. Only the ALBUM_ART_BYTES bit raises a change, and only for
        /// Thumbnail; all other bits are ignored. m_thumbnail is not cleared here, so a reread
        /// loads only if no image was cached before.
        /// </summary>
        public unsafe void MetadataUpdated(uint metadataFields)
        {
            if ((metadataFields & (uint)MEDIA_SERVER_FIELD_TYPE.ALBUM_ART_BYTES) != 0)
            {
                raise_PropertyChanged(this, new PropertyChangedEventArgs("Thumbnail"));
            }
        }
        /// <summary>
        /// Returns null when the ID is not listed or its wrapper has been collected. A Target that
        /// becomes null after the IsAlive check also casts to null.
        /// </summary>
        public static PVMediaItemM GetMediaItemFromID(int id)
        {
            int index = GetMediaItemIndexFromID(id);
            if (index >= 0)
            {
                WeakReference weakRef = s_mediaItemList[index];
                if (weakRef.IsAlive)
                    return (PVMediaItemM)weakRef.Target;
            }
            return null;
        }

        /// <summary>
        /// Null input gives "". Otherwise the loop counts bytes up to the zero terminator, and that
        /// count is decoded as UTF-8. For example, bytes 43 61 66 C3 A9 00 give length 5 and the
        /// 4-character "Café". A decoding exception is logged and also returns "".
        /// </summary>
        public static unsafe string ConvertUTF8ToUnicodeString(sbyte* inUTF8String)
        {
            try
            {
                if (inUTF8String == null)
                    return "";
                // Get the length of the input string.
                sbyte* pCur = inUTF8String;
                while (*pCur != 0)
                    pCur++;

                int length = (int)(pCur - inUTF8String);
                return new string(inUTF8String, 0, length, utf8);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error");
            }
            return "";

        }
        
        /// <summary>
        /// Linear scan that returns the first live entry whose ID matches, or -1. Collected entries
        /// are passed over, not removed.
        /// </summary>
        protected static int GetMediaItemIndexFromID(int id)
        {
            for (int i = 0; i < s_mediaItemList.Count; i++)
            {
                WeakReference weakRef = s_mediaItemList[i];
                if (weakRef.IsAlive)
                {
                    PVMediaItemM item = (PVMediaItemM)weakRef.Target;
                    if (item != null)
                    {
                        if (item.m_ID == id)
                            return i;
                    }
                }
            }
            return -1;
        }

        #region INotifyPropertyChanged Members

        public virtual event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copying the delegate first means a handler removed between the null check and the call
        /// cannot cause a null invoke. Handlers run on the calling thread.
        /// </summary>
        protected virtual void raise_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(sender, args);
        }

        protected void NotifyPropertyChanged(String info)
        {
            raise_PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        #endregion

        /// <summary>
        /// isExplicitCall is not checked, so both paths release the native item and the registry
        /// entry.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool isExplicitCall)
        {
            NativeDestruct();
        }

        #region IDisposable Members

        /// <summary>
        /// Safe to repeat: on the second call, m_pItem is null and the ID lookup finds nothing to
        /// remove.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
