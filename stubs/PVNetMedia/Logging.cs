// Stand-in for the native PVNetMedia library (the control point and local renderer are not here).
// Logging: plain lines appended to the file named at start. An entry is written when its flag is one
// of the flags logged and its level is at least the minimum level.
using System;
using System.IO;
using System.Runtime.InteropServices;
using PVNetMedia;

namespace PVNetMedia
{
    public sealed class Logger
    {
        private readonly object m_lock = new object();
        private readonly string m_path;
        private readonly uint m_flags;
        private readonly uint m_minLevel;

        public Logger(string path, uint flags, uint minLevel)
        {
            m_path = path;
            m_flags = flags;
            m_minLevel = minLevel;
        }

        public void Write(uint flag, uint level, string message)
        {
            if ((m_flags & flag) == 0 || level < m_minLevel || String.IsNullOrEmpty(m_path))
            {
                return;
            }
            lock (m_lock)
            {
                try
                {
                    File.AppendAllText(m_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + level + "\t" + message + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>The local renderer's log (StartPVLocalRendererLogging) and its network log (StartPVLocalRendererNMCLogging).</summary>
        public static Logger LocalRenderer;
        public static Logger LocalRendererNMC;

        /// <summary>Flags and levels as 002 names them (LOG_FLAG_*, MESSAGE_LEVEL_*).</summary>
        public const uint FLAG_UPNP = 0x0001;
        public const uint FLAG_EVENTING = 0x0004;
        public const uint LEVEL_INFO = 1;
        public const uint LEVEL_WARNING = 2;
    }
}

namespace PVNMCUtilManagedLibrary
{
    public static unsafe partial class NativeMethods
    {
        // 002 hands file names and messages over as ANSI strings (Marshal.StringToHGlobalAnsi).
        public static void StartPVLocalRendererLogging(sbyte* fileName, uint flags, uint minimumMessageLevel)
        {
            Logger.LocalRenderer = new Logger(Marshal.PtrToStringAnsi((IntPtr)fileName), flags, minimumMessageLevel);
        }

        public static void StopPVLocalRendererLogging()
        {
            Logger.LocalRenderer = null;
        }

        public static void StopPVNMCLogging()
        {
            Logger.LocalRendererNMC = null;
        }

        public static void WritePVLocalRendererLogEntry(uint requiredFlag, uint messageLevel, sbyte* message)
        {
            Logger log = Logger.LocalRenderer;
            if (log != null)
            {
                log.Write(requiredFlag, messageLevel, Marshal.PtrToStringAnsi((IntPtr)message));
            }
        }

        public static void StartPVLocalRendererNMCLogging(PVLocalRenderer* pRenderer, sbyte* fileName, uint flags, uint minimumMessageLevel)
        {
            Logger.LocalRendererNMC = new Logger(Marshal.PtrToStringAnsi((IntPtr)fileName), flags, minimumMessageLevel);
        }
    }
}
