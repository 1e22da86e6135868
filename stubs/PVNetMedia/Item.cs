// Stand-in for the native PVNetMedia library: media items, containers, playlists and item lists.
// A MediaItem is one file (or folder) of a media server (see Server.cs); its metadata comes from the file and edits are
// kept on the item. MediaItem.Didl() gives the DIDL-Lite metadata of the item (STUB_CONTRACT.md), MediaItem.Uri its URI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using PVNetMedia;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct PVMediaItem
{
    public IntPtr m_handle;
    public byte m_CanPlayItem;
    public byte m_playlistValid;
    public byte m_playlistWritable;

    /// <summary>The first five values are those of MEDIA_ITEM_M_TYPE.</summary>
    public enum MEDIA_ITEM_TYPE
    {
        MEDIA_ITEM_TYPE_MUSIC = 0,
        MEDIA_ITEM_TYPE_PHOTO,
        MEDIA_ITEM_TYPE_VIDEO,
        MEDIA_ITEM_TYPE_CONTAINER,
        MEDIA_ITEM_TYPE_PLAYLIST,
        MEDIA_ITEM_TYPE_UNKNOWN,
        MEDIA_VIDEO_BROADCAST,
        MEDIA_LIST
    }

    private MediaItem Item { get { return NativeObject.FromHandle<MediaItem>(m_handle); } }

    public void AddRef() { Item.AddRef(); }
    public void Release() { Item.Release(); }
    public new MEDIA_ITEM_TYPE GetType() { return Item.Type; }
    public bool IsContainer() { return Item is MediaContainer; }
    public bool IsOnline() { return false; }
    public void CancelMetadataRequests() { }
    public void ElevateMetadataRequests() { }
    public PVMediaServer* GetServer() { return Item.Server == null ? null : (PVMediaServer*)Item.Server.Ref(); }
    public sbyte* GetServerID() { return Item.Str("serverid", Item.Server == null ? null : Item.Server.UniqueId); }

    public sbyte* GetName() { return Item.Str("title"); }
    public sbyte* GetArtist() { return Item.Str("artist"); }
    public sbyte* GetAlbumArtist() { return Item.Str("albumartist"); }
    public sbyte* GetGenre() { return Item.Str("genre"); }
    public sbyte* GetAlbum() { return Item.Str("album"); }
    public sbyte* GetFolder() { return Item.Str("folder"); }
    public sbyte* GetDescription() { return Item.Str("description"); }
    public sbyte* GetKeywords() { return Item.Str("keywords"); }
    public sbyte* GetCreator() { return Item.Str("creator"); }
    public sbyte* GetAuthor() { return Item.Str("author"); }
    public sbyte* GetComposer() { return Item.Str("composer"); }
    public sbyte* GetDate() { return Item.Str("date"); }
    public sbyte* GetLastPlayedTime() { return Item.Str("lastplayed"); }
    public sbyte* GetFileType() { return Item.Str("filetype"); }
    public sbyte* GetResolution() { return Item.Str("resolution"); }
    public sbyte* GetItemURI() { return Item.Str("uri"); }
    public sbyte* GetThumbnailURI() { return Item.Str("thumbnail"); }
    public sbyte* GetUniqueID() { return Item.Str("id", Item.Id); }
    public sbyte* GetMimeType() { return Item.Str("mime"); }

    public int GetYear() { return Item.Int("year"); }
    public int GetDiscNumber() { return Item.Int("disc"); }
    public int GetTrackNumber() { return Item.Int("track"); }
    public int GetRating() { return Item.Int("rating"); }
    public int GetPlayCount() { return Item.Int("playcount"); }
    public int GetMediaItemSize() { return Item.Int("size"); }
    public int GetImageOrientationM() { return Item.Int("orientation"); }

    public void SetDiscNumber(int n) { Item.Ints["disc"] = n; }
    public void SetTrackNumber(int n) { Item.Ints["track"] = n; }
    public void SetRating(int n) { Item.Ints["rating"] = n; }
    public void SetAlbum(sbyte* s) { Item.Strings["album"] = Core.FromUtf8(s); }
    public void SetFolder(sbyte* s) { Item.Strings["folder"] = Core.FromUtf8(s); }
    public void SetCreator(sbyte* s) { Item.Strings["creator"] = Core.FromUtf8(s); }
    public void SetAuthor(sbyte* s) { Item.Strings["author"] = Core.FromUtf8(s); }
    public void SetComposer(sbyte* s) { Item.Strings["composer"] = Core.FromUtf8(s); }
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct PVMediaItemContainer
{
    public PVMediaItem m_item;

    private MediaContainer Container { get { return NativeObject.FromHandle<MediaContainer>(m_item.m_handle); } }

    // child type 0 all, 1 containers, 2 non-containers; a count of -1 means not known yet (a load starts if asked)
    public int gu(bool load) { return Container.Count(0, load); }
    public PVMediaItem* gv(int index, bool load) { return Container.Child(0, index, load); }
    public int gw(bool load) { return Container.Count(1, load); }
    public PVMediaItemContainer* gx(int index, bool load) { return (PVMediaItemContainer*)Container.Child(1, index, load); }
    public int gy(bool load) { return Container.Count(2, load); }
    public PVMediaItem* gz(int index, bool load) { return Container.Child(2, index, load); }
    public sbyte* ha() { return Container.Str("sort", Container.SortCriteria); }
    public bool hb(sbyte* sortCriteria) { return Container.Resort(Core.FromUtf8(sortCriteria)); }
    public bool hc() { Container.Invalidate(); return true; }
}

[StructLayout(LayoutKind.Sequential)]
public struct PVMediaItemPlaylist
{
    public PVMediaItemContainer m_container;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct PVMediaItemList
{
    public IntPtr m_handle;

    private ItemList List { get { return NativeObject.FromHandle<ItemList>(m_handle); } }

    public int Count() { return List.Items.Count; }
    public PVMediaItem* GetItem(int index) { return (PVMediaItem*)List.Items[index].Ref(); }
    public void Add(PVMediaItem* pItem) { List.Insert(pItem, -1); }

    public static PVMediaItemList* MallocClone(PVMediaItem.MEDIA_ITEM_TYPE type)
    {
        return (PVMediaItemList*)new ItemList().Ptr;
    }
}

namespace PVNetMedia
{
    public unsafe class MediaItem : NativeObject
    {
        public readonly MediaServer Server;
        public readonly string Id;
        public readonly string Path;
        public PVMediaItem.MEDIA_ITEM_TYPE Type;
        public readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
        public readonly Dictionary<string, int> Ints = new Dictionary<string, int>();

        static readonly string[] s_music = { ".mp3", ".wma", ".wav", ".m4a", ".aac", ".flac", ".ogg" };
        static readonly string[] s_photo = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff" };
        static readonly string[] s_video = { ".mp4", ".wmv", ".avi", ".mov", ".mpg", ".mpeg", ".m4v", ".mkv" };

        public static readonly MediaItem Loading = new MediaItem(null, "loading", PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_UNKNOWN, "Loading...", null);

        public MediaItem(MediaServer server, string id, PVMediaItem.MEDIA_ITEM_TYPE type, string title, string path)
            : this(sizeof(PVMediaItem), server, id, type, title, path)
        {
        }

        protected MediaItem(int size, MediaServer server, string id, PVMediaItem.MEDIA_ITEM_TYPE type, string title, string path)
            : base(size)
        {
            Server = server;
            Id = id;
            Type = type;
            Path = path;
            Strings["title"] = title;
        }

        public static PVMediaItem.MEDIA_ITEM_TYPE TypeOfFile(string path)
        {
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (s_music.Contains(ext)) return PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_MUSIC;
            if (s_photo.Contains(ext)) return PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_PHOTO;
            if (s_video.Contains(ext)) return PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_VIDEO;
            return PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_UNKNOWN;
        }

        /// <summary>An item for a media file: type from the extension, title from the name, size from the file.</summary>
        public static MediaItem FromFile(MediaServer server, string id, string path)
        {
            PVMediaItem.MEDIA_ITEM_TYPE type = TypeOfFile(path);
            if (type == PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_UNKNOWN)
                return null;
            MediaItem item = new MediaItem(server, id, type, System.IO.Path.GetFileNameWithoutExtension(path), path);
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            string kind = type == PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_MUSIC ? "audio" : type == PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_PHOTO ? "image" : "video";
            item.Strings["uri"] = new Uri(path).AbsoluteUri;
            item.Strings["filetype"] = ext.TrimStart('.').ToUpperInvariant();
            item.Strings["mime"] = kind + "/" + (ext == ".mp3" ? "mpeg" : ext == ".jpg" ? "jpeg" : ext.TrimStart('.'));
            item.Strings["date"] = File.GetLastWriteTime(path).ToString("yyyy-MM-dd");
            item.Ints["year"] = File.GetLastWriteTime(path).Year;
            item.Ints["size"] = (int)Math.Min(int.MaxValue, new FileInfo(path).Length);
            if (type == PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_PHOTO)
                item.Strings["thumbnail"] = item.Strings["uri"];
            // a music file's album is its folder, as the server's Album container has it (a file right in Music has none)
            if (type == PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_MUSIC && id.IndexOf('/') != id.LastIndexOf('/'))
                item.Strings["album"] = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path));
            item.Item->m_CanPlayItem = 1;
            return item;
        }

        public PVMediaItem* Item { get { return (PVMediaItem*)Ptr; } }
        public string Title { get { return Get("title"); } }
        public string Uri { get { return Get("uri"); } }

        public string Get(string key)
        {
            string s;
            return Strings.TryGetValue(key, out s) ? s : null;
        }

        public sbyte* Str(string key) { return Utf8(key, Get(key)); }
        public sbyte* Str(string key, string value) { return Utf8(key, value); }

        public int Int(string key)
        {
            int n;
            return Ints.TryGetValue(key, out n) ? n : 0;
        }

        /// <summary>DIDL-Lite metadata of this item (one item element).</summary>
        public string Didl()
        {
            const string didl = DidlItem.DidlNs, dc = DidlItem.DcNs, upnp = DidlItem.UpnpNs;
            StringBuilder sb = new StringBuilder();
            using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement("DIDL-Lite", didl);
                w.WriteAttributeString("xmlns", "dc", null, dc);
                w.WriteAttributeString("xmlns", "upnp", null, upnp);
                w.WriteStartElement("item", didl);
                w.WriteAttributeString("id", Id);
                w.WriteAttributeString("parentID", Id.Contains('/') ? Id.Substring(0, Id.LastIndexOf('/')) : "0");
                w.WriteAttributeString("restricted", "1");
                w.WriteElementString("title", dc, Title ?? "");
                w.WriteElementString("artist", upnp, Get("artist") ?? "");
                w.WriteElementString("album", upnp, Get("album") ?? "");
                w.WriteElementString("albumArtURI", upnp, Get("thumbnail") ?? "");
                w.WriteElementString("class", upnp, Type == PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_MUSIC ? "object.item.audioItem.musicTrack"
                    : Type == PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_PHOTO ? "object.item.imageItem.photo" : "object.item.videoItem");
                w.WriteStartElement("res", didl);
                w.WriteAttributeString("protocolInfo", "http-get:*:" + (Get("mime") ?? "*") + ":*");
                w.WriteString(Uri ?? "");
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return sb.ToString();
        }
    }

    /// <summary>A container whose children are loaded on first request (see PVMediaItemContainer).</summary>
    public unsafe class MediaContainer : MediaItem
    {
        private readonly Func<List<MediaItem>> m_load;
        private List<MediaItem> m_children;
        private bool[] m_requested = new bool[3];
        private bool[] m_loaded = new bool[3];
        public string SortCriteria;

        public MediaContainer(MediaServer server, string id, PVMediaItem.MEDIA_ITEM_TYPE type, string title, string path, Func<List<MediaItem>> load)
            : base(sizeof(PVMediaItemPlaylist), server, id, type, title, path)
        {
            m_load = load;
            // a renderer queue takes a container as the media items it stands for
            Item->m_CanPlayItem = 1;
        }

        public List<MediaItem> Children
        {
            get
            {
                lock (this)
                {
                    if (m_children == null)
                        m_children = m_load();
                    return m_children;
                }
            }
        }

        public List<MediaItem> Select(int childType)
        {
            List<MediaItem> all = Children;
            lock (this)
            {
                if (childType == 0)
                    return new List<MediaItem>(all);
                List<MediaItem> list = all.Where(c => (c is MediaContainer) == (childType == 1)).ToList();
                return childType == 2 ? MediaServer.Sort(list, SortCriteria) : list;
            }
        }

        protected virtual bool Loaded(int childType) { return m_loaded[childType]; }

        /// <summary>The server sets this just before it sends the results: until then the count is -1 (loading).</summary>
        public void SetLoaded(int childType) { m_loaded[childType] = true; }

        public int Count(int childType, bool load)
        {
            if (Loaded(childType))
                return Select(childType).Count;
            if (load && !m_requested[childType])
                Request(childType);
            return -1;
        }

        public PVMediaItem* Child(int childType, int index, bool load)
        {
            if (!Loaded(childType))
            {
                if (load && !m_requested[childType])
                    Request(childType);
                return null;
            }
            List<MediaItem> list = Select(childType);
            return index >= 0 && index < list.Count ? (PVMediaItem*)list[index].Ref() : null;
        }

        private void Request(int childType)
        {
            m_requested[childType] = true;
            Server.SendContainerResults(this, childType);
        }

        public bool Resort(string sortCriteria)
        {
            SortCriteria = sortCriteria;
            Request(2);
            return true;
        }

        public virtual void Invalidate()
        {
            lock (this)
            {
                m_children = null;
                m_requested = new bool[3];
                m_loaded = new bool[3];
            }
        }
    }

    /// <summary>A playlist: its items are held in memory, so it is always loaded; Save writes it to the server folder.</summary>
    public unsafe class MediaPlaylist : MediaContainer
    {
        public readonly List<MediaItem> Items;
        public MediaServer Owner;
        public string SavedAs;

        public MediaPlaylist(MediaServer server, string title, List<MediaItem> items)
            : this(server, title, items ?? new List<MediaItem>(), 0)
        {
        }

        private MediaPlaylist(MediaServer server, string title, List<MediaItem> items, int unused)
            : base(server, "playlist:" + title, PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_PLAYLIST, title, null, () => items)
        {
            Items = items;
            Owner = server;
            Item->m_playlistWritable = 1;
            foreach (MediaItem i in items)
                i.AddRef();
        }

        protected override bool Loaded(int childType) { return true; }
        public override void Invalidate() { }

        protected override void Destroy()
        {
            foreach (MediaItem i in Items)
                i.Release();
        }

        public bool Insert(int index, PVMediaItem* pItem)
        {
            MediaItem item = Get<MediaItem>(pItem);
            if (item == null || index < -1 || index > Items.Count)
                return false;
            item.AddRef();
            lock (this)
                Items.Insert(index == -1 ? Items.Count : index, item);
            return true;
        }

        public bool Delete(int index)
        {
            if (index < 0 || index >= Items.Count)
                return false;
            lock (this)
            {
                Items[index].Release();
                Items.RemoveAt(index);
            }
            return true;
        }

        public bool Move(int from, int to)
        {
            if (from < 0 || from >= Items.Count || to < 0 || to > Items.Count)
                return false;
            lock (this)
            {
                MediaItem item = Items[from];
                Items.RemoveAt(from);
                Items.Insert(from < to ? to - 1 : to, item);
            }
            return true;
        }

        public void Clear()
        {
            lock (this)
            {
                foreach (MediaItem i in Items)
                    i.Release();
                Items.Clear();
            }
        }

        public bool Save()
        {
            return Owner != null && Owner.SavePlaylist(this);
        }
    }

    public unsafe class ItemList : NativeObject
    {
        public readonly List<MediaItem> Items = new List<MediaItem>();

        public ItemList() : base(sizeof(PVMediaItemList)) { }
        public ItemList(void* mem) : base(mem) { }

        public ItemList(IEnumerable<MediaItem> items) : this()
        {
            foreach (MediaItem i in items)
            {
                i.AddRef();
                Items.Add(i);
            }
        }

        public void Insert(PVMediaItem* pItem, int index)
        {
            MediaItem item = Get<MediaItem>(pItem);
            item.AddRef();
            Items.Insert(index < 0 || index > Items.Count ? Items.Count : index, item);
        }

        protected override void Destroy()
        {
            foreach (MediaItem i in Items)
                i.Release();
        }
    }
}

