// Stand-in for the native PVNetMedia library: the control point manager. It finds the media servers (the folders under
// the media root: env PVNETMEDIA_ROOT, else "media" beside the program), starts the renderer discovery (Renderer.cs),
// and raises the control point events through the callback 001 registers. ControlPointEvents.RaiseRendererEvent
// announces a renderer added (true) or removed (false), RaiseServerEvent a server added.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using PVNetMedia;

[StructLayout(LayoutKind.Sequential)]
public struct PVControlPoint
{
}

[StructLayout(LayoutKind.Sequential)]
public struct PVControlPointEvent
{
}

namespace PVNetMedia
{
    /// <summary>The types of CONTROL_POINT_M_EVENT.</summary>
    public enum ControlPointEventType { RENDERER_ADDED = 0, RENDERER_REMOVED, SERVER_ADDED, SERVER_REMOVED, SERVER_RESCAN }

    public unsafe class ControlPointEvent : NativeObject
    {
        public readonly ControlPointEventType Type;
        public readonly NativeObject Subject;

        public ControlPointEvent(ControlPointEventType type, NativeObject subject) : base(sizeof(PVControlPointEvent))
        {
            Type = type;
            Subject = subject;
            subject?.AddRef();
        }

        protected override void Destroy() { Subject?.Release(); }
    }

    public unsafe class ControlPoint : NativeObject
    {
        private static ControlPoint s_instance;
        public readonly List<MediaServer> Servers = new List<MediaServer>();
        private NativeCallback m_callback;

        public static ControlPoint Instance
        {
            get
            {
                lock (typeof(ControlPoint))
                {
                    if (s_instance == null)
                    {
                        s_instance = new ControlPoint();
                        RendererDiscovery.Start();
                    }
                    return s_instance;
                }
            }
        }

        private ControlPoint() : base(sizeof(PVControlPoint)) { }

        public static string MediaRoot
        {
            get { return Environment.GetEnvironmentVariable("PVNETMEDIA_ROOT") ?? Path.Combine(AppContext.BaseDirectory, "media"); }
        }

        /// <summary>Registers the callback and announces the servers found under the media root.</summary>
        public void SetCallback(NativeCallback callback)
        {
            m_callback = callback;
            if (callback == null || !Directory.Exists(MediaRoot))
                return;
            foreach (string dir in Directory.GetDirectories(MediaRoot))
            {
                lock (Servers)
                {
                    if (Servers.Exists(s => string.Equals(s.Folder, dir, StringComparison.OrdinalIgnoreCase)))
                        continue;
                }
                MediaServer server = new MediaServer(dir);
                lock (Servers)
                    Servers.Add(server);
                Core.Post(() => ControlPointEvents.RaiseServerEvent(true, (PVMediaServer*)server.Ptr));
            }
        }

        public void Raise(ControlPointEventType type, NativeObject subject)
        {
            ControlPointEvent ev = new ControlPointEvent(type, subject);
            NativeCallback cb = m_callback;
            if (cb != null)
                cb.Invoke(ev.Ptr);
            ev.Release();
        }

        public static void Destroy()
        {
            ControlPoint cp;
            lock (typeof(ControlPoint))
            {
                cp = s_instance;
                s_instance = null;
            }
            if (cp == null)
                return;
            RendererDiscovery.Stop();
            cp.m_callback = null;
            lock (cp.Servers)
            {
                foreach (MediaServer s in cp.Servers)
                    s.Release();
                cp.Servers.Clear();
            }
            cp.Release();
        }
    }

    /// <summary>Raise the added/removed events (call on the event thread).</summary>
    public static unsafe class ControlPointEvents
    {
        public static void RaiseRendererEvent(bool added, PVMediaRenderer* renderer)
        {
            ControlPoint.Instance.Raise(added ? ControlPointEventType.RENDERER_ADDED : ControlPointEventType.RENDERER_REMOVED, NativeObject.Get<NativeObject>(renderer));
        }

        public static void RaiseServerEvent(bool added, PVMediaServer* server)
        {
            ControlPoint.Instance.Raise(added ? ControlPointEventType.SERVER_ADDED : ControlPointEventType.SERVER_REMOVED, NativeObject.Get<NativeObject>(server));
        }
    }
}

public static unsafe partial class PVControlPoint_Public
{
    private static Logger s_log;

    public static PVControlPoint* GetControlPointManagerInstance() { return (PVControlPoint*)ControlPoint.Instance.Ptr; }
    public static void ControlPointManager_SetCallback(PVControlPoint* cp, Delegate callback, void* pPrivate) { NativeObject.Get<ControlPoint>(cp).SetCallback(callback == null ? null : new NativeCallback(callback, pPrivate)); }
    public static void Marshalled_ControlPoint_Closing() { RendererDiscovery.Stop(); }
    public static void PVControlPoint_Destroy() { ControlPoint.Destroy(); }

    public static void CP_RetainMediaServerEvent(PVControlPointEvent* pEvent) { NativeObject.AddRef(pEvent); }
    public static void CP_ReleaseMediaServerEvent(PVControlPointEvent* pEvent) { NativeObject.Release(pEvent); }
    public static int MediaServerEvent_GetType(PVControlPointEvent* pEvent) { return (int)NativeObject.Get<ControlPointEvent>(pEvent).Type; }
    public static PVMediaRenderer* ControlPointEvent_GetRendererObject(PVControlPointEvent* pEvent)
    {
        ControlPointEvent ev = NativeObject.Get<ControlPointEvent>(pEvent);
        return ev.Subject is MediaServer || ev.Subject == null ? null : (PVMediaRenderer*)ev.Subject.Ref();
    }
    public static PVMediaServer* ControlPointEvent_GetServerObject(PVControlPointEvent* pEvent)
    {
        MediaServer server = NativeObject.Get<ControlPointEvent>(pEvent).Subject as MediaServer;
        return server == null ? null : (PVMediaServer*)server.Ref();
    }

    public static void PVControlPoint_StartLogging(sbyte* fileName, uint flags, uint minimumMessageLevel) { s_log = new Logger(Marshal.PtrToStringAnsi((IntPtr)fileName), flags, minimumMessageLevel); }
    public static void PVControlPoint_StopLogging() { s_log = null; }
    public static void PVControlPoint_CleanupNMCLogger() { }
    public static void PVControlPoint_StartNMCLogging(PVControlPoint* cp, sbyte* fileName, uint flags, uint minimumMessageLevel) { }
    public static void PVControlPoint_WriteLogEntry(uint requiredFlag, uint messageLevel, sbyte* message) { s_log?.Write(requiredFlag, messageLevel, Marshal.PtrToStringAnsi((IntPtr)message)); }
}
