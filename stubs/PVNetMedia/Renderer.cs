// Stand-in for the native PVNetMedia library (the control point and local renderer are not here).
// Renderer side of the control point: the renderers found on 127.0.0.1 ports 52100-52107, their queues, and the
// renderer events raised from their replies. Line protocol (UTF-8, one message a line, TAB between fields, each field
// after the first escaped with Uri.EscapeDataString): to the renderer HELLO, QUEUE <uri> <DIDL-Lite> ..., PLAY <index>,
// PAUSE, RESUME, STOP, SEEK <ms>, VOLUME <0-100>, MUTE <0|1>, INFO; from it NAME, STATE, POSITION, DURATION, VOLUME,
// MUTE, INDEX, QUEUE_COUNT (after HELLO and after each QUEUE), ENDED.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using PVNetMedia;

/// <summary>Native remote renderer (offset 0: handle to its PVNetMedia.RemoteRenderer).</summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct PVMediaRenderer
{
    /// <summary>Non-zero when the renderer is this product's own renderer program.</summary>
    [FieldOffset(12)]
    public byte m_isRalvizaRenderer;
}

/// <summary>Native list of the renderers found (offset 0: handle to PVNetMedia.RendererList).</summary>
public struct PVMediaRendererList
{
}

/// <summary>Native renderer event (offset 0: handle to its PVNetMedia.RendererEvent).</summary>
public struct PVMediaRendererEvent
{
    /// <summary>The values are those of the managed MEDIA_RENDERER_M_EVENT.</summary>
    public enum MEDIA_RENDERER_EVENT : int
    {
        MEDIA_RENDERER_EVENT_MEDIA_ITEM_PLAYING = 0,
        MEDIA_RENDERER_EVENT_MEDIA_ITEM_PAUSED = 1,
        MEDIA_RENDERER_EVENT_MEDIA_ITEM_STOPPED = 2,
        MEDIA_RENDERER_EVENT_QUEUE_UPDATED = 3,
        MEDIA_RENDERER_EVENT_QUEUE_UPDATES_STARTING = 4,
        MEDIA_RENDERER_EVENT_QUEUE_UPDATES_COMPLETE = 5,
        MEDIA_RENDERER_EVENT_QUEUE_UPDATES_PROCESSED = 6,
        MEDIA_RENDERER_EVENT_QUEUE_PLAYING = 7,
        MEDIA_RENDERER_EVENT_QUEUE_STOPPED = 8,
        MEDIA_RENDERER_EVENT_PLAYBACK_PROGRESS_UPDATE = 11,
        MEDIA_RENDERER_EVENT_VOLUME_CHANGED = 13,
        MEDIA_RENDERER_EVENT_MEDIA_ITEM_CHANGED = 15,
        MEDIA_RENDERER_EVENT_RENDERER_OFFLINE = 16,
        MEDIA_RENDERER_EVENT_QUEUE_ITEM_COUNT_CHANGED = 17,
        MEDIA_RENDERER_EVENT_MEDIA_ITEM_SET = 19,
        MEDIA_RENDERER_EVENT_PLAYER_STATUS_CHANGED = 20,
        MEDIA_RENDERER_EVNET_GENERIC_STATE_VARIABLE_UPDATED = 21
    }
}

namespace PVNetMedia
{
    using EVT = PVMediaRendererEvent.MEDIA_RENDERER_EVENT;

    /// <summary>One renderer event: its type, the renderer (+1 held) and a percentage.</summary>
    public sealed unsafe class RendererEvent : NativeObject
    {
        public readonly EVT Type;
        public readonly RemoteRenderer Renderer;
        public readonly int Progress;

        public RendererEvent(EVT type, RemoteRenderer renderer, int progress) : base(IntPtr.Size)
        {
            Type = type;
            Renderer = renderer;
            Progress = progress;
            renderer.AddRef();
        }

        protected override void Destroy()
        {
            Renderer.Release();
        }
    }

    /// <summary>The renderers found; the list holds one reference on each.</summary>
    public sealed unsafe class RendererList : NativeObject
    {
        public static readonly RendererList Instance = new RendererList();
        public readonly List<RemoteRenderer> Renderers = new List<RemoteRenderer>();

        private RendererList() : base(IntPtr.Size)
        {
        }
    }

    /// <summary>
    /// A renderer reached over a TCP connection on 127.0.0.1. The control point keeps the queue (items with a
    /// reference each) and sends it whole; the renderer's replies set the state and raise the renderer events.
    /// </summary>
    public sealed unsafe class RemoteRenderer : NativeObject
    {
        public const int STATE_STOPPED = 0, STATE_PLAYING = 1, STATE_PAUSED = 2, STATE_TRANSITIONING = 3, STATE_NO_MEDIA = 4;
        public const int REPEAT_QUEUE = 2;

