/*
 * Wraps one native local renderer in a process-wide instance, exposing its state as properties
 * that raise PropertyChanged and its commands as methods that forward to NativeMethods.
 * GetInstance creates the native renderer once and registers a static callback. The native side
 * calls LocalRendererEventCallback, which routes each event through the current singleton's
 * HandleEvent. There the event is wrapped in a managed event object, passed to LocalRendererEvent
 * subscribers, and followed by property-change notifications for the state it can affect. Every
 * member checks m_pLR first and returns a fixed default when no native renderer exists, and
 * Dispose or the finalizer frees the callback handle and destroys the renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows;
using System.Threading;
using PVNMCUtilManagedLibrary;

namespace PVLocalRendererManagedLibrary
{
    // note: requires an unsafe context; be sure to mark your project to allow this using the
    // option at build
    public class PVLocalRendererM : INotifyPropertyChanged, IDisposable
    {
        ///////////////////////
        //   Construction    //
        ///////////////////////
        protected unsafe PVLocalRendererM(string strRendererName) {
            // create the native renderer
            IntPtr sbyteBuf = Marshal.StringToHGlobalAnsi(strRendererName);
            // The ANSI buffer is freed right after this call, so the native renderer must not keep
            // the pointer past construction.
            m_pLR = NativeMethods.CreatePVLocalRenderer((sbyte*)(void*) sbyteBuf);
            Marshal.FreeHGlobal(sbyteBuf);

            // hook it up to receive events
            LocalRendererEventCallbackDelegate nativeCallbackDelegate = LocalRendererEventCallback;
            // The handle keeps the delegate object reachable for as long as native code may call
            // through it. Without it, the delegate could be collected while the native side still
            // holds a function pointer to it. It is allocated before the callback is registered.
            m_hCallbackDelegate = GCHandle.Alloc(nativeCallbackDelegate);
            NativeMethods.SetPVLocalRendererCallback(m_pLR, nativeCallbackDelegate, null);
        }

        // actual finalizer code; belongs in finalizer, but should be callable from a non-destructor
        // designated Dispose method (it is up to the caller to be sure that there are no other references
        // to this instance at the time this is called)
        private unsafe void DoFinalize() {
            // The handle is freed only while allocated, so a second call after Dispose(true) does
            // not throw on an already freed handle.
            if (m_hCallbackDelegate.IsAllocated)
                m_hCallbackDelegate.Free();
            // This runs the same release steps as Dispose(true). Zeroing m_pLR makes later
            // property reads fall back to their defaults and makes a repeated call do nothing.
            if (m_pLR != (PVLocalRenderer*) 0)
            {
                NativeMethods.DestroyPVLocalRenderer();
                m_pLR = (PVLocalRenderer*) 0;
            }
        }

		//////////////////////
		//   Static Data    //
		//////////////////////
        public static UInt32 LOG_FLAG_UPNP           = 0x0001;
        /// <summary>
        /// Log flags are single bits, so several combine with OR into the flags argument of
        /// StartLogging or StartNMCLogging. For example, LOG_FLAG_UPNP | LOG_FLAG_MEMORY gives
        /// 0x0011. WriteLogEntry takes a flag as requiredFlag.
        /// </summary>
        public static UInt32 LOG_FLAG_PLAYBACK_STATUS= 0x0002;
        public static UInt32 LOG_FLAG_EVENTING       = 0x0004;
        public static UInt32 LOG_FLAG_PERFORMANCE    = 0x0008;
        public static UInt32 LOG_FLAG_MEMORY         = 0x0010;

        /// <summary>
        /// Message levels rise with severity from 1 to 4. They are passed as minimumMessageLevel
        /// when logging starts, or as messageLevel for a single entry.
        /// </summary>
        public static UInt32 MESSAGE_LEVEL_INFO    = 1;
        public static UInt32 MESSAGE_LEVEL_WARNING = 2;
        public static UInt32 MESSAGE_LEVEL_ERROR   = 3;
        public static UInt32 MESSAGE_LEVEL_CRITICAL= 4;

		/// <summary>
		/// GetInstance sets this, and the static event callback reads it; it is the only route by
		/// which native events reach an instance. While it is null, the callback returns before
		/// handling an event.
		/// </summary>
		private static PVLocalRendererM s_pSingleton = null;
		private static System.Text.Encoding utf8 = System.Text.Encoding.UTF8;
		private static System.Text.Encoding unicode = System.Text.Encoding.Unicode;

        //////////////////////
        //      Events      //
        //////////////////////
        public virtual event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Subscribers run on the thread that invoked the native callback, since HandleEvent calls
        /// them directly. They run before the PropertyChanged notifications that the same event
        /// triggers.
        /// </summary>
        public event LocalRendererEventHandler LocalRendererEvent;

        //////////////////////
        //    Singleton     //
        //////////////////////
        public static PVLocalRendererM GetInstance(string strRendererName) {
            // Only the first call creates a renderer; the name passed to later calls is ignored
            // while the instance exists.
            if (s_pSingleton == null)
                s_pSingleton = new PVLocalRendererM(strRendererName);
            return s_pSingleton;
        }

        /// <summary>
        /// Returns null before the first GetInstance call or after Cleanup.
        /// </summary>
        public static PVLocalRendererM GetInstanceNoCreate() {
            return s_pSingleton;
        }

        /// <summary>
        /// Only drops the static reference and does not destroy the native renderer; Dispose is the
        /// path that does that. Callbacks arriving afterwards find no singleton and return false,
        /// and the next GetInstance call builds a new renderer.
        /// </summary>
        public static void Cleanup() {
            if (s_pSingleton != null)
                s_pSingleton = null;
        }

        public SynchronizationContext SyncContext
        {
            get { return m_syncContext; }
            set { m_syncContext = value; }
        }

		//////////////////////
		//    Marshaling    //
		//////////////////////
        public static unsafe String ConvertUTF8ToUnicodeString(sbyte* inUTF8String)
        {
            // Delegates to PVQueueItemM, which returns "" for a null pointer and decodes the bytes
            // up to the terminating zero as UTF-8.
            return PVQueueItemM.ConvertUTF8ToUnicodeString(inUTF8String);
        }

		//////////////////////
		//   Properties     //
		//////////////////////
        public unsafe String Name
        {
            get
            {
                // Returns null, not "", when no native renderer exists, unlike the title, artist
                // and album getters.
                return m_pLR != (PVLocalRenderer*) 0 ?
                   ConvertUTF8ToUnicodeString(NativeMethods.GetPVLocalRendererName(m_pLR))
                   : null;
            }
            set
            {
                if (m_pLR != (PVLocalRenderer*) 0)
                {
                    // the renderer is advertised under the new name
                    IntPtr sbyteBuf = Marshal.StringToHGlobalAnsi(value);
                    NativeMethods.SetPVLocalRendererName(m_pLR, (sbyte*)(void*) sbyteBuf);
                    Marshal.FreeHGlobal(sbyteBuf);
                    // The notification is raised only when the native renderer exists; a set with
                    // no renderer is dropped silently.
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public unsafe PLAY_STATE_M PlayState
        {
            get
            {
                // Reports STOPPED when no renderer exists, which matches IsStopped returning true
                // in that case.
                if (m_pLR != (PVLocalRenderer*) 0)
                    return (PLAY_STATE_M) NativeMethods.GetPVLocalRendererPlayState(m_pLR);
                return PLAY_STATE_M.STOPPED;
            }
            set
            {
                if (m_pLR != (PVLocalRenderer*) 0)
                {
                    NativeMethods.SetPVLocalRendererPlayState(m_pLR, (int) value);
                    // Refreshes every play-state and queue-position binding, since all of those
                    // getters read native state that this change can move.
                    SendPlayStateChangedNotifications();
                }
            }
        }

        public unsafe ALLOWED_ACTIONS_M AllowedActions
        {
            set
            {
                if (m_pLR != (PVLocalRenderer*) 0)
                    NativeMethods.SetPVLocalRendererAllowedActions(m_pLR, (int) value);
            }
        }

        public unsafe int PlaybackPosition
        {
            set
            {
                if (m_pLR != (PVLocalRenderer*) 0)
                    NativeMethods.SetPVLocalRendererPlaybackPosition(m_pLR, value);
            }
        }

        public unsafe int Duration
        {
            set
            {
                if (m_pLR != (PVLocalRenderer*) 0)
                    NativeMethods.SetPVLocalRendererDuration(m_pLR, value);
            }
        }

        public unsafe UInt32 Volume
        {
            set
            {
                if (m_pLR != (PVLocalRenderer*) 0)
                {
                    // The new volume is broadcast before it is stored natively, and Mute below
                    // uses the same order. BroadcastVolume, by contrast, only broadcasts and
                    // stores nothing.
                    NativeMethods.BroadcastPVLocalRendererVolume(m_pLR, value);
                    NativeMethods.SetPVLocalRendererVolume(m_pLR, value);
                }
            }
        }

        public unsafe bool Mute
        {
            set
            {
                if (m_pLR != (PVLocalRenderer*) 0)
                {
                    NativeMethods.BroadcastPVLocalRendererMute(m_pLR, value);
                    NativeMethods.SetPVLocalRendererMute(m_pLR, value);
                }
            }
        }

        public unsafe String CurrentTitle
        {
            get
            {
                // Precedence is: no renderer gives "", a recorded playback failure gives the error
                // text, and otherwise the native title is returned. Example: with format
                // "{0}\nPlayback failed." and failed clip "Song", the result is "Song\nPlayback
                // failed.". The format needs a {0} placeholder for the clip title to appear.
                if (m_pLR == (PVLocalRenderer*) 0)
                    return "";
                if (m_errorClipTitle != "")
                    return String.Format(m_localizedPlayerErrorFormat, m_errorClipTitle);
                return ConvertUTF8ToUnicodeString(NativeMethods.GetPVLocalRendererCurrentTitle(m_pLR));
            }
        }

        public unsafe String CurrentArtist
        {
            get
            {
                // CurrentArtist and CurrentAlbum are not among the names the notification helpers
                // raise, so bindings to them see new values only when read again.
                return m_pLR != (PVLocalRenderer*) 0 ?
                   ConvertUTF8ToUnicodeString(NativeMethods.GetPVLocalRendererCurrentArtist(m_pLR))
                   : "";
            }
        }

        public unsafe String CurrentAlbum
        {
            get
            {
                return m_pLR != (PVLocalRenderer*) 0 ?
                   ConvertUTF8ToUnicodeString(NativeMethods.GetPVLocalRendererCurrentAlbum(m_pLR))
                   : "";
            }
        }

        public unsafe int CurrentImageOrientation
        {
            get
            {
                // Returns 0 when no renderer exists.
                return m_pLR != (PVLocalRenderer*) 0 ?
                   NativeMethods.GetPVLocalRendererCurrentImageOrientation(m_pLR)
                   : 0;
            }
        }

        /// <summary>
        /// Only CurrentTitle reads this, and only while a playback-failure title is recorded.
        /// </summary>
        public String LocalizedPlayerErrorFormat
        {
            set { m_localizedPlayerErrorFormat = value; }
        }

		//////////////////////
		//   Broadcasting   //
		//////////////////////
        public unsafe void BroadcastMediaEnded() {
            // Media end changes both the play state and what the title shows, so both notification
            // sets follow the native broadcast.
            if (m_pLR != (PVLocalRenderer*) 0)
            {
                NativeMethods.BroadcastPVLocalRendererMediaEnded(m_pLR);
                SendPlayStateChangedNotifications();
                SendMetadataUpdateNotifications();
            }
        }

        public unsafe void BroadcastPlaybackFailed() {
            // The title is captured before the failure is broadcast. A null native title leaves
            // any earlier recorded title in place. The recorded title stays until a PLAY_INFO_SET
            // event, or a QUEUE_UPDATED event that leaves the queue empty.
            if (m_pLR != (PVLocalRenderer*) 0)
            {
                if (NativeMethods.GetPVLocalRendererCurrentTitle(m_pLR) != null)
                    m_errorClipTitle = ConvertUTF8ToUnicodeString(NativeMethods.GetPVLocalRendererCurrentTitle(m_pLR));
                NativeMethods.BroadcastPVLocalRendererPlaybackFailed(m_pLR);
                SendPlayStateChangedNotifications();
                SendMetadataUpdateNotifications();
            }
        }

        /// <summary>
        /// Unlike the other broadcasts, this one raises notifications even when no native renderer
        /// exists, and it sends metadata before play state.
        /// </summary>
        public unsafe void BroadcastStop() {
            if (m_pLR != (PVLocalRenderer*) 0)
                NativeMethods.BroadcastPVLocalRendererStop(m_pLR);
            SendMetadataUpdateNotifications();
            SendPlayStateChangedNotifications();
        }

        /// <summary>
        /// Pause and Play only broadcast and raise no PropertyChanged, so state bindings refresh
        /// only when HandleEvent or another call sends notifications.
        /// </summary>
        public unsafe void BroadcastPause() {
            if (m_pLR != (PVLocalRenderer*) 0)
                NativeMethods.BroadcastPVLocalRendererPause(m_pLR);
        }

        public unsafe void BroadcastPlay() {
            if (m_pLR != (PVLocalRenderer*) 0)
                NativeMethods.BroadcastPVLocalRendererPlay(m_pLR);
        }

        public unsafe void BroadcastPlaybackPosition(int positionMS) {
            if (m_pLR != (PVLocalRenderer*) 0)
                NativeMethods.BroadcastPVLocalRendererPlaybackPosition(m_pLR, positionMS);
        }

        public unsafe void BroadcastVolume(UInt32 volume) {
            if (m_pLR != (PVLocalRenderer*) 0)
                NativeMethods.BroadcastPVLocalRendererVolume(m_pLR, volume);
        }

        public unsafe void BroadcastMute(bool mute) {
            if (m_pLR != (PVLocalRenderer*) 0)
                NativeMethods.BroadcastPVLocalRendererMute(m_pLR, mute);
        }

		//////////////////////
		//      Queue       //
		//////////////////////
        public unsafe int QueueCount
        {
            get
            {
                return m_pLR != (PVLocalRenderer*) 0 ?
                   NativeMethods.GetPVLocalRendererQueueCount(m_pLR)
                   : 0;
            }
        }

        public unsafe PVQueueItemM GetQueueItem(int index) {
            PVQueueItemM item = null;
            // A missing renderer or a null pointer from the lookup both yield a null item.
            if (m_pLR != (PVLocalRenderer*) 0)
            {
                PVQueueItem* pItem = NativeMethods.GetPVLocalRendererQueueItem(m_pLR, index);
                if (pItem != null)
                {
                    // The constructor adds a reference and the release below cancels it. That
                    // leaves the count as the lookup returned it, to be released once by the
                    // managed item's Dispose or finalizer.
                    item = new PVQueueItemM(pItem);
                    // the managed item holds its own reference
                    NativeMethods.ReleasePVQueueItem(pItem);
                }
            }
            return item;
        }

        public unsafe bool HasQueue
        {
            get
            {
                // Short-circuiting keeps the native count from being read when there is no
                // renderer.
                return m_pLR != (PVLocalRenderer*) 0 && NativeMethods.GetPVLocalRendererQueueCount(m_pLR) > 0;
            }
        }

        public unsafe int CurrentlyPlayingIndexInQueue
        {
            get
            {
                // Returns -1 with no renderer, so "nothing playing" stays distinct from index 0.
                return m_pLR != (PVLocalRenderer*) 0 ?
                   NativeMethods.GetPVLocalRendererCurrentlyPlayingIndexInQueue(m_pLR)
                   : -1;
            }
        }

        public unsafe int NumItemsStillToBePlayedInQueue
        {
            get
            {
                return m_pLR != (PVLocalRenderer*) 0 ?
                   NativeMethods.GetPVLocalRendererNumItemsStillToBePlayedInQueue(m_pLR)
                   : 0;
            }
        }

        public unsafe bool PreviousItemsAvailableForPlayInQueue
        {
            get
            {
                if (m_pLR == (PVLocalRenderer*) 0)
                    return false;
                // True only while not stopped and the current index is past the first item. For
                // example, index 0 gives false and index 2 gives true, and once stopped the index
                // is ignored.
                return !NativeMethods.PVLocalRendererIsStopped(m_pLR)
                   && NativeMethods.GetPVLocalRendererCurrentlyPlayingIndexInQueue(m_pLR) > 0;
            }
        }

        public unsafe bool ItemsStillToBePlayedInQueue
        {
            get
            {
                if (m_pLR == (PVLocalRenderer*) 0)
                    return false;
                // Likewise, this requires a renderer that is not stopped and has at least one item
                // left to play.
                return !NativeMethods.PVLocalRendererIsStopped(m_pLR)
                   && NativeMethods.GetPVLocalRendererNumItemsStillToBePlayedInQueue(m_pLR) > 0;
            }
        }

        /// <summary>
        /// Returns the native success flag, or false when no renderer exists.
        /// </summary>
        public unsafe bool PlayIndex(int index) {
            if (m_pLR != (PVLocalRenderer*) 0)
                return NativeMethods.PlayPVLocalRendererIndex(m_pLR, index);
            return false;
        }

        /// <summary>
        /// StopQueue and ClearQueue raise no notifications themselves. Queue bindings refresh only
        /// when HandleEvent processes a queue event.
        /// </summary>
        public unsafe void StopQueue() {
            if (m_pLR != (PVLocalRenderer*) 0)
                NativeMethods.StopPVLocalRendererQueue(m_pLR);
        }

        public unsafe void ClearQueue() {
            if (m_pLR != (PVLocalRenderer*) 0)
                NativeMethods.ClearPVLocalRendererQueue(m_pLR);
        }

		//////////////////////
		//   Play State     //
		//////////////////////
        public unsafe bool CanPlay
        {
            get
            {
                return m_pLR != (PVLocalRenderer*) 0 ?
                   NativeMethods.PVLocalRendererCanPlay(m_pLR)
                   : false;
            }
        }

        public unsafe bool IsStopped
        {
            get
            {
                // IsStopped defaults to true with no renderer, while CanPlay, IsPlaying and
                // IsPaused default to false.
                return m_pLR != (PVLocalRenderer*) 0 ?
                   NativeMethods.PVLocalRendererIsStopped(m_pLR)
                   : true;
            }
        }

        public unsafe bool IsPlaying
        {
            get
            {
                return m_pLR != (PVLocalRenderer*) 0 ?
                   NativeMethods.PVLocalRendererIsPlaying(m_pLR)
                   : false;
            }
        }

        public unsafe bool IsPaused
        {
            get
            {
                return m_pLR != (PVLocalRenderer*) 0 ?
                   NativeMethods.PVLocalRendererIsPaused(m_pLR)
                   : false;
            }
        }

		//////////////////////
		//     Logging      //
		//////////////////////
        public static unsafe void StartLogging(string strLogFilename, UInt32 flags, UInt32 minimumMessageLevel) {
            // This method is static, so logging can start before any renderer exists. The filename
            // buffer is freed once the native call returns.
            IntPtr sbyteBuf = Marshal.StringToHGlobalAnsi(strLogFilename);
            NativeMethods.StartPVLocalRendererLogging((sbyte*)(void*) sbyteBuf, flags, minimumMessageLevel);
            Marshal.FreeHGlobal(sbyteBuf);
        }

        /// <summary>
        /// Needs no renderer instance, unlike StartNMCLogging.
        /// </summary>
        public static void StopLogging() {
            NativeMethods.StopPVNMCLogging();
            NativeMethods.StopPVLocalRendererLogging();
        }

        public static unsafe void WriteLogEntry(UInt32 requiredFlag, UInt32 messageLevel, string strMessage) {
            IntPtr sbyteBuf = Marshal.StringToHGlobalAnsi(strMessage);
            NativeMethods.WritePVLocalRendererLogEntry(requiredFlag, messageLevel, (sbyte*)(void*) sbyteBuf);
            Marshal.FreeHGlobal(sbyteBuf);
        }

        public unsafe void StartNMCLogging(string strLogFilename, UInt32 flags, UInt32 minimumMessageLevel) {
            // Needs a native renderer; without one the request is dropped and no log starts.
            if (m_pLR != (PVLocalRenderer*) 0)
            {
                IntPtr sbyteBuf = Marshal.StringToHGlobalAnsi(strLogFilename);
                NativeMethods.StartPVLocalRendererNMCLogging(m_pLR, (sbyte*)(void*) sbyteBuf, flags, minimumMessageLevel);
                Marshal.FreeHGlobal(sbyteBuf);
            }
        }

        /////////////////////////
        //   Implementation    //
        /////////////////////////
        private unsafe bool HandleEvent(PVLocalRendererEvent* pEvent, void* pObject) {
            LocalRendererEventHandler handler;
            // The native type code chooses the managed wrapper and the notification sets that
            // follow. Types not listed reach no subscriber, though the callback still releases
            // them afterwards.
            switch ((LOCAL_RENDERER_M_EVENT) NativeMethods.GetPVLocalRendererEventType(pEvent))
            {
                case LOCAL_RENDERER_M_EVENT.PLAY_INFO_SET:
                {
                    // New play info ends the error display, so CurrentTitle returns to the native
                    // title. Clearing the error title before the notifications means the refreshed
                    // title reads the new value.
                    m_errorClipTitle = "";
                    // The pointer is reinterpreted as the subtype that the type code names.
                    PVLocalRendererPlayInfoSetEventM playInfoEvent = new PVLocalRendererPlayInfoSetEventM((PVLocalRendererPlayInfoSetEvent*) pEvent);
                    // Copying the delegate to a local keeps the null check and the call on the
                    // same value, even if a handler unsubscribes in between.
                    handler = LocalRendererEvent;
                    if (handler != null)
                        handler(playInfoEvent);
                    SendMetadataUpdateNotifications();
                    break;
                }
                case LOCAL_RENDERER_M_EVENT.PLAY_COMMAND:
                {
                    PVLocalRendererPlayCommandEventM playCommandEvent = new PVLocalRendererPlayCommandEventM((PVLocalRendererPlayCommandEvent*) pEvent);
                    handler = LocalRendererEvent;
                    if (handler != null)
                        handler(playCommandEvent);
                    SendMetadataUpdateNotifications();
                    SendPlayStateChangedNotifications();
                    break;
                }
                // These three request types are only passed to subscribers, with no property
                // notifications.
                case LOCAL_RENDERER_M_EVENT.GET_INFO:
                case LOCAL_RENDERER_M_EVENT.GET_VOLUME:
                case LOCAL_RENDERER_M_EVENT.GET_MUTE:
                {
                    // The wrapper's constructor adds its own native reference, so the wrapper
                    // stays valid after the callback releases the event.
                    PVLocalRendererEventM commandEvent = new PVLocalRendererEventM(pEvent);
                    handler = LocalRendererEvent;
                    if (handler != null)
                        handler(commandEvent);
                    break;
                }
                case LOCAL_RENDERER_M_EVENT.QUEUE_UPDATED:
                {
                    PVLocalRendererEventM queueEvent = new PVLocalRendererEventM(pEvent);
                    handler = LocalRendererEvent;
                    if (handler != null)
                        handler(queueEvent);
                    SendQueueChangedNotifications();
                    // HasQueue is read after the queue notifications. When the update left the
                    // queue empty, the recorded error title is dropped and CurrentTitle is raised
                    // again.
                    if (!HasQueue)
                    {
                        m_errorClipTitle = "";
                        NotifyPropertyChanged("CurrentTitle");
                    }
                    break;
                }
                // Both of these changes affect the title and every play-state property, so both
                // notification sets follow.
                case LOCAL_RENDERER_M_EVENT.QUEUE_PLAYING:
                case LOCAL_RENDERER_M_EVENT.QUEUE_STOPPED:
                {
                    PVLocalRendererEventM trackEvent = new PVLocalRendererEventM(pEvent);
                    handler = LocalRendererEvent;
                    if (handler != null)
                        handler(trackEvent);
                    SendMetadataUpdateNotifications();
                    SendPlayStateChangedNotifications();
                    break;
                }
            }
            // Every case falls through to here, so the callback always reports the event as not
            // handled.
            return false;
        }

        /// <summary>
        /// The method is static, so the pinned delegate holds no instance. The event reaches
        /// whichever object s_pSingleton holds at the time of the call.
        /// </summary>
        private static unsafe bool LocalRendererEventCallback(PVLocalRendererEvent* pEvent, void* pPrivate) {
            if (s_pSingleton == null)
                return false;
            bool handled = s_pSingleton.HandleEvent(pEvent, pPrivate);
            // The release follows HandleEvent, and managed wrappers created during handling keep
            // their own references. When no singleton exists, the method returns before reaching
            // this release.
            NativeMethods.ReleasePVLocalRendererEvent(pEvent);
            return handled;
        }

        private void NotifyPropertyChanged(String info) {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(info));
        }

        /// <summary>
        /// Only the title and orientation are raised here.
        /// </summary>
        private void SendMetadataUpdateNotifications() {
            NotifyPropertyChanged("CurrentTitle");
            NotifyPropertyChanged("CurrentImageOrientation");
        }

        /// <summary>
        /// Covers the play-state flags and the queue-position properties, because playing, pausing
        /// or stopping can move either.
        /// </summary>
        private void SendPlayStateChangedNotifications() {
            NotifyPropertyChanged("CanPlay");
            NotifyPropertyChanged("IsStopped");
            NotifyPropertyChanged("IsPlaying");
            NotifyPropertyChanged("IsPaused");
            NotifyPropertyChanged("CurrentlyPlayingIndexInQueue");
            NotifyPropertyChanged("NumItemsStillToBePlayedInQueue");
            NotifyPropertyChanged("PreviousItemsAvailableForPlayInQueue");
            NotifyPropertyChanged("ItemsStillToBePlayedInQueue");
        }

        /// <summary>
        /// Adds QueueCount and HasQueue to the queue-position set, since an update can change the
        /// queue's length as well as the position.
        /// </summary>
        private void SendQueueChangedNotifications() {
            NotifyPropertyChanged("CanPlay");
            NotifyPropertyChanged("QueueCount");
            NotifyPropertyChanged("HasQueue");
            NotifyPropertyChanged("NumItemsStillToBePlayedInQueue");
            NotifyPropertyChanged("PreviousItemsAvailableForPlayInQueue");
            NotifyPropertyChanged("ItemsStillToBePlayedInQueue");
            NotifyPropertyChanged("CurrentlyPlayingIndexInQueue");
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            // Performs the same steps as DoFinalize, written inline. The IsAllocated and
            // zero-pointer checks make a repeated call harmless.
            if (disposing) {
               if (m_hCallbackDelegate.IsAllocated)
                  m_hCallbackDelegate.Free();
               if (m_pLR != (PVLocalRenderer*) 0)
               {
                  NativeMethods.DestroyPVLocalRenderer();
                  m_pLR = (PVLocalRenderer*) 0;
               }
            } else {
               // it may occasionally happen that the garbage collector never calls our Dispose method (which
               // often is called by DependencyObject.Dispatch()), so make sure that we remove our references
               // when we're finalized
               DoFinalize();
            }
        }

        /// <summary>
        /// SuppressFinalize after Dispose(true) keeps the finalizer from repeating the release.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calls DoFinalize directly rather than going through Dispose(false).
        /// </summary>
        ~PVLocalRendererM() { DoFinalize(); }

		//////////////////////
		//    Data Members  //
		//////////////////////
        private unsafe PVLocalRenderer* m_pLR = (PVLocalRenderer*) 0; // the native renderer

        /// <summary>
        /// Dispose or the finalizer frees this handle, and no native callback may arrive after
        /// that.
        /// </summary>
        private GCHandle m_hCallbackDelegate; // just need to hold onto this to avoid garbage collecting

        private SynchronizationContext m_syncContext;

        private string m_localizedPlayerErrorFormat = ""; // user must supply as a string format that can use one string argument; typically this would be something like "{0}\nPlayback failed."

		/// <summary>
		/// Non-empty while a playback failure is being displayed. BroadcastPlaybackFailed sets it;
		/// a PLAY_INFO_SET event, or a QUEUE_UPDATED event that leaves the queue empty, clears it.
		/// </summary>
		private string m_errorClipTitle = "";
    }
}