public static unsafe partial class PVMediaItemList_Public
{
    public static void* @new(uint size) { return (void*)Marshal.AllocHGlobal((int)size); }
    public static PVMediaItemList* InitItemList(PVMediaItemList* mem, PVMediaItem.MEDIA_ITEM_TYPE type) { return (PVMediaItemList*)new ItemList(mem).Ptr; }
    public static void delete(void* mem) { Marshal.FreeHGlobal((IntPtr)mem); }
    public static void AddItemToItemList(PVMediaItemList* list, PVMediaItem* pItem, int index) { NativeObject.Get<ItemList>(list).Insert(pItem, index); }
    public static void FreeItemList(PVMediaItemList* list) { NativeObject.Release(list); }
}

public static unsafe partial class PVMediaItem_Public
{
    public static void DecRefCount(PVMediaItem* pItem) { NativeObject.Release(pItem); }
}

namespace PVControlPointManagedLibrary
{
    public static unsafe partial class NativeMethods
    {
        public static PVMediaItemPlaylist* PVMediaItemPlaylist_create(sbyte* name) { return (PVMediaItemPlaylist*)new MediaPlaylist(null, Core.FromUtf8(name), null).Ptr; }
        public static void PVMediaItemPlaylist_setTitle(PVMediaItemPlaylist* pl, sbyte* name) { NativeObject.Get<MediaPlaylist>(pl).Strings["title"] = Core.FromUtf8(name); }
        public static void PVMediaItemPlaylist_clearMediaItems(PVMediaItemPlaylist* pl) { NativeObject.Get<MediaPlaylist>(pl).Clear(); }
        public static bool PVMediaItemPlaylist_addMediaItem(PVMediaItemPlaylist* pl, PVMediaItem* pItem) { return NativeObject.Get<MediaPlaylist>(pl).Insert(-1, pItem); }
        public static bool PVMediaItemPlaylist_insertMediaItem(PVMediaItemPlaylist* pl, int index, PVMediaItem* pItem) { return NativeObject.Get<MediaPlaylist>(pl).Insert(index, pItem); }
        public static bool PVMediaItemPlaylist_deleteMediaItem(PVMediaItemPlaylist* pl, int index) { return NativeObject.Get<MediaPlaylist>(pl).Delete(index); }
        public static bool PVMediaItemPlaylist_moveItem(PVMediaItemPlaylist* pl, int from, int to) { return NativeObject.Get<MediaPlaylist>(pl).Move(from, to); }
        public static bool PVMediaItemPlaylist_save(PVMediaItemPlaylist* pl) { return NativeObject.Get<MediaPlaylist>(pl).Save(); }
    }
}
