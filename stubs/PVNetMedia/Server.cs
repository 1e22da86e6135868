// Stand-in for the native PVNetMedia library: media servers. Each folder under the media root is one server named after
// the folder; its Music, Photo and Video subfolders are the media-type containers, the folder tree below them is browsed,
// files are items. Requests return ids and are answered by server events on the event worker thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PVNetMedia;

[StructLayout(LayoutKind.Sequential)]
public struct PVMediaServer
{
}

[StructLayout(LayoutKind.Sequential)]
public struct PVMediaServerEvent
{
}

[StructLayout(LayoutKind.Sequential)]
public struct PVMediaServerResult
{
}

[StructLayout(LayoutKind.Sequential)]
public struct PVMetadataServerResult
{
    public IntPtr m_handle;
    public int m_requestID;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct PVContainerServerResult
{
    public IntPtr m_handle;
    public int RequestID;
    public int StartIndex;
    public int NumItems;
    /// <summary>MEDIA_SERVER_CHILD_TYPE: 0 all, 1 containers, 2 non-containers.</summary>
    public int ChildType;

    public void fp() { NativeObject.FromHandle<NativeObject>(m_handle).AddRef(); }
    public void fq() { NativeObject.FromHandle<NativeObject>(m_handle).Release(); }
    public PVMediaItemContainer* fr() { return (PVMediaItemContainer*)NativeObject.FromHandle<ContainerResult>(m_handle).Container.Ref(); }
}

namespace PVNetMedia
{
    /// <summary>Event types, as MEDIA_SERVER_M_EVENT numbers them.</summary>
    public enum ServerEventType
    {
        MEDIA_RESULT_AVAILABLE = 0, MEDIA_RESULT_ALL_AVAILABLE, MEDIA_REQUEST_FAILED, MEDIA_PLAYLISTS_AVAILABLE,
        METADATA_RESULT_AVAILABLE, METADATA_REQUEST_FAILED, CONTAINER_RESULT_AVAILABLE,
        ITEM_UPLOAD_PROGRESS, ITEM_UPLOAD_COMPLETE, ITEM_UPLOAD_FAILED, REQUEST_PROGRESS
    }

    public unsafe class MediaResult : NativeObject
    {
        public readonly int RequestID, StartIndex, NumItems;
        public MediaResult(int id, int start, int num) : base(sizeof(PVMediaServerResult)) { RequestID = id; StartIndex = start; NumItems = num; }
    }

    public unsafe class ContainerResult : NativeObject
    {
        public readonly MediaContainer Container;

        public ContainerResult(MediaContainer container, int id, int childType, int start, int num) : base(sizeof(PVContainerServerResult))
        {
            Container = container;
            container.AddRef();
            PVContainerServerResult* p = (PVContainerServerResult*)Ptr;
            p->RequestID = id;
            p->StartIndex = start;
            p->NumItems = num;
            p->ChildType = childType;
        }

        protected override void Destroy() { Container.Release(); }
    }

    public unsafe class ServerEvent : NativeObject
    {
        public readonly ServerEventType Type;
        public readonly int Progress;
        public readonly NativeObject Result;

        public ServerEvent(ServerEventType type, NativeObject result, int progress) : base(sizeof(PVMediaServerEvent))
        {
            Type = type;
            Result = result;
            Progress = progress;
        }

        public void* ResultOf<T>() where T : NativeObject { return Result is T ? Result.Ref() : null; }

        protected override void Destroy() { Result?.Release(); }
    }

    /// <summary>The items of one request, handed out page by page.</summary>
    class Request
    {
        public List<MediaItem> Items;
        public int PageSize;
        public readonly HashSet<int> Sent = new HashSet<int>();
        public volatile bool Cancelled;
    }

    public unsafe class MediaServer : NativeObject
    {
        public const string ALL_MUSIC = "Music/*alltracks", ALL_PHOTOS = "Photo/*allpictures", ALL_VIDEOS = "Video/*allvideos", MUSIC_ALBUMS = "Music/*album";
        static readonly string[] s_typeFolders = { "Music", "Photo", "Video" };
        static readonly string[] s_allFolders = { ALL_MUSIC, ALL_PHOTOS, ALL_VIDEOS };
        static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>
        {
            { "alltracks", "All Tracks" }, { "allpictures", "All Pictures" }, { "allvideos", "All Videos" }, { "album", "Album" },
            { "byfolder", "By Folder" }, { "bydate", "By Date" }, { "byyear", "By Year" }, { "rating", "Rating" },
            { "genreartist", "Genre/Artist" }, { "playlists", "Playlists" }, { "slideshows", "Slideshows" }, { "allname", "- ALL -" }
        };
        static int s_lastRequestID;

