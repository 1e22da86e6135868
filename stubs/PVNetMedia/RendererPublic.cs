// Stand-in for the native PVNetMedia library (the control point and local renderer are not here).
// The renderer functions of the control point's flat interface, over the renderers of Renderer.cs; the renderer icon
// catalogue; and the shared-queue / stationary diagnostics of this one control point.
using System;
using System.Collections.Generic;
using System.Globalization;
using PVNetMedia;

public static unsafe partial class PVControlPoint_Public
{
    private static readonly string[] s_rendererIcons = { "Generic", "Computer", "Television", "Stereo", "Speakers", "Portable", "Game", "Picture" };
    private static readonly sbyte*[] s_rendererIconNames = new sbyte*[s_rendererIcons.Length];

    private static RemoteRenderer R(PVMediaRenderer* pRenderer)
    {
        return NativeObject.Get<RemoteRenderer>(pRenderer);
    }

    #region Icons

    /// <summary>The icon of this machine's own renderer (a constant: it works before the control point exists).</summary>
    public static int CP_GetLocalRendererIconIndex()
    {
        return 1;
    }

    public static int PVControlPoint_GetTotalRendererIcons()
    {
        return s_rendererIcons.Length;
    }

    public static sbyte* PVControlPoint_GetRendererIconNameByIndex(int index)
    {
        if (index < 0 || index >= s_rendererIcons.Length)
        {
            return null;
        }
        lock (s_rendererIconNames)
        {
            if (s_rendererIconNames[index] == null)
            {
                s_rendererIconNames[index] = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(s_rendererIcons[index]);
            }
            return s_rendererIconNames[index];
        }
    }

    #endregion Icons

    #region Renderer list

    public static PVMediaRendererList* ControlPointManager_GetRendererList(PVControlPoint* pManager)
    {
        return (PVMediaRendererList*)RendererList.Instance.Ptr;
    }

    public static int MediaRendererList_NumberOfRenderers(PVMediaRendererList* pList)
    {
        lock (RendererList.Instance.Renderers)
        {
            return RendererList.Instance.Renderers.Count;
        }
    }

    public static PVMediaRenderer* MediaRendererList_GetRenderer(PVMediaRendererList* pList, int index)
    {
        lock (RendererList.Instance.Renderers)
        {
            return index < 0 || index >= RendererList.Instance.Renderers.Count ? null : (PVMediaRenderer*)RendererList.Instance.Renderers[index].Ref();
        }
    }

    #endregion Renderer list

    #region Renderer

    public static void CP_RetainMediaRenderer(PVMediaRenderer* pRenderer)
    {
        NativeObject.AddRef(pRenderer);
    }

    public static void CP_ReleaseMediaRenderer(PVMediaRenderer* pRenderer)
    {
        NativeObject.Release(pRenderer);
    }

    /// <summary>Events of the renderer go to this callback (bool cb(PVMediaRendererEvent*, void*)), which owns each event.</summary>
    public static void CP_SetMediaRendererEventCallback(PVMediaRenderer* pRenderer, IntPtr callback, void* pPrivate)
    {
        R(pRenderer).SetCallback(callback, pPrivate);
    }

    /// <summary>Unregisters the callback if it is still the one registered.</summary>
    public static void CP_ClearMediaRendererEventCallback(PVMediaRenderer* pRenderer, IntPtr callback)
    {
        R(pRenderer).ClearCallback(callback);
    }

    public static sbyte* CP_GetMediaRendererFriendlyName(PVMediaRenderer* pRenderer)
    {
        RemoteRenderer renderer = R(pRenderer);
        return renderer.Utf8("name", renderer.FriendlyName);
    }

    /// <summary>The name this control point shows for the renderer (the renderer keeps its own).</summary>
    public static void CP_SetMediaRendererFriendlyName(PVMediaRenderer* pRenderer, sbyte* name)
    {
        R(pRenderer).UserName = Core.FromUtf8(name);
    }

