/*
 * Holds the shared enums and the managed event delegate for the local renderer wrapper. They cover
 * event kinds, transport states, allowed-action flags, play commands, and log flags and levels.
 */
using System;
using System.Runtime.CompilerServices;

namespace PVLocalRendererManagedLibrary
{
    /// <summary>
    /// Each member is one above the previous one, so PLAY_INFO_SET is 0 and UNKNOWN is 8.
    /// </summary>
    public enum LOCAL_RENDERER_M_EVENT
    {
        PLAY_INFO_SET = 0,
        PLAY_COMMAND = PLAY_INFO_SET+1,
        GET_INFO = PLAY_COMMAND+1,
        GET_VOLUME = GET_INFO + 1,
        GET_MUTE = GET_VOLUME + 1,
        QUEUE_UPDATED = GET_MUTE + 1,
        QUEUE_PLAYING = QUEUE_UPDATED + 1,
        QUEUE_STOPPED = QUEUE_PLAYING + 1,
        UNKNOWN = QUEUE_STOPPED + 1
    }
    /// <summary>
    /// Values run in declaration order, from STOPPED at 0 to NO_MEDIA_PRESENT at 6.
    /// </summary>
    public enum PLAY_STATE_M
    {
        STOPPED = 0,
        PLAYING = STOPPED + 1,
        TRANSITIONING = PLAYING + 1,
        PAUSED_PLAYBACK = TRANSITIONING + 1,
        PAUSED_RECORDING = PAUSED_PLAYBACK + 1,
        RECORDING = PAUSED_RECORDING + 1,
        NO_MEDIA_PRESENT = RECORDING + 1,
    }

    /// <summary>
    /// Bit flags meant to be combined with OR; for example, PLAY | PAUSE | SEEK is 1 + 4 + 8 = 13,
    /// and NONE means no action is allowed.
    /// </summary>
    [Flags]
    public enum ALLOWED_ACTIONS_M
    {
        NONE = 0,
        PLAY = 1,
        STOP = 2,
        PAUSE = 4,
        SEEK = 8,
        NEXT = 16,
        PREVIOUS = 32,
        RECORD = 64,
        SEEKTIME = 128,
        SEEKBYTE = 256
    }

    public enum PLAY_CONTROL_COMMAND_M
    {
        PLAY = 0,
        PAUSE = PLAY + 1,
        /// <summary>
        /// STOP is defined from RESUME, so the numeric values are PLAY 0, PAUSE 1, RESUME 2, STOP 3
        /// and UNKNOWN 4, which differs from the declaration order.
        /// </summary>
        STOP = RESUME + 1,
        RESUME = PAUSE + 1,
        UNKNOWN = STOP + 1
    }

    /// <summary>
    /// Flag and level for PVLocalRendererM.WriteLogEntry, with the values of its LOG_FLAG_* and
    /// MESSAGE_LEVEL_* constants: the controller logs playback status at info level.
    /// </summary>
    public enum LoggingLevels : uint
    {
        eRdrLogModeController = 0x0002,   // LOG_FLAG_PLAYBACK_STATUS
        eRdrLogLevelDetailed = 1          // MESSAGE_LEVEL_INFO
    }

    /// <summary>Log flags (PVLocalRendererM.LOG_FLAG_*).</summary>
    public enum LogFlags : uint
    {
        L_MP = 0x0002                     // LOG_FLAG_PLAYBACK_STATUS
    }

    /// <summary>Message levels (PVLocalRendererM.MESSAGE_LEVEL_*).</summary>
    public enum LogLevel : uint
    {
        Log_ERROR = 3                     // MESSAGE_LEVEL_ERROR
    }

    /// <summary>
    /// Handler that receives the managed wrapper of a renderer event.
    /// </summary>
    public delegate void LocalRendererEventHandler(PVLocalRendererEventM @event);
}