        private readonly object m_lock = new object();
        private readonly TcpClient m_client;
        private readonly StreamWriter m_writer;
        private readonly List<MediaItem> m_queue = new List<MediaItem>();
        private readonly Random m_random = new Random();
        private IntPtr m_callback;
        private IntPtr m_callbackPrivate;
        private Timer m_slideshowTimer;
        private bool m_announced;

        public readonly int Port;
        public readonly string UniqueId;
        public readonly bool IsLocal;
        public string RendererName = "";
        public string UserName;
        public bool ProgressNotifications;
        public int State = STATE_NO_MEDIA;
        public int Position;
        public int Duration;
        public int Volume;
        public bool Mute;
        public int CurrentIndex = -1;
        public int RepeatMode;
        public bool Shuffle;
        public int SlideshowTimeout;
        public bool Connected = true;

        public RemoteRenderer(int port, TcpClient client, bool isLocal) : base(16)
        {
            Port = port;
            IsLocal = isLocal;
            UniqueId = "uuid:renderer-127.0.0.1-" + port;
            m_client = client;
            m_writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            // Every renderer on the line protocol is this product's renderer program.
            ((PVMediaRenderer*)Ptr)->m_isRalvizaRenderer = 1;
        }

        public PVMediaRenderer* Native
        {
            get { return (PVMediaRenderer*)Ptr; }
        }

        public string FriendlyName
        {
            get { return UserName ?? RendererName; }
        }

        protected override void Destroy()
        {
            lock (m_lock)
            {
                foreach (MediaItem item in m_queue)
                {
                    item.Release();
                }
                m_queue.Clear();
            }
        }

        #region Line protocol

        /// <summary>Sends one line: the command, then each field escaped. False once the connection is gone.</summary>
        public bool Send(string command, params string[] fields)
        {
            StringBuilder line = new StringBuilder(command);
            foreach (string field in fields)
            {
                line.Append('\t').Append(Uri.EscapeDataString(field ?? ""));
            }
            try
            {
                lock (m_writer)
                {
                    m_writer.WriteLine(line.ToString());
                }
                return true;
            }
            catch (Exception)
            {
                Disconnect();
                return false;
            }
        }

        /// <summary>Reads the renderer's replies until the connection closes, then removes the renderer.</summary>
        public void StartReading()
        {
            Thread reader = new Thread(() =>
            {
                try
                {
                    StreamReader input = new StreamReader(m_client.GetStream(), Encoding.UTF8);
                    string line;
                    while ((line = input.ReadLine()) != null)
                    {
                        string[] fields = line.Split('\t');
                        for (int i = 1; i < fields.Length; i++)
                        {
                            fields[i] = Uri.UnescapeDataString(fields[i]);
                        }
                        Core.Post(() => HandleReply(fields));
                    }
                }
                catch (Exception)
                {
                }
                Disconnect();
            }) { IsBackground = true, Name = "PVNetMedia renderer " + Port };
            reader.Start();
        }

        public void Disconnect()
        {
            lock (m_lock)
            {
                if (!Connected)
                {
                    return;
                }
                Connected = false;
            }
            try
            {
                m_client.Close();
            }
            catch (Exception)
            {
            }
            StopSlideshowTimer();
            Core.Post(() =>
            {
                Raise(EVT.MEDIA_RENDERER_EVENT_RENDERER_OFFLINE);
                RendererDiscovery.Remove(this);
            });
        }

