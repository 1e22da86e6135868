// Stand-in for the native PVNetMedia library (the control point and local renderer are not here).
// Local renderer: listens on 127.0.0.1, on the first free port from 52100 to 52107, for control points
// (line protocol: Renderer.cs). Each line from a control point becomes a local renderer event raised
// on the event thread through the callback the wrapper registers; the name, play state, position,
// duration, volume and mute the program sets go back to the control points as lines. The queue a
// control point sends is what the queue functions serve.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using PVNetMedia;

/// <summary>Native local renderer (offset 0: handle to its PVNetMedia.LocalRenderer).</summary>
public struct PVLocalRenderer
{
}

/// <summary>Native local renderer event (offset 0: handle; fields from offset 12, see LocalRendererEvent).</summary>
public struct PVLocalRendererEvent
{
}

public struct PVLocalRendererPlayCommandEvent
{
}

public struct PVLocalRendererPlayInfoSetEvent
{
}

/// <summary>Native queue item (offset 0: handle to its PVNetMedia.QueueItem).</summary>
public struct PVQueueItem
{
}

namespace PVNetMedia
{
    public sealed unsafe class QueueItem : NativeObject
    {
        public readonly string URI;
        public readonly string Metadata;
        public readonly DidlItem Item;

        public QueueItem(string uri, string metadata) : base(IntPtr.Size)
        {
            URI = uri;
            Metadata = metadata;
            Item = DidlItem.Parse(metadata);
        }
    }

    /// <summary>
    /// One event, in the 32-bit layout the wrappers read: play command Int32 at 12; play info char* URL
    /// at 12, char* Metadata at 16 (UTF-16), UInt32 Volume at 20, Int32 Seek at 24, byte Mute at 28,
    /// flags HasURLAndMetadata 29, HasVolume 30, HasMute 31, HasSeek 32.
    /// </summary>
    public sealed unsafe class LocalRendererEvent : NativeObject
    {
        // LOCAL_RENDERER_M_EVENT
        public const int PLAY_INFO_SET = 0;
        public const int PLAY_COMMAND = 1;
        public const int GET_INFO = 2;
        public const int GET_VOLUME = 3;
        public const int GET_MUTE = 4;
        public const int QUEUE_UPDATED = 5;
        public const int QUEUE_PLAYING = 6;
        public const int QUEUE_STOPPED = 7;

        // PLAY_CONTROL_COMMAND_M
        public const int COMMAND_PLAY = 0;
        public const int COMMAND_PAUSE = 1;
        public const int COMMAND_RESUME = 2;
        public const int COMMAND_STOP = 3;

        private const int Size = 36;
        private const int OffsetCommand = 12;
        private const int OffsetURL = 12;
        private const int OffsetMetadata = 16;
        private const int OffsetVolume = 20;
        private const int OffsetSeek = 24;
        private const int OffsetMute = 28;
        private const int OffsetHasURLAndMetadata = 29;
        private const int OffsetHasVolume = 30;
        private const int OffsetHasMute = 31;
        private const int OffsetHasSeek = 32;

        public readonly int Type;
        private IntPtr m_url;
        private IntPtr m_metadata;

        public LocalRendererEvent(int type) : base(Size)
        {
            Type = type;
        }

        private byte* Field(int offset)
        {
            return (byte*)Ptr + offset;
        }

        public static LocalRendererEvent PlayCommand(int command)
        {
            LocalRendererEvent e = new LocalRendererEvent(PLAY_COMMAND);
            *(int*)e.Field(OffsetCommand) = command;
            return e;
        }

        public static LocalRendererEvent Media(string url, string metadata)
        {
            LocalRendererEvent e = new LocalRendererEvent(PLAY_INFO_SET);
            e.m_url = Marshal.StringToHGlobalUni(url ?? "");
            e.m_metadata = Marshal.StringToHGlobalUni(metadata ?? "");
            *(IntPtr*)e.Field(OffsetURL) = e.m_url;
            *(IntPtr*)e.Field(OffsetMetadata) = e.m_metadata;
            *e.Field(OffsetHasURLAndMetadata) = 1;
            return e;
        }