    public static sbyte* CP_GetMediaRendererUniqueId(PVMediaRenderer* pRenderer)
    {
        RemoteRenderer renderer = R(pRenderer);
        return renderer.Utf8("id", renderer.UniqueId);
    }

    public static bool CP_IsMediaRendererLocal(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).IsLocal;
    }

    /// <summary>The renderer program plays music, photos and video; a folder or playlist is queued as its items.</summary>
    public static bool CP_IsMediaTypeSupportedByRenderer(PVMediaRenderer* pRenderer, int mediaType)
    {
        return mediaType == (int)PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_MUSIC
            || mediaType == (int)PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_PHOTO
            || mediaType == (int)PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_VIDEO
            || mediaType == (int)PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_CONTAINER
            || mediaType == (int)PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_PLAYLIST;
    }

    public static void CP_SendMediaRendererProgressUpdateNotifications(PVMediaRenderer* pRenderer, bool send)
    {
        R(pRenderer).ProgressNotifications = send;
    }

    /// <summary>0 stopped, 1 playing, 2 paused, 3 transitioning, 4 no media.</summary>
    public static int CP_GetMediaRendererPlayState(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).State;
    }

    public static int CP_GetMediaRendererCurrentIndex(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).CurrentIndex;
    }

    public static int CP_GetMediaRendererPlaybackPosition(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).Position;
    }

    public static int CP_GetMediaRendererDuration(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).Duration;
    }

    public static int CP_GetMediaRendererVolume(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).Volume;
    }

    public static bool CP_SetMediaRendererVolume(PVMediaRenderer* pRenderer, int volume)
    {
        return R(pRenderer).Send("VOLUME", Math.Max(0, Math.Min(100, volume)).ToString(CultureInfo.InvariantCulture));
    }

    public static bool CP_GetMediaRendererMute(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).Mute;
    }

    public static bool CP_SetMediaRendererMute(PVMediaRenderer* pRenderer, bool mute)
    {
        return R(pRenderer).Send("MUTE", mute ? "1" : "0");
    }

    /// <summary>0 none, 1 single item, 2 whole queue (REPEAT_MODE_M).</summary>
    public static void CP_SetMediaRendererRepeatMode(PVMediaRenderer* pRenderer, int repeatMode)
    {
        R(pRenderer).RepeatMode = repeatMode;
    }

    public static void CP_SetMediaRendererShuffle(PVMediaRenderer* pRenderer, bool shuffle)
    {
        R(pRenderer).Shuffle = shuffle;
    }

    /// <summary>Seconds a photo of the queue is shown before the next item plays.</summary>
    public static void CP_SetMediaRendererSlideshowTimeout(PVMediaRenderer* pRenderer, int seconds)
    {
        R(pRenderer).SlideshowTimeout = seconds;
    }

    #endregion Renderer

    #region Transport

    public static bool CP_PlayMediaRendererQueueItem(PVMediaRenderer* pRenderer, int index)
    {
        return R(pRenderer).Play(index);
    }

    public static bool CP_PauseMediaRenderer(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).Send("PAUSE");
    }

    public static bool CP_ResumeMediaRenderer(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).Send("RESUME");
    }

    public static bool CP_StopMediaRenderer(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).Send("STOP");
    }

    public static bool CP_SkipMediaRendererToNextItem(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).Next();
    }

    public static bool CP_SkipMediaRendererToPreviousItem(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).Previous();
    }

    public static bool CP_SeekMediaRenderer(PVMediaRenderer* pRenderer, int milliseconds)
    {
        return R(pRenderer).Send("SEEK", Math.Max(0, milliseconds).ToString(CultureInfo.InvariantCulture));
    }

    #endregion Transport

    #region Queue

    public static int CP_GetNumberOfItemsInMediaRendererQueue(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).QueueCount;
    }

    public static PVMediaItem* CP_GetItemAtIndexFromMediaRendererQueue(PVMediaRenderer* pRenderer, int index)
    {
        return (PVMediaItem*)R(pRenderer).GetItem(index);
    }

    public static bool CP_AddMediaItemToRendererQueue(PVMediaRenderer* pRenderer, PVMediaItem* pItem, int insertIndex, bool autoStart)
    {
        MediaItem item = NativeObject.Get<MediaItem>(pItem);
        return item != null && R(pRenderer).Insert(new List<MediaItem> { item }, insertIndex, autoStart);
    }

    public static bool CP_AddMediaItemsToRendererQueue(PVMediaRenderer* pRenderer, PVMediaItemList* pList, int insertIndex, bool autoStart)
    {
        ItemList list = NativeObject.Get<ItemList>(pList);
        return list != null && R(pRenderer).Insert(new List<MediaItem>(list.Items), insertIndex, autoStart);
    }

    public static bool CP_DeleteItemFromRendererQueue(PVMediaRenderer* pRenderer, int index)
    {
        return R(pRenderer).Delete(index);
    }

    public static bool CP_ClearRendererQueue(PVMediaRenderer* pRenderer)
    {
        return R(pRenderer).Clear();
    }

    public static bool CP_MoveItemInRendererQueue(PVMediaRenderer* pRenderer, int fromIndex, int toIndex)
    {
        return R(pRenderer).Move(fromIndex, toIndex);
    }

    #endregion Queue

    #region Renderer events

    public static PVMediaRendererEvent.MEDIA_RENDERER_EVENT MediaRendererEvent_GetType(PVMediaRendererEvent* pEvent)
    {
        return NativeObject.Get<RendererEvent>(pEvent).Type;
    }

    public static PVMediaRenderer* MediaRendererEvent_GetRenderer(PVMediaRendererEvent* pEvent)
    {
        return (PVMediaRenderer*)NativeObject.Get<RendererEvent>(pEvent).Renderer.Ref();
    }

    #endregion Renderer events

    #region Shared queues and stationaries

    /// <summary>
    /// Shared queues: the queue lives on the renderer, so every control point sees it. The only stationary (always-on
    /// control point) known is this one, "0 name"; it publishes no URL of its own.
    /// </summary>
    private static bool s_sharedQueues = true;
    private static int s_masterStationary = -1;

    public static void CP_EnableSharedQueues(PVControlPoint* pManager)
    {
        s_sharedQueues = true;
    }

    public static void CP_DisableSharedQueues(PVControlPoint* pManager)
    {
        s_sharedQueues = false;
    }

    public static void CP_SetMasterStationary(PVControlPoint* pManager, int index)
    {
        s_masterStationary = index == 0 ? 0 : -1;
    }

    public static sbyte* CP_GetNMCState(PVControlPoint* pManager)
    {
        string state = (s_sharedQueues ? "Shared queues enabled" : "Shared queues disabled")
                     + (s_masterStationary == 0 ? ", master stationary" : "");
        return NativeObject.Get<ControlPoint>(pManager).Utf8("nmcstate", state);
    }

    public static sbyte* CP_GetStationaryList(PVControlPoint* pManager)
    {
        return NativeObject.Get<ControlPoint>(pManager).Utf8("stationaries", "0 " + Environment.MachineName);
    }

    /// <summary>The URL of the master stationary: none here, as this control point serves nothing.</summary>
    public static sbyte* CP_GetStationaryNMCURL(PVControlPoint* pManager)
    {
        return null;
    }

    #endregion Shared queues and stationaries
}

namespace PVControlPointManagedLibrary
{
    public static unsafe partial class NativeMethods
    {
        public static void PVMediaRendererEvent_addReference(PVMediaRendererEvent* pEvent)
        {
            NativeObject.AddRef(pEvent);
        }

        public static void PVMediaRendererEvent_release(PVMediaRendererEvent* pEvent)
        {
            NativeObject.Release(pEvent);
        }

        /// <summary>Percentage of the event (playback position of the item for progress updates).</summary>
        public static int PVMediaRendererEvent_getProgress(PVMediaRendererEvent* pEvent)
        {
            return NativeObject.Get<RendererEvent>(pEvent).Progress;
        }
    }
}
