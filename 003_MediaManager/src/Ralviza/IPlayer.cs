using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Ralviza
{
    /// <summary>
    /// Interface to abstract Player Engines from Media Manager
    /// </summary>
    interface IPlayer
    {
        #region Events

        //event signifying that playing starts (slideshow started)
        event EventHandler MediaStarted;

        //event signifying that playing is over
        event EventHandler MediaFinished;

        //event signifying that engine has failed completely
        event EventHandler EngineFailed;

        event EventHandler MediaBufferingStarted;
        event EventHandler MediaBufferingEnded;

        #endregion
        #region Properties

        //path to item to play
        string URL { get; set; }

        /// <summary>
        /// Scale 0–100; the QuickTime engine maps it to 0.0–1.0.
        /// </summary>
        uint PlayerVolume { get; set; }
        bool PlayerMute { get; set; }
        uint PlayerPosition { get; set; } //in MS
        uint PlayerDuration { get; } //in MS
        bool PlayerCanPause { get; }
        bool PlayerIsPlaying { get; }
        bool PlayerIsPaused { get; }//meaningful only if PlayerIsPlaying is true

        bool PlayerHasVideo { get; }
        bool PlayerHasAudio { get; }

        #endregion
        #region Methods

        /// <summary>
        /// The QuickTime engine answers false to both checks until QuickTime is available.
        /// </summary>
        bool PlaysMimeType(string mimeType);
        bool PlaysFile(string strFilename);

        /// <summary>
        /// The QuickTime engine returns true here even when no movie is loaded, so the result
        /// doesn't confirm success.
        /// </summary>
        bool PlayerPlay();
        bool PlayerStop();//pause & seek 0
        bool PlayerPause();
        bool PlayerSeek(uint positionMS);

        #endregion

    }
}
