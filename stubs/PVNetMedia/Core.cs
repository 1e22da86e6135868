// Stand-in for the native PVNetMedia library (the control point and local renderer are not here).
// Core: what the other stand-in files share. NativeObject: unmanaged struct memory (32-bit layout) whose offset 0 holds
// a handle to the managed object, with a reference count and UTF-8 string slots; Core: UTF-8 conversion and the one
// event worker thread (events arrive in order, as from a network stack); NativeCallback: a wrapper's callback delegate
// and its private pointer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PVNetMedia
{
    public abstract unsafe class NativeObject
    {
        private readonly object m_lock = new object();
        private GCHandle m_handle;
        private int m_refs = 1;
        private Dictionary<string, IntPtr> m_strings;
        private Dictionary<string, string> m_stringValues;

        public readonly void* Ptr;

        protected NativeObject(int size)
        {
            if (size < IntPtr.Size)
            {
                size = IntPtr.Size;
            }
            IntPtr mem = Marshal.AllocHGlobal(size);
            new Span<byte>((void*)mem, size).Clear();
            m_handle = GCHandle.Alloc(this);
            *(IntPtr*)mem = GCHandle.ToIntPtr(m_handle);
            Ptr = (void*)mem;
        }

        protected NativeObject(void* mem)
        {
            m_handle = GCHandle.Alloc(this);
            *(IntPtr*)mem = GCHandle.ToIntPtr(m_handle);
            Ptr = mem;
        }

        public static T Get<T>(void* p) where T : NativeObject
        {
            return p == null ? null : FromHandle<T>(*(IntPtr*)p);
        }

        public static T FromHandle<T>(IntPtr h) where T : NativeObject
        {
            return h == IntPtr.Zero ? null : GCHandle.FromIntPtr(h).Target as T;
        }

        public void AddRef()
        {
            Interlocked.Increment(ref m_refs);
        }

        public void* Ref()
        {
            AddRef();
            return Ptr;
        }

        public void Release()
        {
            if (Interlocked.Decrement(ref m_refs) != 0)
            {
                return;
            }
            Destroy();
            lock (m_lock)
            {
                if (m_strings != null)
                {
                    foreach (IntPtr s in m_strings.Values)
                    {
                        Marshal.FreeHGlobal(s);
                    }
                    m_strings = null;
                }
            }
            *(IntPtr*)Ptr = IntPtr.Zero;
            m_handle.Free();
            Marshal.FreeHGlobal((IntPtr)Ptr);
        }

        public static void AddRef(void* p)
        {
            Get<NativeObject>(p)?.AddRef();
        }

        public static void Release(void* p)
        {
            Get<NativeObject>(p)?.Release();
        }

        /// <summary>Runs once when the last reference goes: release what this object holds.</summary>
        protected virtual void Destroy()
        {
        }

        public sbyte* Utf8(string slot, string value)
        {
            lock (m_lock)
            {
                if (m_strings == null)
                {
                    m_strings = new Dictionary<string, IntPtr>();
                    m_stringValues = new Dictionary<string, string>();
                }
                IntPtr old;
                if (m_strings.TryGetValue(slot, out old))
                {
                    // the same value keeps its copy, so a pointer handed out earlier stays valid
                    if (value != null && m_stringValues[slot] == value)
                    {
                        return (sbyte*)old;
                    }
                    Marshal.FreeHGlobal(old);
                    m_strings.Remove(slot);
                }
                if (value == null)
                {
                    return null;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                IntPtr mem = Marshal.AllocHGlobal(bytes.Length + 1);
                Marshal.Copy(bytes, 0, mem, bytes.Length);
                ((byte*)mem)[bytes.Length] = 0;
                m_strings[slot] = mem;
                m_stringValues[slot] = value;
                return (sbyte*)mem;
            }
        }
    }

    public sealed unsafe class NativeCallback
    {
        private readonly Delegate m_delegate;
        private readonly IntPtr m_function;
        private readonly void* m_private;

        public NativeCallback(Delegate d, void* pPrivate)
        {
            m_delegate = d;
            m_function = Marshal.GetFunctionPointerForDelegate(d);
            m_private = pPrivate;
        }

        public bool Invoke(void* pEvent)
        {
            return ((delegate* unmanaged<void*, void*, byte>)m_function)(pEvent, m_private) != 0;
        }
    }

    public static unsafe class Core
    {
        private static readonly BlockingCollection<Action> s_events = new BlockingCollection<Action>();
        private static Thread s_worker;

        public static string FromUtf8(sbyte* s)
        {
            return s == null ? null : Marshal.PtrToStringUTF8((IntPtr)s);
        }

        public static void Post(Action a)
        {
            lock (s_events)
            {
                if (s_worker == null)
                {
                    s_worker = new Thread(Pump) { IsBackground = true, Name = "PVNetMedia events" };
                    s_worker.Start();
                }
            }
            s_events.Add(a);
        }

        private static void Pump()
        {
            foreach (Action a in s_events.GetConsumingEnumerable())
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine("PVNetMedia event: " + e);
                }
            }
        }
    }
}
