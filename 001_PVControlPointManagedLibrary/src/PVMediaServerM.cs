/*
 * Wraps a native media server pointer in a managed object, adding a native reference on
 * construction and releasing it in Dispose or the finalizer. Each member that passes the pointer
 * to native code first tests it for null. When it is null, the member returns a fixed fallback
 * ("Error", an empty string, 0, false, -1 or null) or does nothing. String arguments are
 * marshalled to UTF-8 in CoTaskMem buffers that are freed right after the native call, and native
 * UTF-8 results are converted back through PVMediaItemM. Every native item list goes through
 * WrapList, which wraps, parents and releases each entry and then frees the list.
 */
using System;
using System.Runtime.InteropServices;
using static PVControlPointManagedLibrary.NativeMethods;

namespace PVControlPointManagedLibrary
{
    /// <summary>
    /// Managed view of a native media server. It holds one native reference and registers for the
    /// server's events, which arrive on a native thread and are passed on through MediaServerEvent.
    /// Requests (Browse, Search, GetSingleItem, RefreshMediaTypesList, UploadItem) return a request
    /// ID; the results arrive as events carrying that ID and are read with GetItemsForRequest.
    /// </summary>
    public unsafe class PVMediaServerM : IDisposable
    {
        /// <summary>
        /// Special-folder keys, each a media type followed by a starred name. Passed as
        /// specialFolder to GetContainerBookmark, a key is marshalled to UTF-8 and the server
        /// answers with the matching container name or null.
        /// </summary>
        public const string SPECIAL_FOLDER_ALL_MUSIC_M = "Music/*alltracks";
        public const string SPECIAL_FOLDER_ALL_PHOTOS_M = "Photo/*allpictures";
        public const string SPECIAL_FOLDER_ALL_VIDEOS_M = "Video/*allvideos";
        public const string SPECIAL_FOLDER_MUSIC_ALBUMS_M = "Music/*album";

        /// <summary>
        /// Single-bit flags that combine in the UploadCapabilities mask. A server reporting 0x5
        /// accepts music (0x1) and video (0x4) but not photos, which (mask &amp;
        /// UPNP_UPLOAD_PHOTO_M) != 0 would test.
        /// </summary>
        public const int UPNP_UPLOAD_MUSIC_M = 0x1;
        public const int UPNP_UPLOAD_PHOTO_M = 0x2;
        public const int UPNP_UPLOAD_VIDEO_M = 0x4;

        /// <summary>
        /// The native server this wrapper holds a reference to. It is null when the wrapper was
        /// constructed with null and after Dispose, and every member that calls the native server
        /// tests it first.
        /// </summary>
        private PVMediaServer* m_pServer;
        /// <summary>
        /// Keeps the callback delegate reachable while the native server holds its function
        /// pointer. Dispose frees it only after the native callback has been cleared.
        /// </summary>
        private GCHandle m_hCallbackDelegate;
        /// <summary>
        /// Shared by all instances and filled on the first read of LoadingItem, so every server
        /// hands out the same placeholder object.
        /// </summary>
        private static PVMediaItemM s_loadingItem;

        /// <summary>
        /// Handlers run synchronously inside ServerEventCallback, so the calling native thread
        /// waits until each subscriber returns.
        /// </summary>
        public event MediaServerEventHandler MediaServerEvent;

        public PVMediaServerM(PVMediaServer* pServer)
        {
            // Stored even when null, so a wrapper around no server still answers every member with
            // its fallback value.
            m_pServer = pServer;
            if (pServer != null)
            {
                // Adds a reference so the native server outlives this wrapper; Dispose or the
                // finalizer drops it again with PVMediaServer_release.
                PVMediaServer_addReference(pServer);
                ServerEventCallbackDelegate callback = ServerEventCallback;
                // just need to hold onto this to avoid garbage collecting the delegate
                m_hCallbackDelegate = GCHandle.Alloc(callback);
                // The private pointer is null because the callback reaches this instance through
                // the delegate's target, not through pPrivate.
                PVMediaServer_setCallback(pServer, callback, null);
            }
        }

        /// <summary>
        /// Runs only when Dispose was not called. It still clears the callback, releases the native
        /// reference and frees the handle, because Dispose(bool) does the same cleanup for either
        /// value of disposing.
        /// </summary>
        ~PVMediaServerM()
        {
            Dispose(false);
        }

        /// <summary>
        /// Called by the native server for each event. The event field is copied to a local first,
        /// so a handler removed between the test and the call cannot leave a null delegate to
        /// invoke. A new PVMediaServerEventM wraps pEvent on every call, and true is returned
        /// whether or not anyone is listening.
        /// </summary>
        private bool ServerEventCallback(PVMediaServerEvent* pEvent, void* pPrivate)
        {
            MediaServerEventHandler handler = MediaServerEvent;
            if (handler != null)
            {
                handler(this, new PVMediaServerEventM(pEvent));
            }
            return true;
        }