        public static LocalRendererEvent Volume(uint volume)
        {
            LocalRendererEvent e = new LocalRendererEvent(PLAY_INFO_SET);
            *(uint*)e.Field(OffsetVolume) = volume;
            *e.Field(OffsetHasVolume) = 1;
            return e;
        }

        public static LocalRendererEvent Mute(bool mute)
        {
            LocalRendererEvent e = new LocalRendererEvent(PLAY_INFO_SET);
            *e.Field(OffsetMute) = (byte)(mute ? 1 : 0);
            *e.Field(OffsetHasMute) = 1;
            return e;
        }

        public static LocalRendererEvent Seek(int positionMS)
        {
            LocalRendererEvent e = new LocalRendererEvent(PLAY_INFO_SET);
            *(int*)e.Field(OffsetSeek) = positionMS;
            *e.Field(OffsetHasSeek) = 1;
            return e;
        }

        protected override void Destroy()
        {
            if (m_url != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_url);
            }
            if (m_metadata != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_metadata);
            }
        }
    }

    public sealed unsafe class LocalRenderer : NativeObject
    {
        public const int FirstPort = 52100;
        public const int LastPort = 52107;

        // PLAY_STATE_M
        public const int STOPPED = 0;
        public const int PLAYING = 1;
        public const int TRANSITIONING = 2;
        public const int PAUSED_PLAYBACK = 3;
        public const int NO_MEDIA_PRESENT = 6;

        /// <summary>The one local renderer of the process (DestroyPVLocalRenderer takes no pointer).</summary>
        public static LocalRenderer Instance;

        private sealed class Link
        {
            public TcpClient Client;
            public StreamWriter Writer;
        }

        private readonly object m_lock = new object();
        private string m_name;
        private int m_playState = NO_MEDIA_PRESENT;
        private int m_position;
        private int m_duration;
        private uint m_volume = 100;
        private bool m_mute;
        private readonly List<QueueItem> m_queue = new List<QueueItem>();
        private int m_index = -1;
        private bool m_queueActive;
        private DidlItem m_current = DidlItem.Parse(null);
        private NativeCallback m_callback;
        private TcpListener m_listener;
        private readonly List<Link> m_links = new List<Link>();

        public int Port;

        public LocalRenderer(string name) : base(IntPtr.Size)
        {
            m_name = name ?? "";
        }

        // ---- network

        public void Start()
        {
            for (int port = FirstPort; port <= LastPort && m_listener == null; port++)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    listener.Start();
                    m_listener = listener;
                    Port = port;
                }
                catch (SocketException)
                {
                }
            }
            if (m_listener == null)
            {
                Log(Logger.FLAG_UPNP, Logger.LEVEL_WARNING, "No free port from " + FirstPort + " to " + LastPort + "; renderer not advertised");
                return;
            }
            Log(Logger.FLAG_UPNP, Logger.LEVEL_INFO, "Renderer '" + m_name + "' listening on 127.0.0.1:" + Port);
            Thread accept = new Thread(AcceptLoop) { IsBackground = true, Name = "PVLocalRenderer listener" };
            accept.Start(m_listener);
        }

        private void AcceptLoop(object state)
        {
            TcpListener listener = (TcpListener)state;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Link link = new Link();
                link.Client = client;
                link.Writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
                link.Writer.NewLine = "\n";
                link.Writer.AutoFlush = true;
                lock (m_links)
                {
                    m_links.Add(link);
                }
                Thread reader = new Thread(ReadLoop) { IsBackground = true, Name = "PVLocalRenderer link" };
                reader.Start(link);
            }
        }

        private void ReadLoop(object state)
        {
            Link link = (Link)state;
            try
            {
                StreamReader reader = new StreamReader(link.Client.GetStream(), new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Log(Logger.FLAG_UPNP, Logger.LEVEL_INFO, "<- " + line);
                    try
                    {
                        Handle(link, line);
                    }
                    catch (FormatException)
                    {
                    }
                    catch (OverflowException)
                    {
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            Drop(link);
        }

        private void Drop(Link link)
        {
            lock (m_links)
            {
                m_links.Remove(link);
            }
            link.Client.Close();
        }

        private static string Line(string[] fields)
        {
            StringBuilder line = new StringBuilder(fields[0]);
            for (int i = 1; i < fields.Length; i++)
            {
                line.Append('\t').Append(Uri.EscapeDataString(fields[i] ?? ""));
            }
            return line.ToString();
        }

        private void SendTo(Link link, params string[] fields)
        {
            string line = Line(fields);
            try
            {
                lock (link)
                {
                    link.Writer.WriteLine(line);
                }
                Log(Logger.FLAG_UPNP, Logger.LEVEL_INFO, "-> " + line);
            }
            catch (Exception)
            {
                Drop(link);
            }
        }

        /// <summary>Sends a line to every connected control point.</summary>
        private void Send(params string[] fields)
        {
            Link[] links;
            lock (m_links)
            {
                links = m_links.ToArray();
            }
            foreach (Link link in links)
            {
                SendTo(link, fields);
            }
        }

        private static string Number(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string StateName(int playState)
        {
            switch (playState)
            {
                case PLAYING:
                    return "PLAYING";
                case PAUSED_PLAYBACK:
                    return "PAUSED";
                case TRANSITIONING:
                    return "TRANSITIONING";
                case NO_MEDIA_PRESENT:
                    return "NO_MEDIA";
                default:
                    return "STOPPED";
            }
        }

        private void Handle(Link link, string line)
        {
            string[] fields = line.Split('\t');
            for (int i = 1; i < fields.Length; i++)
            {
                fields[i] = Uri.UnescapeDataString(fields[i]);
            }
            switch (fields[0])
            {
                case "HELLO":
                    lock (m_lock)
                    {
                        SendTo(link, "NAME", m_name);
                        SendTo(link, "STATE", StateName(m_playState));
                        SendTo(link, "POSITION", Number(m_position));
                        SendTo(link, "DURATION", Number(m_duration));
                        SendTo(link, "VOLUME", Number(m_volume));
                        SendTo(link, "MUTE", m_mute ? "1" : "0");
                        SendTo(link, "INDEX", Number(m_index));
                        SendTo(link, "QUEUE_COUNT", Number(m_queue.Count));
                    }
                    // the program answers with its player's own volume and mute
                    Raise(new LocalRendererEvent(LocalRendererEvent.GET_VOLUME));
                    Raise(new LocalRendererEvent(LocalRendererEvent.GET_MUTE));
                    break;
                case "QUEUE":
                    SetQueue(fields);
                    Raise(new LocalRendererEvent(LocalRendererEvent.QUEUE_UPDATED));
                    break;
                case "PLAY":
                    PlayIndex(Int32.Parse(fields[1], CultureInfo.InvariantCulture));
                    break;
                case "PAUSE":
                    Raise(LocalRendererEvent.PlayCommand(LocalRendererEvent.COMMAND_PAUSE));
                    break;
                case "RESUME":
                    Raise(LocalRendererEvent.PlayCommand(LocalRendererEvent.COMMAND_RESUME));
                    break;
                case "STOP":
                    lock (m_lock)
                    {
                        m_queueActive = false;
                    }
                    Raise(LocalRendererEvent.PlayCommand(LocalRendererEvent.COMMAND_STOP));
                    Raise(new LocalRendererEvent(LocalRendererEvent.QUEUE_STOPPED));
                    break;
                case "SEEK":
                    Raise(LocalRendererEvent.Seek(Int32.Parse(fields[1], CultureInfo.InvariantCulture)));
                    break;
                case "VOLUME":
                    Raise(LocalRendererEvent.Volume(UInt32.Parse(fields[1], CultureInfo.InvariantCulture)));
                    break;
                case "MUTE":
                    Raise(LocalRendererEvent.Mute(fields[1] == "1"));
                    break;
                case "INFO":
                    Raise(new LocalRendererEvent(LocalRendererEvent.GET_INFO));
                    break;
            }
        }

        // ---- events

        public void SetCallback(NativeCallback callback)
        {
            m_callback = callback;
        }

        /// <summary>Raises the event on the event thread; the callback gets (and releases) its reference.</summary>
        private void Raise(LocalRendererEvent e)
        {
            Log(Logger.FLAG_EVENTING, Logger.LEVEL_INFO, "event " + e.Type);
            Core.Post(() =>
            {
                NativeCallback callback = m_callback;
                if (callback != null)
                {
                    callback.Invoke(e.Ptr);
                }
                else
                {
                    e.Release();
                }
            });
        }

        private void Log(uint flag, uint level, string message)
        {
            Logger log = Logger.LocalRendererNMC;
            if (log != null)
            {
                log.Write(flag, level, message);
            }
        }

        // ---- state

        public string Name
        {
            get { return m_name; }
            set
            {
                m_name = value ?? "";
                Send("NAME", m_name);
            }
        }

        public int PlayState
        {
            get { return m_playState; }
            set
            {
                m_playState = value;
                Send("STATE", StateName(value));
            }
        }

        public int Position
        {
            set
            {
                m_position = value;
                Send("POSITION", Number(value));
            }
        }

        public int Duration
        {
            set
            {
                m_duration = value;
                Send("DURATION", Number(value));
            }
        }

        public uint Volume
        {
            get { return m_volume; }
            set
            {
                m_volume = value;
                Send("VOLUME", Number(value));
            }
        }

        public bool Mute
        {
            get { return m_mute; }
            set
            {
                m_mute = value;
                Send("MUTE", value ? "1" : "0");
            }
        }

        public DidlItem Current
        {
            get { return m_current; }
        }

        public bool IsStopped
        {
            get { return m_playState == STOPPED || m_playState == NO_MEDIA_PRESENT; }
        }

        public bool IsPlaying
        {
            get { return m_playState == PLAYING || m_playState == TRANSITIONING; }
        }

        public bool IsPaused
        {
            get { return m_playState == PAUSED_PLAYBACK; }
        }

        public void MediaEnded()
        {
            int next;
            bool wasActive;
            lock (m_lock)
            {
                wasActive = m_queueActive;
                next = (m_queueActive && m_index + 1 < m_queue.Count) ? m_index + 1 : -1;
                if (next < 0)
                {
                    m_queueActive = false;
                }
            }
            // Sent once the next index is taken, so a control point's answer (repeat, shuffle) cannot be stepped past.
            Send("ENDED");
            if (next >= 0)
            {
                PlayIndex(next);
                return;
            }
            PlayState = STOPPED;
            if (wasActive)
            {
                Raise(new LocalRendererEvent(LocalRendererEvent.QUEUE_STOPPED));
            }
        }

        public void PlaybackFailed()
        {
            lock (m_lock)
            {
                m_queueActive = false;
            }
            PlayState = STOPPED;
        }

        // ---- queue

        /// <summary>QUEUE uri1 meta1 uri2 meta2 ...: replaces the queue; the item playing keeps its place if it is still there.</summary>
        private void SetQueue(string[] fields)
        {
            List<QueueItem> old;
            int index;
            int count;
            lock (m_lock)
            {
                string playing = (m_index >= 0 && m_index < m_queue.Count) ? m_queue[m_index].URI : null;
                old = new List<QueueItem>(m_queue);
                m_queue.Clear();
                for (int i = 1; i + 1 < fields.Length; i += 2)
                {
                    m_queue.Add(new QueueItem(fields[i], fields[i + 1]));
                }
                if (playing == null || m_index >= m_queue.Count || m_queue[m_index].URI != playing)
                {
                    m_index = m_queue.FindIndex(item => item.URI == playing);
                }
                if (m_index < 0)
                {
                    m_queueActive = false;
                }
                if (m_queue.Count == 0)
                {
                    m_current = DidlItem.Parse(null);
                }
                index = m_index;
                count = m_queue.Count;
            }
            foreach (QueueItem item in old)
            {
                item.Release();
            }
            Send("QUEUE_COUNT", Number(count));
            Send("INDEX", Number(index));
        }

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

        /// <summary>+1: the caller releases.</summary>
        public QueueItem GetQueueItem(int index)
        {
            lock (m_lock)
            {
                if (index < 0 || index >= m_queue.Count)
                {
                    return null;
                }
                m_queue[index].AddRef();
                return m_queue[index];
            }
        }

        public int CurrentIndex
        {
            get { return m_index; }
        }

        public int NumItemsStillToBePlayed
        {
            get
            {
                lock (m_lock)
                {
                    return m_index < 0 ? m_queue.Count : m_queue.Count - m_index - 1;
                }
            }
        }

        /// <summary>Plays queue item index: sets the media (PLAY_INFO_SET), starts it (PLAY_COMMAND) and raises QUEUE_PLAYING.</summary>
        public bool PlayIndex(int index)
        {
            QueueItem item;
            lock (m_lock)
            {
                if (index < 0 || index >= m_queue.Count)
                {
                    return false;
                }
                m_index = index;
                m_queueActive = true;
                item = m_queue[index];
                m_current = item.Item;
            }
            Send("INDEX", Number(index));
            Raise(LocalRendererEvent.Media(item.URI, item.Metadata));
            Raise(LocalRendererEvent.PlayCommand(LocalRendererEvent.COMMAND_PLAY));
            Raise(new LocalRendererEvent(LocalRendererEvent.QUEUE_PLAYING));
            return true;
        }

        public void StopQueue()
        {
            lock (m_lock)
            {
                m_queueActive = false;
            }
        }

        public void ClearQueue()
        {
            List<QueueItem> old;
            lock (m_lock)
            {
                old = new List<QueueItem>(m_queue);
                m_queue.Clear();
                m_index = -1;
                m_queueActive = false;
                m_current = DidlItem.Parse(null);
            }
            foreach (QueueItem item in old)
            {
                item.Release();
            }
            Send("QUEUE_COUNT", "0");
            Send("INDEX", "-1");
        }

        protected override void Destroy()
        {
            if (m_listener != null)
            {
                m_listener.Stop();
            }
            Link[] links;
            lock (m_links)
            {
                links = m_links.ToArray();
            }
            foreach (Link link in links)
            {
                Drop(link);
            }
            m_callback = null;
            lock (m_lock)
            {
                foreach (QueueItem item in m_queue)
                {
                    item.Release();
                }
                m_queue.Clear();
            }
        }
    }
}

namespace PVNMCUtilManagedLibrary
{
    public static unsafe partial class NativeMethods
    {
        private static LocalRenderer Renderer(PVLocalRenderer* pRenderer)
        {
            return NativeObject.Get<LocalRenderer>(pRenderer);
        }

        // ---- renderer

        /// <summary>Creates the local renderer and advertises it under the name (ANSI, as 002 passes it).</summary>
        public static PVLocalRenderer* CreatePVLocalRenderer(sbyte* name)
        {
            LocalRenderer renderer = new LocalRenderer(Marshal.PtrToStringAnsi((IntPtr)name));
            LocalRenderer.Instance = renderer;
            renderer.Start();
            return (PVLocalRenderer*)renderer.Ptr;
        }

        /// <summary>callback: bool (PVLocalRendererEvent*, void*), which releases the event it is given.</summary>
        public static void SetPVLocalRendererCallback(PVLocalRenderer* pRenderer, Delegate callback, void* pPrivate)
        {
            Renderer(pRenderer).SetCallback(callback == null ? null : new NativeCallback(callback, pPrivate));
        }

        public static void DestroyPVLocalRenderer()
        {
            LocalRenderer renderer = LocalRenderer.Instance;
            LocalRenderer.Instance = null;
            if (renderer != null)
            {
                renderer.Release();
            }
        }

        public static sbyte* GetPVLocalRendererName(PVLocalRenderer* pRenderer)
        {
            LocalRenderer renderer = Renderer(pRenderer);
            return renderer.Utf8("name", renderer.Name);
        }

        public static void SetPVLocalRendererName(PVLocalRenderer* pRenderer, sbyte* name)
        {
            Renderer(pRenderer).Name = Marshal.PtrToStringAnsi((IntPtr)name);
        }

        public static int GetPVLocalRendererPlayState(PVLocalRenderer* pRenderer)
        {
            return Renderer(pRenderer).PlayState;
        }

        public static void SetPVLocalRendererPlayState(PVLocalRenderer* pRenderer, int playState)
        {
            Renderer(pRenderer).PlayState = playState;
        }

        public static void SetPVLocalRendererAllowedActions(PVLocalRenderer* pRenderer, int allowedActions)
        {
        }

        public static void SetPVLocalRendererPlaybackPosition(PVLocalRenderer* pRenderer, int positionMS)
        {
            Renderer(pRenderer).Position = positionMS;
        }

        public static void SetPVLocalRendererDuration(PVLocalRenderer* pRenderer, int durationMS)
        {
            Renderer(pRenderer).Duration = durationMS;
        }

        /// <summary>Set* sends the value when it changed; Broadcast* always sends it.</summary>
        public static void SetPVLocalRendererVolume(PVLocalRenderer* pRenderer, uint volume)
        {
            LocalRenderer renderer = Renderer(pRenderer);
            if (renderer.Volume != volume)
            {
                renderer.Volume = volume;
            }
        }

        public static void BroadcastPVLocalRendererVolume(PVLocalRenderer* pRenderer, uint volume)
        {
            Renderer(pRenderer).Volume = volume;
        }

        public static void SetPVLocalRendererMute(PVLocalRenderer* pRenderer, bool mute)
        {
            LocalRenderer renderer = Renderer(pRenderer);
            if (renderer.Mute != mute)
            {
                renderer.Mute = mute;
            }
        }

        public static void BroadcastPVLocalRendererMute(PVLocalRenderer* pRenderer, bool mute)
        {
            Renderer(pRenderer).Mute = mute;
        }

        public static sbyte* GetPVLocalRendererCurrentTitle(PVLocalRenderer* pRenderer)
        {
            LocalRenderer renderer = Renderer(pRenderer);
            return renderer.Utf8("title", renderer.Current.Title);
        }

        public static sbyte* GetPVLocalRendererCurrentArtist(PVLocalRenderer* pRenderer)
        {
            LocalRenderer renderer = Renderer(pRenderer);
            return renderer.Utf8("artist", renderer.Current.Artist);
        }

        public static sbyte* GetPVLocalRendererCurrentAlbum(PVLocalRenderer* pRenderer)
        {
            LocalRenderer renderer = Renderer(pRenderer);
            return renderer.Utf8("album", renderer.Current.Album);
        }

        public static int GetPVLocalRendererCurrentImageOrientation(PVLocalRenderer* pRenderer)
        {
            return 0;
        }

        public static void BroadcastPVLocalRendererMediaEnded(PVLocalRenderer* pRenderer)
        {
            Renderer(pRenderer).MediaEnded();
        }

        public static void BroadcastPVLocalRendererPlaybackFailed(PVLocalRenderer* pRenderer)
        {
            Renderer(pRenderer).PlaybackFailed();
        }

        public static void BroadcastPVLocalRendererStop(PVLocalRenderer* pRenderer)
        {
            Renderer(pRenderer).PlayState = LocalRenderer.STOPPED;
        }

        public static void BroadcastPVLocalRendererPause(PVLocalRenderer* pRenderer)
        {
            Renderer(pRenderer).PlayState = LocalRenderer.PAUSED_PLAYBACK;
        }

        public static void BroadcastPVLocalRendererPlay(PVLocalRenderer* pRenderer)
        {
            Renderer(pRenderer).PlayState = LocalRenderer.PLAYING;
        }

        public static void BroadcastPVLocalRendererPlaybackPosition(PVLocalRenderer* pRenderer, int positionMS)
        {
            Renderer(pRenderer).Position = positionMS;
        }

        // ---- queue

        public static int GetPVLocalRendererQueueCount(PVLocalRenderer* pRenderer)
        {
            return Renderer(pRenderer).QueueCount;
        }

        public static PVQueueItem* GetPVLocalRendererQueueItem(PVLocalRenderer* pRenderer, int index)
        {
            QueueItem item = Renderer(pRenderer).GetQueueItem(index);
            return item == null ? null : (PVQueueItem*)item.Ptr;
        }

        public static int GetPVLocalRendererCurrentlyPlayingIndexInQueue(PVLocalRenderer* pRenderer)
        {
            return Renderer(pRenderer).CurrentIndex;
        }

        public static int GetPVLocalRendererNumItemsStillToBePlayedInQueue(PVLocalRenderer* pRenderer)
        {
            return Renderer(pRenderer).NumItemsStillToBePlayed;
        }

        public static bool PVLocalRendererIsStopped(PVLocalRenderer* pRenderer)
        {
            return Renderer(pRenderer).IsStopped;
        }

        public static bool PVLocalRendererIsPlaying(PVLocalRenderer* pRenderer)
        {
            return Renderer(pRenderer).IsPlaying;
        }

        public static bool PVLocalRendererIsPaused(PVLocalRenderer* pRenderer)
        {
            return Renderer(pRenderer).IsPaused;
        }

        public static bool PVLocalRendererCanPlay(PVLocalRenderer* pRenderer)
        {
            return Renderer(pRenderer).QueueCount > 0;
        }

        public static bool PlayPVLocalRendererIndex(PVLocalRenderer* pRenderer, int index)
        {
            return Renderer(pRenderer).PlayIndex(index);
        }

        public static void StopPVLocalRendererQueue(PVLocalRenderer* pRenderer)
        {
            Renderer(pRenderer).StopQueue();
        }

        public static void ClearPVLocalRendererQueue(PVLocalRenderer* pRenderer)
        {
            Renderer(pRenderer).ClearQueue();
        }

        // ---- events

        public static void AddRefPVLocalRendererEvent(PVLocalRendererEvent* pEvent)
        {
            NativeObject.AddRef(pEvent);
        }

        public static void ReleasePVLocalRendererEvent(PVLocalRendererEvent* pEvent)
        {
            NativeObject.Release(pEvent);
        }

        public static int GetPVLocalRendererEventType(PVLocalRendererEvent* pEvent)
        {
            return NativeObject.Get<LocalRendererEvent>(pEvent).Type;
        }

        // ---- queue items

        public static void AddRefPVQueueItem(PVQueueItem* pItem)
        {
            NativeObject.AddRef(pItem);
        }

        public static void ReleasePVQueueItem(PVQueueItem* pItem)
        {
            NativeObject.Release(pItem);
        }

        public static sbyte* GetPVQueueItemTitle(PVQueueItem* pItem)
        {
            QueueItem item = NativeObject.Get<QueueItem>(pItem);
            return item.Utf8("title", item.Item.Title);
        }

        public static sbyte* GetPVQueueItemArtist(PVQueueItem* pItem)
        {
            QueueItem item = NativeObject.Get<QueueItem>(pItem);
            return item.Utf8("artist", item.Item.Artist);
        }

        public static sbyte* GetPVQueueItemThumbnailURI(PVQueueItem* pItem)
        {
            QueueItem item = NativeObject.Get<QueueItem>(pItem);
            return item.Utf8("thumbnail", item.Item.ThumbnailURI);
        }
    }
}
