/*
 * Sets out the contract a playback engine meets. It has events for start, finish, failure and
 * buffering, properties for source, volume, mute, position, duration and state, MIME-type and
 * file-name capability checks, and play, stop, pause and seek commands.
 */
using System;

namespace Ralviza
{
  interface IPlayer
  {
    event EventHandler MediaStarted;
    event EventHandler MediaFinished;
    event EventHandler EngineFailed;
    event EventHandler MediaBufferingStarted;
    event EventHandler MediaBufferingEnded;

    String URL { get; set;  }
    uint PlayerVolume { get; set; }
    bool PlayerMute { get; set; }
    uint PlayerPosition { get; set; }
    uint PlayerDuration { get; }
    bool PlayerCanPause { get; }
    bool PlayerIsPlaying { get; }
    bool PlayerIsPaused { get; }
    bool PlayerHasVideo { get; }
    bool PlayerHasAudio { get; }
    
    bool PlaysMimeType(string mimeType);    

    bool PlaysFile(string strFilename);

    bool PlayerPlay();
    bool PlayerStop();    
    bool PlayerPause();
    bool PlayerSeek(uint positionMS);
  }
}