        /// <summary>
        /// The placeholder item that lazily loaded lists show for entries not loaded yet.
        /// </summary>
        public static PVMediaItemM LoadingItem
        {
            get
            {
                // Only the first read calls native code; later reads return the cached wrapper.
                if (s_loadingItem == null)
                {
                    PVMediaItem* pItem = PVMediaServer_getLoadingItem();
                    s_loadingItem = PVMediaItemM.CreateItem(pItem);
                    // The native reference from PVMediaServer_getLoadingItem is dropped once it is
                    // wrapped, the same hand-off WrapList uses for list items.
                    pItem->Release();
                }
                return s_loadingItem;
            }
        }

        /// <summary>
        /// Compares pointers only. After Dispose m_pServer is null, so a disposed wrapper matches
        /// only a null pointer.
        /// </summary>
        public bool WrapsNative(PVMediaServer* pServer)
        {
            return m_pServer == pServer;
        }

        #region Identity and capabilities

        public string Name
        {
            // Identity strings fall back to "Error" when there is no server, while BaseURL below
            // falls back to an empty string.
            get { return m_pServer == null ? "Error" : PVMediaItemM.ConvertUTF8ToUnicodeString(PVMediaServer_getName(m_pServer)); }
        }

        public string UniqueId
        {
            get { return m_pServer == null ? "Error" : PVMediaItemM.ConvertUTF8ToUnicodeString(PVMediaServer_getUniqueId(m_pServer)); }
        }

        public string Manufacturer
        {
            get { return m_pServer == null ? "Error" : PVMediaItemM.ConvertUTF8ToUnicodeString(PVMediaServer_getManufacturer(m_pServer)); }
        }

        public string BaseURL
        {
            get { return m_pServer == null ? "" : PVMediaItemM.ConvertUTF8ToUnicodeString(PVMediaServer_getBaseURL(m_pServer)); }
        }

        /// <summary>
        /// Capability strings are returned upper case, as the grid compares them with its upper
        /// case column names.
        /// </summary>
        public string SortCapabilities
        {
            // With no server the result is an empty string rather than null, so callers see no
            // capabilities.
            get { return m_pServer == null ? "" : PVMediaItemM.ConvertUTF8ToUnicodeString(PVMediaServer_getSortCapabilities(m_pServer)).ToUpper(); }
        }

        public string EditCapabilities
        {
            get { return m_pServer == null ? "" : PVMediaItemM.ConvertUTF8ToUnicodeString(PVMediaServer_getEditCapabilities(m_pServer)).ToUpper(); }
        }

        /// <summary>
        /// A mask of UPNP_UPLOAD_MUSIC_M, UPNP_UPLOAD_PHOTO_M and UPNP_UPLOAD_VIDEO_M.
        /// </summary>
        public int UploadCapabilities
        {
            // 0 when there is no server, meaning no media type can be uploaded.
            get { return m_pServer == null ? 0 : PVMediaServer_getUploadCapabilities(m_pServer); }
        }

        public bool IsLocal
        {
            get { return m_pServer != null && PVMediaServer_isLocal(m_pServer); }
        }

        public bool IsBeamServer
        {
            get { return m_pServer != null && PVMediaServer_isBeamServer(m_pServer); }
        }

        public bool IsRalvizaServer
        {
            get { return m_pServer != null && PVMediaServer_isRalvizaServer(m_pServer); }
        }

        public bool HandlesPlaylists
        {
            get { return m_pServer != null && PVMediaServer_handlesPlaylists(m_pServer); }
        }

        public bool ScanContentInProgress
        {
            get { return m_pServer != null && PVMediaServer_scanContentInProgress(m_pServer); }
        }

        public bool SendProgressUpdateEvents
        {
            // Write-only: the value goes to the native server and is not kept on the managed side,
            // so it cannot be read back here.
            set
            {
                if (m_pServer != null)
                    PVMediaServer_setSendProgressUpdateEvents(m_pServer, value);
            }
        }

        /// <summary>
        /// Fills the caller's object instead of returning a value; with no server both versions are
        /// set to 0.
        /// </summary>
        public void GetVersion(ServerVersionInfo versionInfo)
        {
            int major = 0, minor = 0;
            if (m_pServer != null)
                PVMediaServer_getVersion(m_pServer, &major, &minor);
            versionInfo.majorVersion = major;
            versionInfo.minorVersion = minor;
        }

