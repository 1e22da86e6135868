/*
 * Wraps one native media renderer, or none for the offline renderer, and presents it to bindings
 * through property change notifications. Each wrapper holds its own native reference, keeps a
 * managed mirror of the renderer's queue, and registers a static callback. The callback finds the
 * wrapper through the control point singleton's renderer list and passes the event to HandleEvent,
 * which raises MediaRendererEvent, rebuilds the mirror on queue changes and sends the matching
 * notifications. Queue edits go to the native renderer first. Offline wrappers share static name
 * and icon values and answer queries with fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace PVControlPointManagedLibrary
{
    public partial class PVMediaRendererM : INotifyPropertyChanged, IDisposable
    {
        #region Base fields

public event PropertyChangedEventHandler PropertyChanged;
/// <summary>
/// Native renderer this wrapper holds a reference to. Null means offline or disposed, and every
/// member checks it first.
/// </summary>
private unsafe PVMediaRenderer * m_pRenderer;
/// <summary>
/// Managed mirror of the native queue. HandleEvent replaces it wholesale on queue updates, so a
/// caller holding the old list sees no further changes to it.
/// </summary>
private PVMediaItemListM m_queue;
private int m_iconIndex;
/// <summary>
/// Keeps the callback delegate alive while native code holds its function pointer; RawDispose frees
/// it.
/// </summary>
private GCHandle m_hCallbackDelegate;
/// <summary>
/// Function pointer given to the renderer, kept so the same value can be passed when unregistering.
/// </summary>
private IntPtr m_ipForRendererCallback;
#endregion Base fields

#region Fields

        /// <summary>
        /// Offline-renderer values are static, so every offline wrapper shares one name, icon index
        /// and ID.
        /// </summary>
        private static string localRalvizaRendererName = null;
        /// <summary>
        /// Read once, when the type is first initialized.
        /// </summary>
        private static int localRalvizaRendererIconIndex = PVControlPoint_Public.CP_GetLocalRendererIconIndex();
        private static string localRalvizaRendererID = "";
        private static Encoding utf8 = System.Text.Encoding.UTF8;
        private static Encoding unicode = System.Text.Encoding.Unicode;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Wraps a native renderer, or null for the offline renderer. The wrapper keeps its own
        /// reference, mirrors the native queue and registers for the renderer's events.
        /// </summary>
        public unsafe PVMediaRendererM(PVMediaRenderer * pRenderer)
        {
            m_pRenderer = pRenderer;
            m_queue = new PVMediaItemListM();
            if( null == pRenderer )
            {
                // Offline wrappers take the shared icon and return before retaining, mirroring or
                // registering, so they never receive renderer events.
                m_iconIndex = localRalvizaRendererIconIndex;
                return;
            }
            // Retained first so the pointer stays valid for the queries below and for the
            // wrapper's whole lifetime.
            PVControlPoint_Public.CP_RetainMediaRenderer(pRenderer);
            // A renderer that is both local and Ralviza gets the shared local icon; any other
            // renderer gets 0.
            m_iconIndex = (IsLocal && IsRalvizaRenderer) ? localRalvizaRendererIconIndex : 0;

            int listSize = PVControlPoint_Public.CP_GetNumberOfItemsInMediaRendererQueue(pRenderer);
            for (int i = 0; i < listSize; i++)
            {
                // Each item is wrapped and the getter's reference is then dropped. Null items are
                // skipped, so the mirror can be shorter than the native count.
                PVMediaItem * nextItem = PVControlPoint_Public.CP_GetItemAtIndexFromMediaRendererQueue(pRenderer, i);
                if (null != nextItem)
                {
                    m_queue.Add(PVMediaItemM.CreateItem(nextItem));
                    PVMediaItem_Public.DecRefCount(nextItem);
                }
            }

            // The handle keeps the delegate from being collected while the renderer can still call
            // through its function pointer.
            RendererEventCallbackDelegate callback = new RendererEventCallbackDelegate(RendererEventCallback);
            m_hCallbackDelegate = GCHandle.Alloc(callback);
            m_ipForRendererCallback = Marshal.GetFunctionPointerForDelegate(callback);
            PVControlPoint_Public.CP_SetMediaRendererEventCallback(pRenderer, m_ipForRendererCallback, null);
        }

        #endregion Constructors

        #region Destructors

        ~PVMediaRendererM()
        {
            this.Dispose(false);
        }

        #endregion Destructors

        #region Properties

        public string Name
        {
            get
            {
unsafe
{
    PVMediaRenderer * pRenderer = m_pRenderer;
    if( null == pRenderer )
    {
	    // Offline wrappers return the shared static name, which stays null until something sets
	    // it.
	    return localRalvizaRendererName;
    }
    else
    {		
        return PVMediaRendererM.ConvertUTF8ToUnicodeString(PVControlPoint_Public.CP_GetMediaRendererFriendlyName(pRenderer));
    }
}
            }
            set
            {
unsafe
{
    // The name shown for the renderer; the device keeps its own.
    PVMediaRenderer * pRenderer = m_pRenderer;
    if( null == pRenderer )
    {
        localRalvizaRendererName = value;
    }
    else
    {
        // Null becomes empty and a zero byte is appended because the native setter takes a
        // zero-terminated UTF-8 string. For example, "Den" becomes the bytes D, e, n, 0.
        byte[] utf8Name = utf8.GetBytes((value ?? "") + "\0");
        // fixed pins the array so the pointer stays valid for the duration of the native call.
        fixed (byte * pName = utf8Name)
        {
            PVControlPoint_Public.CP_SetMediaRendererFriendlyName(pRenderer, (sbyte *)pName);
        }
    }
    // Raised for offline and online wrappers alike.
    NotifyPropertyChanged("Name");
}
            }
        }

        public string UniqueId
        {
            get
            {
unsafe
{
    PVMediaRenderer * pRenderer = m_pRenderer;
    if( null == pRenderer )
    {
	    return localRalvizaRendererID;
    }
    else
    {		
        return new string(PVControlPoint_Public.CP_GetMediaRendererUniqueId(pRenderer));
    }
}
            }
        }

        /// <summary>
        /// Decodes a zero-terminated UTF-8 string. It scans to the zero byte to get the byte
        /// length, then decodes that many bytes; for the bytes 'H', 'i', 0 the length is 2 and the
        /// result is "Hi".
        /// </summary>
        public static unsafe string ConvertUTF8ToUnicodeString(System.SByte* inUTF8String)
        {

            try
            {
                // A null pointer gives an empty string, as does any exception while decoding,
                // which only writes a debug line.
                if(null == inUTF8String)
                {
                    return "";
                }
                // find ending null to measure string
                sbyte * pCur = inUTF8String;
                // The scan has no upper bound, so the input must be zero-terminated.
                while( *pCur != 0 )
                {
                    pCur++;
                }
                int len = (int)(pCur - inUTF8String);
                return new string(inUTF8String, 0, len, utf8);
            }
            catch (Exception)
            {
                Debug.WriteLine("Error");
            }


            return "";
        }

        /// <summary>
        /// Always null; IconIndex carries the icon choice.
        /// </summary>
        public System.Drawing.Image Icon
        {
            get
            {
                return null; 
            }
        }

        /// <summary>
        /// IsOffline and IsOnline only test the stored pointer, so a disposed wrapper also reports
        /// offline.
        /// </summary>
        public unsafe bool IsOffline
        {
            get
            {
                return (m_pRenderer == null);
            }
        }

        public unsafe bool IsOnline
        {
            get
            {
                return (m_pRenderer != null);
            }
        }

        public unsafe bool IsRalvizaRenderer
        {
            get
            {
                bool retValue;
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    // Offline wrappers count as Ralviza renderers.
                    retValue = true;
                }
                else
                {
                    // Reads one byte at a fixed offset inside the native renderer object and
                    // treats any nonzero value as true.
                    byte * pIsRalvizaRenderer = (byte *)((ulong)pRenderer+12);
                    retValue = (0 != (*pIsRalvizaRenderer));
                }
                return retValue;
            }
        }

        /// <summary>
        /// Write-only and ignored offline; MonitorPlaybackProgress forwards to this property.
        /// </summary>
        public unsafe bool SendProgressUpdateEvents
        {
            set
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    return;
                }
                PVControlPoint_Public.CP_SendMediaRendererProgressUpdateNotifications(pRenderer, value);
            }
        }

        /// <summary>
        /// Checks whether this wraps the native class specified.  No dereferencing occurs.
        /// </summary>
        /// <param name="pRenderer"></param>
        public unsafe bool WrapsNative(PVMediaRenderer * pRenderer)
        {
            return (m_pRenderer == pRenderer);
        }

        /// <summary>
        /// Returns the current mirror object, which is a different instance after each queue update
        /// event.
        /// </summary>
        public PVMediaItemListM Queue
        {
            get
            {
                return m_queue;
            }
        }

        /// <summary>
        /// Asks the native renderer for its count instead of the mirror, so the answer can differ
        /// from Queue when null items were skipped.
        /// </summary>
        public unsafe bool HasQueue
        {
            get
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                bool retVal;
                if( null == pRenderer )
                {
                    retVal = false;
                }
                else
                {
                    retVal = (PVControlPoint_Public.CP_GetNumberOfItemsInMediaRendererQueue(pRenderer) > 0);
                }
                return retVal;
            }
        }

        public unsafe bool AddItemToQueue(PVMediaItemM item, int insertIndex, bool autoStartAfterAdd)
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
             if( null == pRenderer )
             {
                 return false;
             }
        
             // The native queue is changed first, and the mirror is updated only when that
             // succeeds.
             if (PVControlPoint_Public.CP_AddMediaItemToRendererQueue(pRenderer, item.NativeItem, insertIndex, autoStartAfterAdd))
             {
                // -1 appends. Any other index inserts at that position in the mirror, and the
                // insert throws if the index is past the mirror's end.
                if (insertIndex == -1)
                {
                    m_queue.Add(item);
                }
                else
                {
                    m_queue.Insert(insertIndex, item);
                }
                SendQueueChangedNotifications();
                return true;
            }
            else
            {
                 return false;
             }
        }

        /// <summary>
        /// Unlike the single-item add, this leaves the mirror untouched and raises no
        /// notifications. It returns false when offline or when the list has no native form.
        /// </summary>
        public unsafe bool AddItemsToQueue(PVMediaItemListM list, int insertIndex, bool autoStartAfterAdd)
        {
            if (null == m_pRenderer)
            {
                return false;
            }

            bool res = false;

            PVMediaItemList * pNativeList = list.NativeList;
            if (pNativeList != null)
            {
                res = PVControlPoint_Public.CP_AddMediaItemsToRendererQueue(m_pRenderer, pNativeList, insertIndex, autoStartAfterAdd);
                // The native list obtained from the argument is freed after the call whatever its
                // result.
                PVMediaItemList_Public.FreeItemList(pNativeList);
            }

            return res;
        }

        public unsafe bool DeleteItemFromQueue(int indexToDelete)
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
             if( null == pRenderer )
             {
                 return false;
             }
             if (PVControlPoint_Public.CP_DeleteItemFromRendererQueue(pRenderer, indexToDelete))
             {
                // The same index is removed from both queues, so the mirror and native indices
                // must line up.
                m_queue.RemoveAt(indexToDelete);
                SendQueueChangedNotifications();

                return true;
            }
            else
            {
                return false;
            }
        }

        public unsafe bool ClearQueue()
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
             if( null == pRenderer )
             {
                 return false;
             }
             // Fails offline. On native success, the mirror is emptied and the queue notifications
             // are raised.
             if (PVControlPoint_Public.CP_ClearRendererQueue(pRenderer))
             {
                 m_queue.Clear();
                SendQueueChangedNotifications();

                return true;
            }
            else
            {
                return false;
            }
        }

        public unsafe bool MoveItemInQueue(int startIndex, int endIndex)
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
             if( null == pRenderer )
             {
                 return false;
             }
            if (PVControlPoint_Public.CP_MoveItemInRendererQueue(pRenderer, startIndex, endIndex))
            {
                // The mirror is reordered only after the native move succeeds.
                m_queue.MoveItem(startIndex, endIndex);
                SendQueueChangedNotifications();

                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Native item count; 0 when offline.
        /// </summary>
        public unsafe int NumItemsInQueue
        {
            get
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                int retVal;
                if( null == pRenderer )
                {
                    retVal = 0;
                }
                else
                {
                    retVal = PVControlPoint_Public.CP_GetNumberOfItemsInMediaRendererQueue(pRenderer);
                }
                return retVal;
            }
        }

        public unsafe bool IsLocal
        {
            get
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                // The offline renderer stands for the local renderer.
                if( null == pRenderer )
                {
                    return true;
                }
                return PVControlPoint_Public.CP_IsMediaRendererLocal(pRenderer);
            }
        }

        public unsafe bool IsMediaTypeSupported(MEDIA_ITEM_M_TYPE mediaType)
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
            if( null == pRenderer )
            {
                // When offline, only music, photo and video are supported.
                return (MEDIA_ITEM_M_TYPE.MUSIC == mediaType || MEDIA_ITEM_M_TYPE.PHOTO == mediaType || MEDIA_ITEM_M_TYPE.VIDEO == mediaType);
            }
            return PVControlPoint_Public.CP_IsMediaTypeSupportedByRenderer(pRenderer, (int)mediaType);
        }

        /// <summary>
        /// Requires a non-null item that reports itself playable and a type this renderer supports.
        /// </summary>
        public bool CanPlayItem(PVMediaItemM item)
        {
            return (null != item) && item.CanPlayItem && IsMediaTypeSupported(item.Type);
        }

        public unsafe int IconIndex
        {
            get
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    // Offline wrappers ignore the instance field and read the shared value.
                    return localRalvizaRendererIconIndex;
                }
                return m_iconIndex;
            }
            set
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    // An offline set updates the shared value, which affects all offline wrappers,
                    // and also sets the instance field.
                    localRalvizaRendererIconIndex = value;
                }
                m_iconIndex = value;
                NotifyPropertyChanged("IconIndex");
            }
        }

        /// <summary>
        /// 0 stopped, 1 playing, 2 paused, 3 transitioning, 4 no media; the offline renderer is
        /// stopped.
        /// </summary>
        private unsafe int PlayState
        {
            get
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    return 0;
                }
                return PVControlPoint_Public.CP_GetMediaRendererPlayState(pRenderer);
            }
        }

        public bool IsPlaying
        {
            get
            {
                return (1 == PlayState);
            }
        }

        public bool IsPaused
        {
            get
            {
                return (2 == PlayState);
            }
        }

        /// <summary>
        /// True for every state other than playing or paused, so transitioning (3) and no media (4)
        /// count as stopped.
        /// </summary>
        public bool IsStopped
        {
            get
            {
                return !IsPlaying && !IsPaused;
            }
        }

        public unsafe int CurrentlyPlayingIndexInQueue
        {
            get
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    // -1 when offline; otherwise the native current index.
                    return -1;
                }
                return PVControlPoint_Public.CP_GetMediaRendererCurrentIndex(pRenderer);
            }
        }

        public unsafe PVMediaItemM CurrentlyPlayingItem
        {
            get
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    return null;
                }
                PVMediaItemM item = null;
                // Fetches the item at the renderer's current index from the native queue, not the
                // mirror; a null item gives null.
                PVMediaItem * pItem = PVControlPoint_Public.CP_GetItemAtIndexFromMediaRendererQueue(pRenderer, PVControlPoint_Public.CP_GetMediaRendererCurrentIndex(pRenderer));
                if (null != pItem)
                {
                    item = PVMediaItemM.CreateItem(pItem);
                    // The getter's reference is dropped after wrapping, the same pattern the
                    // constructor uses.
                    PVMediaItem_Public.DecRefCount(pItem);
                }
                return item;
            }
        }

        /// <summary>
        /// Position and duration of the current item in milliseconds, as last reported.
        /// </summary>
        public unsafe int PlaybackPosition
        {
            get
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    // Position and duration both read 0 when offline.
                    return 0;
                }
                return PVControlPoint_Public.CP_GetMediaRendererPlaybackPosition(pRenderer);
            }
        }

        public unsafe int Duration
        {
            get
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    return 0;
                }
                return PVControlPoint_Public.CP_GetMediaRendererDuration(pRenderer);
            }
        }

        /// <summary>
        /// Progress events are raised only while this is on.
        /// </summary>
        public bool MonitorPlaybackProgress
        {
            set
            {
                SendProgressUpdateEvents = value;
            }
        }

        /// <summary>
        /// Volume (0-100) and mute as last reported; setting sends the change, and the renderer's
        /// answer raises VOLUME_CHANGED.
        /// </summary>
        public unsafe int Volume
        {
            get
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    // When offline, reads give 0 and writes are dropped; Muted behaves the same
                    // with false.
                    return 0;
                }
                return PVControlPoint_Public.CP_GetMediaRendererVolume(pRenderer);
            }
            set
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    return;
                }
                PVControlPoint_Public.CP_SetMediaRendererVolume(pRenderer, value);
            }
        }

        public unsafe bool Muted
        {
            get
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    return false;
                }
                return PVControlPoint_Public.CP_GetMediaRendererMute(pRenderer);
            }
            set
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    return;
                }
                PVControlPoint_Public.CP_SetMediaRendererMute(pRenderer, value);
            }
        }

        public unsafe REPEAT_MODE_M RepeatMode
        {
            set
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    return;
                }
                // The enum is passed as its integer value, so managed and native values must
                // match.
                PVControlPoint_Public.CP_SetMediaRendererRepeatMode(pRenderer, (int)value);
            }
        }

        public unsafe bool Shuffle
        {
            set
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    return;
                }
                PVControlPoint_Public.CP_SetMediaRendererShuffle(pRenderer, value);
            }
        }

        /// <summary>
        /// Seconds a photo in the queue is shown before the next item plays.
        /// </summary>
        public unsafe int PhotoSlideshowTimeout
        {
            set
            {
                PVMediaRenderer * pRenderer = m_pRenderer;
                if( null == pRenderer )
                {
                    return;
                }
                PVControlPoint_Public.CP_SetMediaRendererSlideshowTimeout(pRenderer, value);
            }
        }

        #endregion Properties

        #region Properties Growable

        /// <summary>
        /// Raised from HandleEvent before the wrapper updates itself, so handlers still see the old
        /// queue mirror during a queue update.
        /// </summary>
        public event MediaRendererEventHandler MediaRendererEvent;

        #endregion Properties Growable

        #region Methods

        /// <summary>
        /// Raises every queue-derived property name together so that all bindings to them refresh
        /// at once.
        /// </summary>
        private void SendQueueChangedNotifications()
        {
            NotifyPropertyChanged("HasQueue");
            NotifyPropertyChanged("NumItemsInQueue");
            NotifyPropertyChanged("NumItemsStillToBePlayedInQueue");
            NotifyPropertyChanged("PreviousItemsAvailableForPlayInQueue");
            NotifyPropertyChanged("ItemsStillToBePlayedInQueue");
            NotifyPropertyChanged("CurrentlyPlayingIndexInQueue");
            NotifyPropertyChanged("CurrentlyPlayingItem");
        }

        private unsafe void HandleEvent(PVMediaRendererEvent * pEvent)
        {
            if (null != pEvent)
            {
                // The event wrapper retains the native event for as long as handlers keep it.
                PVMediaRendererEventM eventM = new PVMediaRendererEventM(pEvent);

                // Copied to a local so a handler removed on another thread cannot null the field
                // between the check and the call.
                MediaRendererEventHandler tempEventHandler = MediaRendererEvent;
                if (null != tempEventHandler)
                {
                    tempEventHandler(this, eventM);
                }

                // Switches on the native event type; item set, player status and generic state
                // variable updates need no managed work.
                switch (PVControlPoint_Public.MediaRendererEvent_GetType(pEvent))
                {
                    case PVMediaRendererEvent.MEDIA_RENDERER_EVENT.MEDIA_RENDERER_EVENT_MEDIA_ITEM_PLAYING:
                    case PVMediaRendererEvent.MEDIA_RENDERER_EVENT.MEDIA_RENDERER_EVENT_MEDIA_ITEM_STOPPED:
                    case PVMediaRendererEvent.MEDIA_RENDERER_EVENT.MEDIA_RENDERER_EVENT_MEDIA_ITEM_PAUSED:
                        NotifyPropertyChanged("CanPlay");
                        NotifyPropertyChanged("IsPlaying");
                        NotifyPropertyChanged("IsStopped");
                        NotifyPropertyChanged("IsPaused");
                        SendQueueChangedNotifications();
                        break;

                    case PVMediaRendererEvent.MEDIA_RENDERER_EVENT.MEDIA_RENDERER_EVENT_MEDIA_ITEM_SET:
                        break;

                    case PVMediaRendererEvent.MEDIA_RENDERER_EVENT.MEDIA_RENDERER_EVENT_PLAYER_STATUS_CHANGED:
                        break;

                    case PVMediaRendererEvent.MEDIA_RENDERER_EVENT.MEDIA_RENDERER_EVENT_QUEUE_UPDATED:
                    case PVMediaRendererEvent.MEDIA_RENDERER_EVENT.MEDIA_RENDERER_EVENT_MEDIA_ITEM_CHANGED:
                        
                        // Rebuild PVMediaItemListM queue here
                        PVMediaRenderer * pQueueRenderer = PVControlPoint_Public.MediaRendererEvent_GetRenderer(pEvent);
                        // The queue is rebuilt from scratch: a native list is allocated, filled
                        // with each queue item, wrapped in a new mirror and then freed.
                        if (null != pQueueRenderer)
                        {
                            PVMediaItemList * tmpList = null;
                            // Raw memory is allocated and then initialized in place; if
                            // initialization throws, the finally block deletes the raw memory.
                            PVMediaItemList * pListMemory = (PVMediaItemList *)PVMediaItemList_Public.@new(56u);
                            bool listCreated = false;
                            int listSize ;
                            try
                            {
                                if (null != pListMemory)
                                {
                                    tmpList = PVMediaItemList_Public.InitItemList(pListMemory, PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_CONTAINER);
                                }
                                listCreated = true;
                            }
                            finally
                            {
                                if (!listCreated)
                                {
                                    PVMediaItemList_Public.delete(pListMemory);
                                }
                            }

                            // now copy items into MediaItemListM
                            listSize = PVControlPoint_Public.CP_GetNumberOfItemsInMediaRendererQueue(pQueueRenderer);
                            // Items are appended with -1 one at a time, and each getter reference
                            // is dropped after the add.
                            for (int i=0 ; i<listSize ; i++)
                            {
                                PVMediaItem * nextItem = PVControlPoint_Public.CP_GetItemAtIndexFromMediaRendererQueue(pQueueRenderer, i);
                                if (null != nextItem)
                                {
 	                                PVMediaItemList_Public.AddItemToItemList(tmpList, nextItem, -1);
                                    PVMediaItem_Public.DecRefCount(nextItem);
                                }
                            }
                            // The native list is freed right after this, so the new mirror cannot
                            // depend on it afterwards.
                            m_queue = new PVMediaItemListM(tmpList);


                            PVMediaItemList_Public.FreeItemList(tmpList);
                            // Releases the renderer reference returned by
                            // MediaRendererEvent_GetRenderer.
                            PVControlPoint_Public.CP_ReleaseMediaRenderer(pQueueRenderer);
                        }

                        // These fire after the replacement, so bindings re-read Queue and pick up
                        // the new instance.
                        NotifyPropertyChanged("CanPlay");
                        NotifyPropertyChanged("Queue");

                        SendQueueChangedNotifications();
                        break;

                    case PVMediaRendererEvent.MEDIA_RENDERER_EVENT.MEDIA_RENDERER_EVNET_GENERIC_STATE_VARIABLE_UPDATED:
                        break;

                    // Queue playing and stopped events log a line and refresh the play-position
                    // properties, leaving HasQueue and NumItemsInQueue alone.
                    case PVMediaRendererEvent.MEDIA_RENDERER_EVENT.MEDIA_RENDERER_EVENT_QUEUE_PLAYING:
                        PVControlPointM.WriteLogEntry(32u, 1u, "Got QUEUE PLAYING in managed code");
                        NotifyPropertyChanged("CanPlay");
                        NotifyPropertyChanged("NumItemsStillToBePlayedInQueue");
                        NotifyPropertyChanged("PreviousItemsAvailableForPlayInQueue");
                        NotifyPropertyChanged("ItemsStillToBePlayedInQueue");
                        NotifyPropertyChanged("CurrentlyPlayingIndexInQueue");
                        NotifyPropertyChanged("CurrentlyPlayingItem");
                        break;

                    case PVMediaRendererEvent.MEDIA_RENDERER_EVENT.MEDIA_RENDERER_EVENT_QUEUE_STOPPED:
                        PVControlPointM.WriteLogEntry(32u, 1u, "Got QUEUE STOPPED in managed code");
                        NotifyPropertyChanged("CanPlay");
                        NotifyPropertyChanged("NumItemsStillToBePlayedInQueue");
                        NotifyPropertyChanged("PreviousItemsAvailableForPlayInQueue");
                        NotifyPropertyChanged("ItemsStillToBePlayedInQueue");
                        NotifyPropertyChanged("CurrentlyPlayingIndexInQueue");
                        NotifyPropertyChanged("CurrentlyPlayingItem");

                        break;

                }
             }
        }

        /// <summary>
        /// Static, so one function pointer serves every wrapper; the wrapper is found by matching
        /// the event's renderer pointer in the singleton's list.
        /// </summary>
        private static unsafe bool RendererEventCallback(PVMediaRendererEvent * pEvent, void * pPrivate)
        {
		// Returns false without touching the event when the control point singleton is gone.
		if (null == PVControlPointM.GetInstanceNoCreate())
		{
			return false;
		}

                PVMediaRenderer * pRenderer = PVControlPoint_Public.MediaRendererEvent_GetRenderer(pEvent);
                // The check above keeps GetInstance from creating a new control point here. The
                // match compares pointers only.
                PVMediaRendererM pRendererM =  PVControlPointM.GetInstance().GetRendererList().FindRenderer(pRenderer);
                if (null != pRenderer)
                {
                    // The renderer reference can be released before handling because the lookup
                    // never dereferences it.
                    PVControlPoint_Public.CP_ReleaseMediaRenderer(pRenderer);
                }
                if (null != pRendererM)
                {
                    pRendererM.HandleEvent(pEvent);
                }
        
                // This callback owns the event and releases it even when no wrapper matched.
                NativeMethods.PVMediaRendererEvent_release(pEvent);
                return true;
        }

        /// <summary>
        /// The index is checked against the native count first. With 3 items, 0 to 2 play, while 3
        /// or -1 give BAD_ITEM_INDEX. Offline or a native failure gives FAILED_GENERAL.
        /// </summary>
        public unsafe PLAY_RESULT_M Play(int index)
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
            if( null == pRenderer )
            {
                return PLAY_RESULT_M.FAILED_GENERAL;
            }
            if (index < 0 || index >= PVControlPoint_Public.CP_GetNumberOfItemsInMediaRendererQueue(pRenderer))
            {
                return PLAY_RESULT_M.BAD_ITEM_INDEX;
            }
            return PVControlPoint_Public.CP_PlayMediaRendererQueueItem(pRenderer, index) ? PLAY_RESULT_M.SUCCESS : PLAY_RESULT_M.FAILED_GENERAL;
        }

        /// <summary>
        /// Pause, Resume, Stop, both skips and Seek return false when offline and otherwise pass on
        /// the native result.
        /// </summary>
        public unsafe bool Pause()
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
            if( null == pRenderer )
            {
                return false;
            }
            return PVControlPoint_Public.CP_PauseMediaRenderer(pRenderer);
        }

        public unsafe bool Resume()
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
            if( null == pRenderer )
            {
                return false;
            }
            return PVControlPoint_Public.CP_ResumeMediaRenderer(pRenderer);
        }

        public unsafe bool Stop()
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
            if( null == pRenderer )
            {
                return false;
            }
            return PVControlPoint_Public.CP_StopMediaRenderer(pRenderer);
        }

        public unsafe bool SkipToNextItem()
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
            if( null == pRenderer )
            {
                return false;
            }
            return PVControlPoint_Public.CP_SkipMediaRendererToNextItem(pRenderer);
        }

        public unsafe bool SkipToPreviousItem()
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
            if( null == pRenderer )
            {
                return false;
            }
            return PVControlPoint_Public.CP_SkipMediaRendererToPreviousItem(pRenderer);
        }

        public unsafe bool Seek(int milliseconds)
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
            if( null == pRenderer )
            {
                return false;
            }
            return PVControlPoint_Public.CP_SeekMediaRenderer(pRenderer, milliseconds);
        }

        /// <summary>
        /// Unregisters from the renderer's events and drops the wrapper's reference, once.
        /// </summary>
        private unsafe void RawDispose()
        {
            PVMediaRenderer * pRenderer = m_pRenderer;
            // The field is cleared before the native calls so any later call finds null and
            // releases nothing.
            m_pRenderer = null;
            if (null != pRenderer)
            {
                // The callback is unregistered before the delegate handle is freed, so native code
                // never holds a pointer to a collectable delegate.
                PVControlPoint_Public.CP_ClearMediaRendererEventCallback(pRenderer, m_ipForRendererCallback);
                PVControlPoint_Public.CP_ReleaseMediaRenderer(pRenderer);
            }
            // IsAllocated stops a second call from freeing twice; offline wrappers never allocate
            // a handle.
            if (m_hCallbackDelegate.IsAllocated)
            {
                m_hCallbackDelegate.Free();
            }
        }

        private void NotifyPropertyChanged(string info)
        {
                if (null != this.PropertyChanged)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(info));
                }
        }

        /// <summary>
        /// Both paths run the same native cleanup through RawDispose; the finalizer reaches it with
        /// false.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // check to see if Dispose() was called.
            if (disposing)
            {
                RawDispose();
            }
            else
            {
                // the object user forgot to call Dispose()
                // therefore we take care of destroying the native object.
                RawDispose();
            }
         }



         public void Dispose()
         {
             //  Tell the GC that the Finalize process no longer needs
             //  to be run for this object.
             Dispose(true);
             GC.SuppressFinalize(this);
         }
        #endregion Methods

    }
}