        private static int ToInt(string[] fields, int defaultValue)
        {
            int value;
            return fields.Length > 1 && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>One reply line, on the event thread.</summary>
        private void HandleReply(string[] fields)
        {
            switch (fields[0])
            {
                case "NAME":
                    RendererName = fields.Length > 1 ? fields[1] : "";
                    if (!m_announced)
                    {
                        // The renderer is announced once it has told its name (its first answer to HELLO).
                        m_announced = true;
                        RendererDiscovery.Add(this);
                    }
                    break;

                case "STATE":
                    string state = fields.Length > 1 ? fields[1] : "";
                    int newState = state == "PLAYING" ? STATE_PLAYING
                                 : state == "PAUSED" ? STATE_PAUSED
                                 : state == "STOPPED" ? STATE_STOPPED
                                 : state == "TRANSITIONING" ? STATE_TRANSITIONING
                                 : STATE_NO_MEDIA;
                    State = newState;
                    if (newState == STATE_PLAYING)
                    {
                        Raise(EVT.MEDIA_RENDERER_EVENT_MEDIA_ITEM_PLAYING);
                        StartSlideshowTimer();
                    }
                    else if (newState == STATE_PAUSED)
                    {
                        StopSlideshowTimer();
                        Raise(EVT.MEDIA_RENDERER_EVENT_MEDIA_ITEM_PAUSED);
                    }
                    else if (newState == STATE_STOPPED || newState == STATE_NO_MEDIA)
                    {
                        StopSlideshowTimer();
                        Raise(EVT.MEDIA_RENDERER_EVENT_MEDIA_ITEM_STOPPED);
                    }
                    break;

                case "POSITION":
                    Position = ToInt(fields, 0);
                    RaiseProgress();
                    break;

                case "DURATION":
                    Duration = ToInt(fields, 0);
                    RaiseProgress();
                    break;

                case "VOLUME":
                    Volume = ToInt(fields, Volume);
                    Raise(EVT.MEDIA_RENDERER_EVENT_VOLUME_CHANGED);
                    break;

                case "MUTE":
                    Mute = ToInt(fields, 0) != 0;
                    Raise(EVT.MEDIA_RENDERER_EVENT_VOLUME_CHANGED);
                    break;

                case "INDEX":
                    int index = ToInt(fields, -1);
                    if (index != CurrentIndex)
                    {
                        CurrentIndex = index;
                        Position = 0;
                        // The current item changed; the queue mirror is read again for the new position.
                        Raise(EVT.MEDIA_RENDERER_EVENT_MEDIA_ITEM_CHANGED);
                        Raise(EVT.MEDIA_RENDERER_EVENT_QUEUE_UPDATED);
                        Raise(index >= 0 ? EVT.MEDIA_RENDERER_EVENT_QUEUE_PLAYING : EVT.MEDIA_RENDERER_EVENT_QUEUE_STOPPED);
                        StartSlideshowTimer();
                    }
                    break;

                case "QUEUE_COUNT":
                    Raise(EVT.MEDIA_RENDERER_EVENT_QUEUE_UPDATED);
                    Raise(EVT.MEDIA_RENDERER_EVENT_QUEUE_ITEM_COUNT_CHANGED);
                    Raise(EVT.MEDIA_RENDERER_EVENT_QUEUE_UPDATES_COMPLETE);
                    Raise(EVT.MEDIA_RENDERER_EVENT_QUEUE_UPDATES_PROCESSED);
                    break;

                case "ENDED":
                    // The renderer moves on by itself; repeat and shuffle are the control point's to apply.
                    int count = QueueCount;
                    if (count > 0 && CurrentIndex >= 0)
                    {
                        if (Shuffle)
                        {
                            Play(m_random.Next(count));
                        }
                        else if (RepeatMode == REPEAT_QUEUE && CurrentIndex == count - 1)
                        {
                            Play(0);
                        }
                    }
                    break;
            }
        }

        private void RaiseProgress()
        {
            if (ProgressNotifications)
            {
                Raise(EVT.MEDIA_RENDERER_EVENT_PLAYBACK_PROGRESS_UPDATE,
                      Duration > 0 ? (int)Math.Min(100L, (long)Position * 100 / Duration) : 0);
            }
        }

        #endregion Line protocol

        #region Events

        public void SetCallback(IntPtr callback, void* pPrivate)
        {
            lock (m_lock)
            {
                m_callback = callback;
                m_callbackPrivate = (IntPtr)pPrivate;
            }
        }

        public void ClearCallback(IntPtr callback)
        {
            lock (m_lock)
            {
                if (m_callback == callback)
                {
                    m_callback = IntPtr.Zero;
                    m_callbackPrivate = IntPtr.Zero;
                }
            }
        }

        /// <summary>Raises an event through the registered callback, which owns (and releases) the event.</summary>
        public void Raise(EVT type, int progress = 0)
        {
            IntPtr callback;
            IntPtr pPrivate;
            lock (m_lock)
            {
                callback = m_callback;
                pPrivate = m_callbackPrivate;
            }
            RendererEvent evt = new RendererEvent(type, this, progress);
            if (callback == IntPtr.Zero)
            {
                evt.Release();
                return;
            }
            ((delegate* unmanaged<void*, void*, byte>)callback)(evt.Ptr, (void*)pPrivate);
        }

        /// <summary>Raises on the event thread, after what is already queued there.</summary>
        public void Post(EVT type)
        {
            AddRef();
            Core.Post(() =>
            {
                Raise(type);
                Release();
            });
        }

        #endregion Events

        #region Queue

        public int QueueCount
        {
            get
            {
                lock (m_lock)
                {
                    return m_queue.Count;
                }
            }
        }

        /// <summary>The item at index, +1 (the caller releases), or null.</summary>
        public void* GetItem(int index)
        {
            lock (m_lock)
            {
                if (index < 0 || index >= m_queue.Count)
                {
                    return null;
                }
                return m_queue[index].Ref();
            }
        }

        /// <summary>The media items an item stands for in a queue: itself, or a container's files and its subfolders' the
        /// same way (not the special folders beside them), or a playlist's entries, in the server's order (a sort that a
        /// control point set on the container orders its own view only).</summary>
        private static IEnumerable<MediaItem> Playable(MediaItem item)
        {
            MediaContainer c = item as MediaContainer;
            return c == null ? new[] { item } : c.Select(0).Where(f => !(f is MediaContainer)).Concat(c.Select(1).Where(f => !f.Id.Contains("/*")).SelectMany(Playable));
        }

        /// <summary>Inserts items (each takes a reference; a container, the items it stands for) at index, -1 appends;
        /// sends the queue.</summary>
        public bool Insert(List<MediaItem> items, int index, bool autoStart)
        {
            items = items.SelectMany(Playable).ToList();
            if (!Connected)
            {
                return false;
            }
            int start;
            lock (m_lock)
            {
                if (index < -1 || index > m_queue.Count)
                {
                    return false;
                }
                start = index == -1 ? m_queue.Count : index;
                foreach (MediaItem item in items)
                {
                    item.AddRef();
                }
                m_queue.InsertRange(start, items);
            }
            SendQueue();
            if (autoStart && items.Count > 0)
            {
                Play(start);
            }
            return true;
        }

        public bool Delete(int index)
        {
            lock (m_lock)
            {
                if (!Connected || index < 0 || index >= m_queue.Count)
                {
                    return false;
                }
                m_queue[index].Release();
                m_queue.RemoveAt(index);
            }
            SendQueue();
            return true;
        }

        public bool Clear()
        {
            lock (m_lock)
            {
                if (!Connected)
                {
                    return false;
                }
                foreach (MediaItem item in m_queue)
                {
                    item.Release();
                }
                m_queue.Clear();
            }
            // The renderer stops with its queue.
            Send("STOP");
            SendQueue();
            return true;
        }

        /// <summary>Moves the item at from to stand before the item at to (to == count: to the end).</summary>
        public bool Move(int from, int to)
        {
            lock (m_lock)
            {
                if (!Connected || from < 0 || from >= m_queue.Count || to < 0 || to > m_queue.Count)
                {
                    return false;
                }
                MediaItem item = m_queue[from];
                m_queue.RemoveAt(from);
                m_queue.Insert(from < to ? to - 1 : to, item);
            }
            SendQueue();
            return true;
        }

        /// <summary>
        /// QUEUE with the URI and DIDL-Lite metadata of every item. The queue events follow the renderer's answer
        /// (QUEUE_COUNT); until then the queue is updating.
        /// </summary>
        private void SendQueue()
        {
            List<string> fields = new List<string>();
            lock (m_lock)
            {
                foreach (MediaItem item in m_queue)
                {
                    fields.Add(item.Uri);
                    fields.Add(item.Didl());
                }
            }
            Post(EVT.MEDIA_RENDERER_EVENT_QUEUE_UPDATES_STARTING);
            Send("QUEUE", fields.ToArray());
        }

        #endregion Queue

        #region Transport

        public bool Play(int index)
        {
            if (index < 0 || index >= QueueCount)
            {
                return false;
            }
            return Send("PLAY", index.ToString(CultureInfo.InvariantCulture));
        }

        public bool Next()
        {
            int count = QueueCount;
            if (count == 0)
            {
                return false;
            }
            if (Shuffle)
            {
                return Play(m_random.Next(count));
            }
            int next = CurrentIndex + 1;
            if (next >= count)
            {
                if (RepeatMode != REPEAT_QUEUE)
                {
                    return false;
                }
                next = 0;
            }
            return Play(next);
        }

        public bool Previous()
        {
            int count = QueueCount;
            if (count == 0)
            {
                return false;
            }
            int previous = CurrentIndex - 1;
            if (previous < 0)
            {
                if (RepeatMode != REPEAT_QUEUE)
                {
                    return Play(0);
                }
                previous = count - 1;
            }
            return Play(previous);
        }

        /// <summary>A photo is shown for the slideshow time, then the queue moves on.</summary>
        private void StartSlideshowTimer()
        {
            StopSlideshowTimer();
            bool isPhoto;
            lock (m_lock)
            {
                isPhoto = CurrentIndex >= 0 && CurrentIndex < m_queue.Count
                       && m_queue[CurrentIndex].Type == PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_PHOTO;
            }
            if (isPhoto && SlideshowTimeout > 0 && State == STATE_PLAYING)
            {
                int index = CurrentIndex;
                m_slideshowTimer = new Timer(_ => Core.Post(() =>
                {
                    if (Connected && State == STATE_PLAYING && CurrentIndex == index)
                    {
                        Next();
                    }
                }), null, SlideshowTimeout * 1000, Timeout.Infinite);
            }
        }

        private void StopSlideshowTimer()
        {
            Timer timer = m_slideshowTimer;
            m_slideshowTimer = null;
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        #endregion Transport
    }

    /// <summary>
    /// Finds renderers: every 2 seconds it asks the monitored renderers for their position and tries the ports 52100-52107 on 127.0.0.1 that have no connection yet.
    /// A renderer that answers HELLO is added to the list and announced with RENDERER_ADDED; one whose connection
    /// is lost is removed and announced with RENDERER_REMOVED.
    /// </summary>
    public static unsafe class RendererDiscovery
    {
        private static readonly object s_lock = new object();
        private static readonly Dictionary<int, RemoteRenderer> s_connected = new Dictionary<int, RemoteRenderer>();
        private static Timer s_timer;
        private static bool s_probing;

        public static void Start()
        {
            lock (s_lock)
            {
                if (s_timer == null)
                {
                    s_timer = new Timer(_ => Probe(), null, 0, 2000);
                }
            }
        }

        /// <summary>Stops looking and closes every connection (the control point is destroyed).</summary>
        public static void Stop()
        {
            List<RemoteRenderer> renderers;
            lock (s_lock)
            {
                if (s_timer != null)
                {
                    s_timer.Dispose();
                    s_timer = null;
                }
                renderers = new List<RemoteRenderer>(s_connected.Values);
            }
            foreach (RemoteRenderer renderer in renderers)
            {
                renderer.Disconnect();
            }
        }

        private static void Probe()
        {
            lock (s_lock)
            {
                if (s_probing || s_timer == null)
                {
                    return;
                }
                s_probing = true;
                // A renderer tells its position only when asked, so the ones being monitored are asked each round.
                foreach (RemoteRenderer renderer in s_connected.Values)
                {
                    if (renderer.ProgressNotifications)
                    {
                        renderer.Send("INFO");
                    }
                }
            }
            try
            {
                for (int port = LocalRenderer.FirstPort; port <= LocalRenderer.LastPort; port++)
                {
                    bool known;
                    lock (s_lock)
                    {
                        known = s_connected.ContainsKey(port);
                    }
                    if (!known)
                    {
                        TryConnect(port);
                    }
                }
            }
            finally
            {
                lock (s_lock)
                {
                    s_probing = false;
                }
            }
        }

        private static void TryConnect(int port)
        {
            TcpClient client = new TcpClient();
            try
            {
                if (!client.ConnectAsync("127.0.0.1", port).Wait(500) || !client.Connected)
                {
                    client.Close();
                    return;
                }
            }
            catch (Exception)
            {
                client.Close();
                return;
            }
            client.NoDelay = true;
            // Every address tried is this machine's, so every renderer found is local.
            RemoteRenderer renderer = new RemoteRenderer(port, client, true);
            lock (s_lock)
            {
                s_connected[port] = renderer;
            }
            renderer.StartReading();
            renderer.Send("HELLO");
        }

        /// <summary>Puts a renderer in the list and announces it (event thread).</summary>
        public static void Add(RemoteRenderer renderer)
        {
            lock (RendererList.Instance.Renderers)
            {
                RendererList.Instance.Renderers.Add(renderer);
            }
            ControlPointEvents.RaiseRendererEvent(true, renderer.Native);
        }

        /// <summary>Forgets a lost connection; a renderer in the list is taken out and announced (event thread).</summary>
        public static void Remove(RemoteRenderer renderer)
        {
            bool running;
            lock (s_lock)
            {
                RemoteRenderer known;
                if (s_connected.TryGetValue(renderer.Port, out known) && known == renderer)
                {
                    s_connected.Remove(renderer.Port);
                }
                running = s_timer != null;
            }
            bool removed;
            lock (RendererList.Instance.Renderers)
            {
                removed = RendererList.Instance.Renderers.Remove(renderer);
            }
            // Once stopped (closing, or the control point destroyed) nobody is told any more.
            if (removed && running)
            {
                ControlPointEvents.RaiseRendererEvent(false, renderer.Native);
            }
            renderer.Release();
        }
    }
}