        public string GetTranslatedStringForKey(string key)
        {
            // Returns the key unchanged when there is no server or the key is null.
            if (m_pServer == null || key == null)
                return key;
            sbyte* pKey = (sbyte*)Marshal.StringToCoTaskMemUTF8(key);
            // The native answer is converted to a managed string before the key buffer is freed on
            // the next line.
            string translated = PVMediaItemM.ConvertUTF8ToUnicodeString(PVMediaServer_getTranslatedStringForKey(m_pServer, pKey));
            Marshal.FreeCoTaskMem((IntPtr)pKey);
            return translated;
        }

        /// <summary>
        /// The name of the container that stands for a special folder, or null when the server has
        /// none.
        /// </summary>
        public string GetContainerBookmark(string specialFolder)
        {
            if (m_pServer == null || specialFolder == null)
                return null;
            sbyte* pName = (sbyte*)Marshal.StringToCoTaskMemUTF8(specialFolder);
            sbyte* pBookmark = PVMediaServer_getContainerBookmark(m_pServer, pName);
            // Only the marshalled key is freed here. A null bookmark pointer from the server
            // becomes a null string rather than an empty one.
            Marshal.FreeCoTaskMem((IntPtr)pName);
            return pBookmark == null ? null : PVMediaItemM.ConvertUTF8ToUnicodeString(pBookmark);
        }

        #endregion

        #region Media types and playlists

        /// <summary>
        /// The media-type containers (Music, Photo, Video) the server has.
        /// </summary>
        public PVMediaItemListM MediaTypesList
        {
            // false makes WrapList wrap each entry with CreateItem; any containers among them
            // still get this server as ParentServer.
            get { return WrapList(m_pServer == null ? null : PVMediaServer_getMediaTypesList(m_pServer), false); }
        }

        public int RefreshMediaTypesList(MEDIA_ITEM_M_TYPE mediaType)
        {
            // Returns -1 when there is no server, the same failure value the other request methods
            // use. Otherwise it returns the request ID that the events for the refreshed list will
            // carry.
            return m_pServer == null ? -1 : PVMediaServer_refreshMediaTypesList(m_pServer, (int)mediaType);
        }

        public PVMediaItemListM GetPlaylists(MEDIA_ITEM_M_TYPE mediaType)
        {
            // true makes WrapList treat every entry as a container and wrap it with GetContainer.
            return WrapList(m_pServer == null ? null : PVMediaServer_getPlaylists(m_pServer, (int)mediaType), true);
        }

        public void AddPlaylist(PVMediaItemPlaylistM playlist)
        {
            // Does nothing when the playlist has no native item; otherwise its native item is cast
            // straight to a playlist pointer.
            if (m_pServer != null && playlist.NativeItem != null)
                PVMediaServer_addPlaylist(m_pServer, (PVMediaItemPlaylist*)playlist.NativeItem);
        }

        public void DeletePlaylist(PVMediaItemPlaylistM playlist, MEDIA_ITEM_M_TYPE mediaType)
        {
            if (m_pServer != null && playlist.NativeItem != null)
                PVMediaServer_deletePlaylist(m_pServer, (PVMediaItemPlaylist*)playlist.NativeItem);
        }

        /// <summary>
        /// Wraps a native list the caller owns and frees it. Containers get this server as parent;
        /// playlists are wrapped as playlists.
        /// </summary>
        private PVMediaItemListM WrapList(PVMediaItemList* pList, bool playlists)
        {
            // A null native list gives null, not an empty list, so callers must handle both.
            if (pList == null)
                return null;
            PVMediaItemListM list = new PVMediaItemListM();
            // Count() is called on every pass; the loop itself does not change the list.
            for (int i = 0; i < pList->Count(); i++)
            {
                PVMediaItem* pItem = pList->GetItem(i);
                PVMediaItemM item = playlists ? PVMediaItemContainerM.GetContainer((PVMediaItemContainer*)pItem) : PVMediaItemM.CreateItem(pItem);
                PVMediaItemContainerM container = item as PVMediaItemContainerM;
                // Every wrapped container, playlists included, is tied to the server it came from.
                if (container != null)
                    container.ParentServer = this;
                list.Add(item);
                // The list's reference to each item is released as soon as that item is wrapped.
                // The list itself is freed only after the loop has read every entry.
                pItem->Release();
            }
            PVMediaItemList_Public.FreeItemList(pList);
            return list;
        }

        #endregion

        #region Requests

        public int Browse(string containerId, int startIndex, int numItems, int pageSize, int preFetchSize,
            MEDIA_SERVER_CHILD_TYPE childType, uint requestedData, string sortCriteria)
        {
            // Returns -1 without marshalling anything when there is no server.
            if (m_pServer == null)
                return -1;
            // A null containerId or sortCriteria is marshalled to a null pointer, and
            // FreeCoTaskMem on that does nothing, so null strings pass through to native code as
            // null. Both buffers are freed only after the native call returns; the caller then
            // waits for events that carry the returned ID.
            sbyte* pId = (sbyte*)Marshal.StringToCoTaskMemUTF8(containerId);
            sbyte* pSort = (sbyte*)Marshal.StringToCoTaskMemUTF8(sortCriteria);
            int requestID = PVMediaServer_browse(m_pServer, pId, startIndex, numItems, pageSize, preFetchSize, (int)childType, requestedData, pSort);
            Marshal.FreeCoTaskMem((IntPtr)pId);
            Marshal.FreeCoTaskMem((IntPtr)pSort);
            return requestID;
        }

