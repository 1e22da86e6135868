/*
 * Declares the managed-side vocabulary for a media control point that follows renderers and
 * servers: enums for repeat mode, event kinds, server metadata fields, child filters, item types
 * and play results, plus delegate types. The public handlers and list delegates take managed
 * wrapper objects. The internal unsafe callbacks take a native event pointer and an untyped
 * private pointer, and return a one-byte boolean.
 */
using System;

using System.Runtime.InteropServices;

namespace PVControlPointManagedLibrary
{
    public enum REPEAT_MODE_M : int
    {
        NONE = 0,
        SINGLE,
        QUEUE
    }

    public enum CONTROL_POINT_M_EVENT : int
    {
        RENDERER_ADDED = 0,
        RENDERER_REMOVED,
        SERVER_ADDED,
        SERVER_REMOVED,
        SERVER_RESCAN,
        UNKNOWN
    }

    public enum MEDIA_RENDERER_M_EVENT : int
    {
        PLAYING = 0,
        PAUSED,
        STOPPED,
        QUEUE_CHANGED,
        /// <summary>
        /// These explicit values equal the positions the members would get anyway, so numbering
        /// stays contiguous from 0 through QUEUE_ITEM_COUNT_CHANGED at 17.
        /// </summary>
        QUEUE_UPDATES_STARTING = 4,
        QUEUE_UPDATES_COMPLETE = 5,
        QUEUE_UPDATES_PROCESSED = 6,
        QUEUE_PLAYING = 7,
        QUEUE_STOPPED = 8,
        QUEUE_LOAD_STARTING = 9,
        QUEUE_LOAD_COMPLETE = 10,
        PLAYBACK_PROGRESS_UPDATE,
        QUEUE_PROGRESS_UPDATE,
        VOLUME_CHANGED,
        /// <summary>
        /// UNKNOWN is 14 and is not last: CURRENT_ITEM_CHANGED, RENDERER_OFFLINE and
        /// QUEUE_ITEM_COUNT_CHANGED follow as 15, 16 and 17.
        /// </summary>
        UNKNOWN,
        CURRENT_ITEM_CHANGED,
        RENDERER_OFFLINE,
        QUEUE_ITEM_COUNT_CHANGED
    }

    /// <summary>
    /// Numbering starts implicitly at 0, which makes UNKNOWN 11.
    /// </summary>
    public enum MEDIA_SERVER_M_EVENT : int
    {
        MEDIA_RESULT_AVAILABLE,
        MEDIA_RESULT_ALL_AVAILABLE,
        MEDIA_REQUEST_FAILED,
        MEDIA_PLAYLISTS_AVAILABLE,
        METADATA_RESULT_AVAILABLE,
        METADATA_REQUEST_FAILED,
        CONTAINER_RESULT_AVAILABLE,
        ITEM_UPLOAD_PROGRESS,
        ITEM_UPLOAD_COMPLETE,
        ITEM_UPLOAD_FAILED,
        REQUEST_PROGRESS,
        UNKNOWN
    }

    /// <summary>
    /// Values are OR-ed into a mask, for example TITLE | ARTIST gives 0x5, and DEFAULT (0) sets no
    /// bits.
    /// </summary>
    [Flags]
    public enum MEDIA_SERVER_FIELD_TYPE : int
    {
        TITLE = 0x00000001,
        ARTIST = 0x00000004,
        GENRE = 0x00000002,
        CREATOR = 0x00000010,
        DESCRIPTION = 0x00000020,
        KEYWORDS = 0x00000040,
        DATE = 0x00000080,
        TRACK_NUMBER = 0x00000100,
        RATING = 0x00000200,
        DURATION = 0x00000400,
        LAST_PLAYED_TIME = 0x00000800,
        PLAY_COUNT = 0x00001000,
        FILE_SIZE = 0x00002000,
        RESOLUTION = 0x00004000,
        ALBUM_ART_URI = 0x00008000,
        ALBUM_ART_BYTES = 0x00010000,
        PROTOCOL_INFO = 0x00020000,
        DISC_NUMBER = 0x00040000,
        /// <summary>
        /// ALBUM has the same value as FOLDER (0x8), and AUTHOR the same as CREATOR (0x10), so a
        /// mask cannot tell these pairs apart.
        /// </summary>
        ALBUM = 0x8,
        AUTHOR = 0x10,
        FOLDER = 0x00000008,
        DEFAULT = 0x00000000,
        /// <summary>
        /// ALL sets bits 0 to 30, which covers every single-bit member while staying a positive
        /// int.
        /// </summary>
        ALL = 0x7fffffff
    }

    public enum MEDIA_SERVER_CHILD_TYPE : int
    {
        ALL = 0,
        CONTAINER,
        NON_CONTAINER
    }

    public enum MEDIA_ITEM_M_TYPE : int
    {
        MUSIC = 0,
        PHOTO,
        VIDEO,
        CONTAINER,
        PLAYLIST,
        UNKNOWN,
        ALBUM
    }

    public enum PLAY_RESULT_M : int
    {
        SUCCESS = 0,
        FAILED_GENERAL,
        INCOMPATIBLE_MEDIA,
        YOU_TUBE_CONVERSION_ERROR,
        BAD_ITEM_INDEX
    }

    /// <summary>
    /// The @ prefix lets the C# keyword event be used as the parameter name.
    /// </summary>
    public delegate void ControlPointEventHandler(PVControlPointEventM @event);
    public delegate void MediaRendererEventHandler(PVMediaRendererM Renderer, PVMediaRendererEventM ev);
    public delegate void MediaServerEventHandler(PVMediaServerM server, PVMediaServerEventM ev);

    public delegate void PVMediaItemListMAddDelegate(PVMediaItemM item);
    /// <summary>
    /// U1 marshals the Boolean return as a single byte instead of the default four-byte form used
    /// for delegates crossing into native code.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public delegate Boolean PVMediaItemListMRemoveDelegate(PVMediaItemM item);
    public delegate void PVMediaRendererListMAddDelegate(PVMediaRendererM renderer);
    [return: MarshalAs(UnmanagedType.U1)]
    public delegate Boolean PVMediaRendererListMRemoveDelegate(PVMediaRendererM renderer);
    public delegate void PVMediaServerListMAddDelegate(PVMediaServerM server);
    [return: MarshalAs(UnmanagedType.U1)]
    public delegate Boolean PVMediaServerListMRemoveDelegate(PVMediaServerM server);
}

/// <summary>
/// These delegates sit outside the namespace and use raw pointers, so the assembly must be compiled
/// with unsafe code enabled.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
internal unsafe delegate Boolean ControlPointEventCallbackDelegate(
    PVControlPointEvent* pEvent,
    void* pPrivate);

[return: MarshalAs(UnmanagedType.U1)]
internal unsafe delegate Boolean RendererEventCallbackDelegate(
    PVMediaRendererEvent* pEvent,
    void* pPrivate);

[return: MarshalAs(UnmanagedType.U1)]
internal unsafe delegate Boolean ServerEventCallbackDelegate(
    PVMediaServerEvent* pEvent,
    void* pPrivate);