        public readonly string Folder;
        public readonly string Name;
        public readonly string UniqueId;
        public bool SendProgress;
        private readonly Dictionary<string, MediaItem> m_items = new Dictionary<string, MediaItem>();
        private readonly Dictionary<int, Request> m_requests = new Dictionary<int, Request>();
        private NativeCallback m_callback;

        public MediaServer(string folder) : base(sizeof(PVMediaServer))
        {
            Folder = folder;
            Name = System.IO.Path.GetFileName(folder);
            UniqueId = "uuid:" + new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(folder)))).ToString();
        }

        /// <summary>Where the media server's web configuration would be; the stand-in serves no page there.</summary>
        public string BaseURL { get { return "http://127.0.0.1/" + Uri.EscapeDataString(Name); } }

        public static string Translate(string key)
        {
            string s;
            return key != null && s_strings.TryGetValue(key, out s) ? s : key;
        }

        public void SetCallback(NativeCallback callback) { m_callback = callback; }

        public void Raise(ServerEventType type, NativeObject result, int progress = 0)
        {
            Core.Post(() =>
            {
                ServerEvent ev = new ServerEvent(type, result, progress);
                NativeCallback cb = m_callback;
                if (cb != null)
                    cb.Invoke(ev.Ptr);
                ev.Release();
            });
        }

        protected override void Destroy()
        {
            lock (m_items)
                foreach (MediaItem i in m_items.Values)
                    i.Release();
        }

        // ---- items: ids are paths below the server folder ("Music/Rock/a.mp3"); special folders start with '*'

        public MediaItem Find(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            lock (m_items)
            {
                MediaItem item;
                if (m_items.TryGetValue(id, out item))
                    return item;
                string path = Path.Combine(Folder, id.Replace('/', Path.DirectorySeparatorChar));
                string name = id.Substring(id.LastIndexOf('/') + 1);
                string typeFolder = id.Split('/')[0];
                int type = Array.IndexOf(s_typeFolders, typeFolder);
                if (type < 0)
                    return null;
                if (name.StartsWith("*"))
                {
                    if (id == MUSIC_ALBUMS)
                        item = new MediaContainer(this, id, PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_CONTAINER, Translate("album"), null, () => Albums(typeFolder));
                    else if (id == s_allFolders[type])
                        item = new MediaContainer(this, id, PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_CONTAINER, Translate(name.Substring(1)), null,
                            () => AllItems(typeFolder, (PVMediaItem.MEDIA_ITEM_TYPE)type));
                }
                else if (Directory.Exists(path))
                    item = new MediaContainer(this, id, PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_CONTAINER, name, path, () => FolderChildren(id));
                else if (File.Exists(path))
                    item = MediaItem.FromFile(this, id, path);
                if (item != null)
                    m_items[id] = item;
                return item;
            }
        }

        public List<MediaItem> MediaTypeContainers()
        {
            return s_typeFolders.Select(f => Find(f)).Where(c => c is MediaContainer).ToList();
        }

        private List<MediaItem> FolderChildren(string id)
        {
            List<MediaItem> list = new List<MediaItem>();
            if (!id.Contains('/'))
            {
                list.Add(Find(s_allFolders[Array.IndexOf(s_typeFolders, id)]));
                if (id == "Music")
                    list.Add(Find(MUSIC_ALBUMS));
            }
            string path = Path.Combine(Folder, id.Replace('/', Path.DirectorySeparatorChar));
            foreach (string d in Directory.GetDirectories(path).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                list.Add(Find(id + "/" + Path.GetFileName(d)));
            foreach (string f in Directory.GetFiles(path).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                list.Add(Find(id + "/" + Path.GetFileName(f)));
            list.RemoveAll(i => i == null);
            return list;
        }

        private List<MediaItem> AllItems(string id, PVMediaItem.MEDIA_ITEM_TYPE type)
        {
            List<MediaItem> list = new List<MediaItem>();
            string path = Path.Combine(Folder, id.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(path))
                return list;
            foreach (string f in Directory.GetFiles(path, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                MediaItem item = Find(Path.GetRelativePath(Folder, f).Replace(Path.DirectorySeparatorChar, '/'));
                if (item != null && item.Type == type)
                    list.Add(item);
            }
            return list;
        }

        /// <summary>Music albums: each folder that holds music files.</summary>
        private List<MediaItem> Albums(string id)
        {
            return AllItems(id, PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_MUSIC).Select(i => i.Id.Substring(0, i.Id.LastIndexOf('/')))
                .Distinct().Where(d => d.Contains('/')).Select(d => Find(d)).ToList();
        }

        public static List<MediaItem> Sort(List<MediaItem> list, string criteria)
        {
            if (string.IsNullOrEmpty(criteria))
                return list;
            string first = criteria.Split(',')[0].Trim();
            string key = first.TrimStart('+', '-');
            key = key.Substring(key.IndexOf(':') + 1).ToLowerInvariant();
            if (key != "artist" && key != "album")
                key = "title";
            List<MediaItem> sorted = list.OrderBy(i => i.Get(key) ?? "", StringComparer.CurrentCultureIgnoreCase).ToList();
            if (first.StartsWith("-"))
                sorted.Reverse();
            return sorted;
        }

        /// <summary>Forgets the loaded folder data, so the next requests read the folders again.</summary>
        public void Reload()
        {
            List<MediaItem> items;
            lock (m_items)
                items = new List<MediaItem>(m_items.Values);
            foreach (MediaItem i in items)
                (i as MediaContainer)?.Invalidate();
        }

        // ---- requests

        /// <summary>Runs a on the event thread a moment later, as an answer from the network comes after the request
        /// call has returned, so the caller has stored the request id (or subscribed) before the events arrive.</summary>
        private static void Answer(Action a)
        {
            System.Threading.Tasks.Task.Delay(20).ContinueWith(t => Core.Post(a));
        }

        public void SendContainerResults(MediaContainer container, int childType)
        {
            int id = Interlocked.Increment(ref s_lastRequestID);
            Answer(() =>
            {
                int count = container.Select(childType).Count;
                container.SetLoaded(childType);
                for (int start = 0; start == 0 || start < count; start += 100)
                    Raise(ServerEventType.CONTAINER_RESULT_AVAILABLE, new ContainerResult(container, id, childType, start, Math.Min(100, count - start)));
            });
        }

        public int Start(List<MediaItem> items, int start, int count, int pageSize, int prefetch)
        {
            int id = Interlocked.Increment(ref s_lastRequestID);
            if (items == null)
            {
                Answer(() => Raise(ServerEventType.MEDIA_REQUEST_FAILED, new MediaResult(id, start, 0)));
                return id;
            }
            Request r = new Request { Items = items, PageSize = pageSize > 0 ? pageSize : 100 };
            lock (m_requests)
                m_requests[id] = r;
            Send(id, start, count > 0 ? count : r.PageSize * Math.Max(prefetch, 1));
            return id;
        }

        /// <summary>Sends the pages of a request that cover start..start+count and are not sent yet.</summary>
        private void Send(int id, int start, int count)
        {
            Request r = Get(id);
            if (r == null)
                return;
            Answer(() =>
            {
                for (int page = Math.Max(start, 0) / r.PageSize; page * r.PageSize < Math.Max(start + count, 1) && !r.Cancelled; page++)
                {
                    int first = page * r.PageSize;
                    lock (r.Sent)
                        if ((first >= r.Items.Count && first > 0) || !r.Sent.Add(page))
                            continue;
                    Raise(ServerEventType.MEDIA_RESULT_AVAILABLE, new MediaResult(id, first, Math.Max(0, Math.Min(r.PageSize, r.Items.Count - first))));
                    if (r.Sent.Count * r.PageSize >= r.Items.Count)
                        Raise(ServerEventType.MEDIA_RESULT_ALL_AVAILABLE, new MediaResult(id, 0, r.Items.Count));
                }
            });
        }

        private Request Get(int id)
        {
            Request r;
            lock (m_requests)
                return m_requests.TryGetValue(id, out r) ? r : null;
        }

        public int Browse(string containerId, int start, int count, int pageSize, int prefetch, int childType, string sort)
        {
            MediaContainer c = Find(containerId) as MediaContainer;
            List<MediaItem> items = c == null ? null : childType == 1 ? c.Select(1) : Sort(c.Select(childType), sort);
            return Start(items, start, count, pageSize, prefetch);
        }

        public int Search(int type, string text, int start, int count, int pageSize, int prefetch, string sort)
        {
            if (type < 0 || type > 2)
                return Start(null, start, 0, pageSize, prefetch);
            List<MediaItem> items = AllItems(s_typeFolders[type], (PVMediaItem.MEDIA_ITEM_TYPE)type)
                .Where(i => (i.Title ?? "").IndexOf(text ?? "", StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            return Start(Sort(items, sort), start, count, pageSize, prefetch);
        }

        public int Duplicate(int id, int start, int count)
        {
            Request r = Get(id);
            return r == null ? -1 : Start(r.Items, start, count, r.PageSize, 1);
        }

        public int Total(int id)
        {
            Request r = Get(id);
            return r == null ? 0 : r.Items.Count;
        }

        public ItemList Items(int id, int start, int count)
        {
            Request r = Get(id);
            if (r == null)
                return null;
            Send(id, start, count);
            start = Math.Max(start, 0);
            return new ItemList(r.Items.Skip(start).Take(Math.Max(0, Math.Min(count, r.Items.Count - start))));
        }

        public void Cancel(int id)
        {
            Request r = Get(id);
            if (r != null)
                r.Cancelled = true;
            lock (m_requests)
                m_requests.Remove(id);
        }

        // ---- bookmarks, playlists, upload

        public string Bookmark(string specialFolder)
        {
            MediaItem c = Find(specialFolder);
            return c is MediaContainer && Directory.Exists(Path.Combine(Folder, specialFolder.Split('/')[0])) ? c.Title : null;
        }

        private string PlaylistFolder(int type)
        {
            return Path.Combine(Folder, "Playlists", s_typeFolders[Math.Clamp(type, 0, 2)]);
        }

        public List<MediaItem> Playlists(int type)
        {
            List<MediaItem> list = new List<MediaItem>();
            string dir = PlaylistFolder(type);
            if (!Directory.Exists(dir))
                return list;
            foreach (string f in Directory.GetFiles(dir, "*.m3u").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                List<MediaItem> items = File.ReadAllLines(f).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => Find(l)).Where(i => i != null).ToList();
                MediaPlaylist pl = new MediaPlaylist(this, Path.GetFileNameWithoutExtension(f), items) { SavedAs = f };
                pl.Strings["creator"] = Name;
                list.Add(pl);
            }
            return list;
        }

        public bool SavePlaylist(MediaPlaylist pl)
        {
            try
            {
                string folder = pl.Items.Count > 0 ? PlaylistFolder((int)pl.Items[0].Type) : pl.SavedAs != null ? Path.GetDirectoryName(pl.SavedAs) : PlaylistFolder(0);
                string file = Path.Combine(folder, string.Concat(pl.Title.Split(Path.GetInvalidFileNameChars())) + ".m3u");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllLines(file, pl.Items.Where(i => i.Server == this).Select(i => i.Id));
                if (pl.SavedAs != null && pl.SavedAs != file)
                    File.Delete(pl.SavedAs);
                pl.SavedAs = file;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void DeletePlaylist(MediaPlaylist pl)
        {
            if (pl.SavedAs != null && File.Exists(pl.SavedAs))
                File.Delete(pl.SavedAs);
            pl.SavedAs = null;
        }

        /// <summary>Copies the item's file into the server's folder for its media type, with progress events.</summary>
        public int Upload(MediaItem item)
        {
            int id = Interlocked.Increment(ref s_lastRequestID);
            Request r = new Request { Items = new List<MediaItem>(), PageSize = 1 };
            lock (m_requests)
                m_requests[id] = r;
            item.AddRef();
            new Thread(() =>
            {
                bool ok = false;
                try
                {
                    int type = (int)item.Type;
                    string target = Path.Combine(Folder, s_typeFolders[type], Path.GetFileName(item.Path));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(item.Path), StringComparison.OrdinalIgnoreCase))
                        throw new IOException("same file");
                    using (FileStream src = File.OpenRead(item.Path))
                    using (FileStream dst = File.Create(target))
                    {
                        byte[] buffer = new byte[1 << 16];
                        int n, lastPercent = -1;
                        while ((n = src.Read(buffer, 0, buffer.Length)) > 0 && !r.Cancelled)
                        {
                            dst.Write(buffer, 0, n);
                            int percent = (int)(dst.Length * 100 / Math.Max(1, src.Length));
                            if (SendProgress && percent != lastPercent)
                                Raise(ServerEventType.ITEM_UPLOAD_PROGRESS, new MediaResult(id, 0, 1), lastPercent = percent);
                        }
                    }
                    if (r.Cancelled)
                        File.Delete(target);
                    ok = !r.Cancelled;
                    Reload();
                }
                catch (Exception)
                {
                }
                item.Release();
                if (!r.Cancelled)
                    Raise(ok ? ServerEventType.ITEM_UPLOAD_COMPLETE : ServerEventType.ITEM_UPLOAD_FAILED, new MediaResult(id, 0, ok ? 1 : 0));
            }) { IsBackground = true }.Start();
            return id;
        }
    }
}

namespace PVControlPointManagedLibrary
{
    public static unsafe partial class NativeMethods
    {
        static MediaServer S(PVMediaServer* p) { return NativeObject.Get<MediaServer>(p); }

        // server
        public static void PVMediaServer_addReference(PVMediaServer* p) { NativeObject.AddRef(p); }
        public static void PVMediaServer_release(PVMediaServer* p) { NativeObject.Release(p); }
        public static void PVMediaServer_setCallback(PVMediaServer* p, Delegate callback, void* pPrivate) { S(p).SetCallback(callback == null ? null : new NativeCallback(callback, pPrivate)); }
        public static sbyte* PVMediaServer_getName(PVMediaServer* p) { return S(p).Utf8("name", S(p).Name); }
        public static sbyte* PVMediaServer_getUniqueId(PVMediaServer* p) { return S(p).Utf8("id", S(p).UniqueId); }
        public static sbyte* PVMediaServer_getManufacturer(PVMediaServer* p) { return S(p).Utf8("manufacturer", "PriroRix (stand-in: local folders)"); }
        public static sbyte* PVMediaServer_getBaseURL(PVMediaServer* p) { return S(p).Utf8("url", S(p).BaseURL); }
        public static sbyte* PVMediaServer_getSortCapabilities(PVMediaServer* p) { return S(p).Utf8("sort", "dc:title,upnp:artist,upnp:album"); }
        public static sbyte* PVMediaServer_getEditCapabilities(PVMediaServer* p) { return S(p).Utf8("edit", "upnp:album,dc:creator,upnp:author,upnp:composer,upnp:rating"); }
        public static int PVMediaServer_getUploadCapabilities(PVMediaServer* p) { return 7; }
        public static bool PVMediaServer_isLocal(PVMediaServer* p) { return true; }
        public static bool PVMediaServer_isBeamServer(PVMediaServer* p) { return false; }
        public static bool PVMediaServer_isRalvizaServer(PVMediaServer* p) { return true; }
        public static bool PVMediaServer_handlesPlaylists(PVMediaServer* p) { return true; }
        public static bool PVMediaServer_scanContentInProgress(PVMediaServer* p) { return false; }
        public static void PVMediaServer_setSendProgressUpdateEvents(PVMediaServer* p, bool send) { S(p).SendProgress = send; }
        public static void PVMediaServer_getVersion(PVMediaServer* p, int* major, int* minor) { *major = 1; *minor = 0; }
        public static sbyte* PVMediaServer_getTranslatedStringForKey(PVMediaServer* p, sbyte* key) { string k = Core.FromUtf8(key); return S(p).Utf8("tr:" + k, MediaServer.Translate(k)); }
        public static sbyte* PVMediaServer_getContainerBookmark(PVMediaServer* p, sbyte* name) { string k = Core.FromUtf8(name); return S(p).Utf8("bm:" + k, S(p).Bookmark(k)); }
        public static bool PVMediaServer_reload(PVMediaServer* p) { S(p).Reload(); return true; }
        public static PVMediaItem* PVMediaServer_getLoadingItem() { return (PVMediaItem*)MediaItem.Loading.Ref(); }
        public static PVMediaItemList* PVMediaServer_getMediaTypesList(PVMediaServer* p) { return (PVMediaItemList*)new ItemList(S(p).MediaTypeContainers()).Ptr; }
        public static PVMediaItemList* PVMediaServer_getPlaylists(PVMediaServer* p, int type) { List<MediaItem> l = S(p).Playlists(type); ItemList list = new ItemList(l); l.ForEach(i => i.Release()); return (PVMediaItemList*)list.Ptr; }
        public static void PVMediaServer_addPlaylist(PVMediaServer* p, PVMediaItemPlaylist* pl) { NativeObject.Get<MediaPlaylist>(pl).Owner = S(p); }
        public static void PVMediaServer_deletePlaylist(PVMediaServer* p, PVMediaItemPlaylist* pl) { S(p).DeletePlaylist(NativeObject.Get<MediaPlaylist>(pl)); }

        // requests
        public static int PVMediaServer_refreshMediaTypesList(PVMediaServer* p, int type) { return S(p).Start(S(p).MediaTypeContainers(), 0, 0, 100, 1); }
        public static int PVMediaServer_browse(PVMediaServer* p, sbyte* containerId, int start, int count, int pageSize, int prefetch, int childType, uint fields, sbyte* sort) { return S(p).Browse(Core.FromUtf8(containerId), start, count, pageSize, prefetch, childType, Core.FromUtf8(sort)); }
        public static int PVMediaServer_search(PVMediaServer* p, int type, sbyte* text, int searchField, int start, int count, int pageSize, int prefetch, int fields, sbyte* sort) { return S(p).Search(type, Core.FromUtf8(text), start, count, pageSize, prefetch, Core.FromUtf8(sort)); }
        public static int PVMediaServer_getSingleItem(PVMediaServer* p, sbyte* id, uint fields) { MediaItem i = S(p).Find(Core.FromUtf8(id)); return S(p).Start(i == null ? new List<MediaItem>() : new List<MediaItem> { i }, 0, 1, 1, 1); }
        public static int PVMediaServer_uploadItem(PVMediaServer* p, PVMediaItem* pItem) { return S(p).Upload(NativeObject.Get<MediaItem>(pItem)); }
        public static int PVMediaServer_getFullResultSize(PVMediaServer* p, int requestID) { return S(p).Total(requestID); }
        public static PVMediaItemList* PVMediaServer_getItemsForRequest(PVMediaServer* p, int requestID, int start, int count) { ItemList l = S(p).Items(requestID, start, count); return l == null ? null : (PVMediaItemList*)l.Ptr; }
        public static int PVMediaServer_duplicateItemRequest(PVMediaServer* p, int requestID, int start, int count, bool prefetch) { return S(p).Duplicate(requestID, start, count); }
        public static void PVMediaServer_setRequestPriority(PVMediaServer* p, int requestID, int priority) { }
        public static void PVMediaServer_cancelRequest(PVMediaServer* p, int requestID) { S(p).Cancel(requestID); }

        // events and results
        static ServerEvent E(PVMediaServerEvent* p) { return NativeObject.Get<ServerEvent>(p); }
        public static void PVMediaServerEvent_addReference(PVMediaServerEvent* p) { NativeObject.AddRef(p); }
        public static void PVMediaServerEvent_release(PVMediaServerEvent* p) { NativeObject.Release(p); }
        public static int PVMediaServerEvent_getEventType(PVMediaServerEvent* p) { return (int)E(p).Type; }
        public static int PVMediaServerEvent_getProgress(PVMediaServerEvent* p) { return E(p).Progress; }
        public static PVMediaServerResult* PVMediaServerEvent_getMediaResult(PVMediaServerEvent* p) { return (PVMediaServerResult*)E(p).ResultOf<MediaResult>(); }
        public static PVMetadataServerResult* PVMediaServerEvent_getMetadataResult(PVMediaServerEvent* p) { return null; }
        public static PVContainerServerResult* PVMediaServerEvent_getContainerResult(PVMediaServerEvent* p) { return (PVContainerServerResult*)E(p).ResultOf<ContainerResult>(); }
        public static void PVMediaServerResult_addReference(PVMediaServerResult* p) { NativeObject.AddRef(p); }
        public static void PVMediaServerResult_release(PVMediaServerResult* p) { NativeObject.Release(p); }
        public static int PVMediaServerResult_getRequestID(PVMediaServerResult* p) { return NativeObject.Get<MediaResult>(p).RequestID; }
        public static int PVMediaServerResult_getStartIndex(PVMediaServerResult* p) { return NativeObject.Get<MediaResult>(p).StartIndex; }
        public static int PVMediaServerResult_getNumItems(PVMediaServerResult* p) { return NativeObject.Get<MediaResult>(p).NumItems; }
        public static void PVMetadataServerResult_addReference(PVMetadataServerResult* p) { NativeObject.AddRef(p); }
        public static void PVMetadataServerResult_release(PVMetadataServerResult* p) { NativeObject.Release(p); }
    }
}