        /// <summary>
        /// Searches the titles of the items of one media type.
        /// </summary>
        public int Search(MEDIA_ITEM_M_TYPE mediaType, string searchText, int searchField, int startIndex, int numItems,
            int pageSize, int preFetchSize, int requestedData, string sortCriteria)
        {
            if (m_pServer == null)
                return -1;
            // searchText and sortCriteria follow the same marshal, call and free order as in
            // Browse.
            sbyte* pText = (sbyte*)Marshal.StringToCoTaskMemUTF8(searchText);
            sbyte* pSort = (sbyte*)Marshal.StringToCoTaskMemUTF8(sortCriteria);
            int requestID = PVMediaServer_search(m_pServer, (int)mediaType, pText, searchField, startIndex, numItems, pageSize, preFetchSize, requestedData, pSort);
            Marshal.FreeCoTaskMem((IntPtr)pText);
            Marshal.FreeCoTaskMem((IntPtr)pSort);
            return requestID;
        }

        public int GetSingleItem(string itemId, uint requestedData)
        {
            if (m_pServer == null)
                return -1;
            sbyte* pId = (sbyte*)Marshal.StringToCoTaskMemUTF8(itemId);
            int requestID = PVMediaServer_getSingleItem(m_pServer, pId, requestedData);
            Marshal.FreeCoTaskMem((IntPtr)pId);
            return requestID;
        }

        public int GetFullResultSize(int requestID)
        {
            // Returns 0 rather than -1 when there is no server, so a missing server looks like an
            // empty result.
            return m_pServer == null ? 0 : PVMediaServer_getFullResultSize(m_pServer, requestID);
        }

        /// <summary>
        /// The items of a request from startIndex; asking for items not sent yet makes the server
        /// send them in a later event.
        /// </summary>
        public PVMediaItemListM GetItemsForRequest(int requestID, int startIndex, int numItems)
        {
            // Returns null when there is no server or when the native side returns no list;
            // otherwise the items are wrapped and the native list is freed by WrapList.
            return WrapList(m_pServer == null ? null : PVMediaServer_getItemsForRequest(m_pServer, requestID, startIndex, numItems), false);
        }

        public int DuplicateItemRequest(int requestID, int startIndex, int numItems, bool prefetch)
        {
            // Returns -1 when there is no server, matching the other request methods.
            return m_pServer == null ? -1 : PVMediaServer_duplicateItemRequest(m_pServer, requestID, startIndex, numItems, prefetch);
        }

        public void SetRequestPriority(int requestID, int priority)
        {
            if (m_pServer != null)
                PVMediaServer_setRequestPriority(m_pServer, requestID, priority);
        }

        public void CancelMediaRequest(int requestID)
        {
            if (m_pServer != null)
                PVMediaServer_cancelRequest(m_pServer, requestID);
        }

        /// <summary>
        /// Copies the item to this server; progress and completion arrive as events.
        /// </summary>
        public int UploadItem(PVMediaItemM item)
        {
            return m_pServer == null || item.NativeItem == null ? -1 : PVMediaServer_uploadItem(m_pServer, item.NativeItem);
        }

        public void CancelMetadataRequest(int requestID)
        {
            // Goes through the same native cancel call as CancelMediaRequest.
            CancelMediaRequest(requestID);
        }

        public bool Reload()
        {
            return m_pServer != null && PVMediaServer_reload(m_pServer);
        }

        public void SetForceRefreshServer(bool forceRefresh)
        {
            // Only true has an effect: it forces an immediate Reload and drops its result.
            if (forceRefresh)
                Reload();
        }

        #endregion

        /// <summary>
        /// The callback is cleared before the reference is released and before the handle is freed,
        /// so the native server cannot call into a delegate that may be collected. Afterwards
        /// m_pServer is null and the handle no longer reports allocated, so a second Dispose, or
        /// the finalizer after it, does nothing more.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_pServer != null)
            {
                PVMediaServer_setCallback(m_pServer, null, null);
                PVMediaServer_release(m_pServer);
                m_pServer = null;
            }
            if (m_hCallbackDelegate.IsAllocated)
            {
                m_hCallbackDelegate.Free();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because the native reference and the handle are already
            // released.
            GC.SuppressFinalize(this);
        }
    }
}
