/*
 * Hosts a media renderer in a WPF window: it wires the renderer library's events and property
 * changes to a local playback engine and to on-screen transport controls, and reports the engine's
 * state back to the renderer. Renderer events are dispatched by type to handlers that marshal
 * engine and control access onto the UI thread with the Dispatcher, while renderer properties such
 * as PlayState and AllowedActions are set outside it. Playback follows a fixed order: a play-info
 * event loads media, MediaStarted marks it loaded and runs any Play that was waiting, and stop,
 * finish or failure reset the shared flags and current URL. Window messages, keys and buttons
 * drive full-screen mode, the queue panel, volume and mute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Animation;
using PVLocalRendererManagedLibrary;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Ralviza.Controls;
using System.Reflection;
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using System.IO;
using Microsoft.Win32;
using PVRenderer;

namespace Renderer
{
	public partial class MainWindow : Window
	{
		const uint MF_BYCOMMAND = 0x00000000;
		const uint MF_GRAYED = 0x00000001;
		const uint SC_CLOSE = 0xF060;
		/// <summary>
		/// URL and metadata of the item last set by a play-info event; both are cleared whenever
		/// playback is stopped or finishes.
		/// </summary>
		private string m_currentURL;
		private string m_currentMetadata;
		private PVLocalRendererM m_renderer;
		private System.Windows.Forms.Timer m_progressTimer;
		/// <summary>
		/// Queue column width to restore when the panel is shown again; saved to settings on close
		/// and parsed back in the constructor.
		/// </summary>
		private double m_oldQueueWidth;
		/// <summary>
		/// Queue index handed to StartQueueProc, which reads it later on a thread-pool thread, so
		/// it must be set before the work item is queued.
		/// </summary>
		private int m_startIndex;
		private bool m_windowWasMinimized;
		private bool m_isFullScreen;
		/// <summary>
		/// True only between MediaStarted and the next stop or finish; Play defers itself while
		/// this is false.
		/// </summary>
		private bool m_isMediaLoaded;
		/// <summary>
		/// Set when Play runs before media is loaded, so MediaStarted calls Play once loading
		/// completes.
		/// </summary>
		private bool m_isWaitingToPlay;
		/// <summary>
		/// True from SetMedia until MediaStarted; MediaFinished events in that window are ignored.
		/// </summary>
		private bool m_isNewMedia;
		/// <summary>
		/// Makes Window_StateChanged skip the first state change it sees.
		/// </summary>
		private bool m_firstMinimized = true;

		[DllImport("user32.dll")]
		private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

		[DllImport("user32.dll")]
		private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

		[DllImport("user32.dll")]
		public static extern bool PostMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

		public MainWindow()
		{
			// The culture is set before any UI string, resource lookup or number parsing, so
			// Locale strings and the double.Parse of the saved queue width below both use the
			// configured language.
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(Properties.Settings.Default.Language);
			Locale.UIStrings.Culture = System.Threading.Thread.CurrentThread.CurrentCulture;

			string logFile = Properties.Settings.Default.LogFilePath;
			uint logFlags = Properties.Settings.Default.LogFlags;
			uint logLevel = Properties.Settings.Default.LogMessageLevel;

			// An empty log path forces the flags to zero, so logging starts only when both a path
			// and nonzero flags are configured.
			if (String.IsNullOrEmpty(logFile))
			{
				logFlags = 0;
			}

			if (0 != logFlags)
			{
				PVLocalRendererManagedLibrary.PVLocalRendererM.StartLogging(logFile, logFlags, logLevel);
			}

			// The renderer may be null; every later use in the constructor checks for that, and
			// without a renderer no events are wired and DataContext stays unset.
			m_renderer = PVLocalRendererManagedLibrary.PVLocalRendererM.GetInstance(Properties.Settings.Default.RendererName);

			if (null != m_renderer)
			{
				// A second, separate log for the renderer instance, gated the same way as the
				// library log above.
				logFile = Properties.Settings.Default.NMCLogFilePath;
				logFlags = Properties.Settings.Default.NMCLogFlags;
				logLevel = Properties.Settings.Default.NMCLogMessageLevel;
				if (String.IsNullOrEmpty(logFile))
				{
					logFlags = 0;
				}

				if (0 != logFlags)
				{
					m_renderer.StartNMCLogging(logFile, logFlags, logLevel);
				}
				m_renderer.LocalizedPlayerErrorFormat = Locale.UIStrings.UnableToPlayContent;
			}

			this.InitializeComponent();

			// Fallback title used by the message box below if reading the assembly title throws.
			string appName = "RalvizaPlayer";
			try
			{
				// The window title comes from the assembly's title attribute when it is non-empty,
				// otherwise from the executable's file name.
				string fileName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
				object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
				if (attributes.Length > 0)
				{
					AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
					if ("" != titleAttribute.Title)
					{
						fileName = titleAttribute.Title;
					}
				}

				Window w = Window.GetWindow(this);
				w.Title = fileName;
				appName = fileName;
			}
			catch (Exception)
			{
			}

			bool upgradeRequired = true;
			// Check for compatible version
			// we want wmp 11.0 or later
			try
			{
				// Any exception here, such as a missing key making OpenSubKey return null, a
				// missing value, or a prefix that does not parse as an integer, leaves
				// upgradeRequired true and so closes the window.
				RegistryKey rkWmp = Registry.LocalMachine;
				rkWmp = rkWmp.OpenSubKey("SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\{22d6f312-b0f6-11d0-94ab-0080c74c7e95}");
				string installedVersion = (string)rkWmp.GetValue("Version");
				// Only the first two characters are parsed: a value starting "11" yields 11 and
				// passes, while a value starting "10" yields 10 and fails.
				installedVersion = installedVersion.Substring(0,2);
				int installedVersionNumber = System.Convert.ToInt32(installedVersion);
				if (installedVersionNumber >= 11)
				{
					upgradeRequired = false;
				}
			}
			catch (Exception)
			{
			}

			if (upgradeRequired)
			{
				System.Windows.MessageBox.Show(Locale.UIStrings.WMPUpgradeRequired, appName);
				this.Close();
				// Returning here skips the renderer hookup and layout setup, since the window is
				// already closing.
				return;
			}

			if (null != m_renderer)
			{
				DataContext = m_renderer;

				// Subscribe only after the version check passes, so handlers never run against a
				// window that is closing.
				m_renderer.LocalRendererEvent += new PVLocalRendererManagedLibrary.LocalRendererEventHandler(renderer_LocalRendererEvent);
				m_renderer.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(renderer_PropertyChanged);

				transportControls.VolumeValue = playbackEngine.Volume;
			}
		
			m_oldQueueWidth = double.Parse(Renderer.Properties.Settings.Default.QueueSplitterWidth);

			// Applies the queue button's initial checked state to the column width and splitter,
			// using the width just read from settings.
			showQueueButton_Click(showQueueButton, null);
		}

		~MainWindow()
		{
			// Stops library-wide logging when this window is finalized.
			PVLocalRendererManagedLibrary.PVLocalRendererM.StopLogging();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{

		}
		
		/// <summary>
		/// Keeps the engine, the volume slider and the renderer's reported volume in step; every
		/// keyboard volume change goes through here.
		/// </summary>
		private void UpdateVolume(uint newVolValue)
		{
			playbackEngine.Volume = newVolValue;
			transportControls.VolumeValue = newVolValue;
			m_renderer.Volume = newVolValue;
		}

		/// <summary>
		/// Undoes fullScreenButton_Click: it restores the border, normal state and footer, and
		/// shows the queue column at its remembered width only if the queue button is checked.
		/// </summary>
		private void ExitFullScreenMode()
		{
			if (m_isFullScreen)
			{
				m_isFullScreen = false;
				this.WindowStyle = WindowStyle.SingleBorderWindow;
				this.WindowState = System.Windows.WindowState.Normal;

				fullScreenButton.Visibility = Visibility.Visible;
				showQueueButton.Visibility = Visibility.Visible;
				footerGrid.Visibility = Visibility.Visible;
				fullScreenTextBlock.Visibility = Visibility.Collapsed;

				if (showQueueButton.IsChecked.HasValue && showQueueButton.IsChecked.Value)
				{
					queueColumn.Width = new GridLength(m_oldQueueWidth);
					queueGridSplitter.Visibility = Visibility.Visible;
				}
				else
				{
					queueColumn.Width = new GridLength(0);
					queueGridSplitter.Visibility = Visibility.Collapsed;
				}

				// Row span 1 hands the second row back to the footer; full-screen mode spans both
				// rows.
				Grid.SetRowSpan(playbackGrid, 1);
			}
		}

		private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Escape:
					ExitFullScreenMode();
					break;
				case Key.F7:			// toggle mute
					playbackEngine.Mute = !playbackEngine.Mute;
					m_renderer.Mute = playbackEngine.Mute;
					transportControls.MuteValue = playbackEngine.Mute;
					break;
				// Steps down by 10 and stops at 0: from 25 the volume goes to 15, from 7 it goes
				// to 0, and at 0 nothing happens.
				case Key.F8:			// decrease volume
					if (0 < playbackEngine.Volume)
					{
                        uint newvol;
						if (playbackEngine.Volume > 10)
                        {
							newvol = playbackEngine.Volume - 10;
                        }
						else
                        {
							newvol = 0;
                        }
						UpdateVolume(newvol);
					}
					break;
				// Steps up by 10 and stops at 100: from 85 it goes to 95, from 95 it snaps to 100,
				// and at 100 nothing happens.
				case Key.F9:			// increase volume
					if (90 > playbackEngine.Volume)
					{
						UpdateVolume(playbackEngine.Volume + 10);
					}
					else if (100 != playbackEngine.Volume)
					{
						UpdateVolume(100);
					}
					break;
			}
		}

		private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (m_isFullScreen)
			{
				// The position is measured relative to the footer, so Y >= 0 means the pointer is
				// at or below its top edge; the footer is shown only while the pointer is over
				// that area in full-screen mode.
				Point mousePosition = e.GetPosition(footerGrid);

				if (mousePosition.Y >= 0 && !footerGrid.IsVisible)
				{
					footerGrid.Visibility = Visibility.Visible;
				}
				else if (mousePosition.Y < 0 && footerGrid.IsVisible)
				{
					footerGrid.Visibility = Visibility.Collapsed;
				}
			}
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			// hook into the wndproc so we can capture messages from the global message space
			HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
			// WndProc receives every message sent to this window's handle, including the custom
			// renderer messages.
			source.AddHook(new HwndSourceHook(WndProc));
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// A zero width means the panel is collapsed, so the last remembered width is saved
			// instead of zero.
			if (queueColumn.Width.Value > 0)
			{
				m_oldQueueWidth = queueColumn.Width.Value;
			}
			// The width is written as a string in the current culture and read back with
			// double.Parse in the constructor; Save also persists any renderer name changed in
			// settingsButton_Click.
			Properties.Settings.Default.QueueSplitterWidth = m_oldQueueWidth.ToString();
			Properties.Settings.Default.Save();
			base.OnClosing(e);
		}

		/// <summary>
		/// Routes each renderer event by type; event types with no case are ignored, and the typed
		/// handlers get null if the downcast with 'as' fails.
		/// </summary>
		private void renderer_LocalRendererEvent(PVLocalRendererManagedLibrary.PVLocalRendererEventM rendererEvent)
		{
			switch (rendererEvent.EventType)
			{
				case PVLocalRendererManagedLibrary.LOCAL_RENDERER_M_EVENT.PLAY_INFO_SET:
					HandlePlayInfoSetEvent(rendererEvent as PVLocalRendererManagedLibrary.PVLocalRendererPlayInfoSetEventM);
					break;

				case PVLocalRendererManagedLibrary.LOCAL_RENDERER_M_EVENT.PLAY_COMMAND:
					HandlePlayCommand(rendererEvent as PVLocalRendererManagedLibrary.PVLocalRendererPlayCommandEventM);
					break;

				case PVLocalRendererManagedLibrary.LOCAL_RENDERER_M_EVENT.GET_INFO:
					HandleGetInfo(rendererEvent);
					break;

				case PVLocalRendererManagedLibrary.LOCAL_RENDERER_M_EVENT.GET_VOLUME:
					HandleGetVolume(rendererEvent);
					break;

				case PVLocalRendererManagedLibrary.LOCAL_RENDERER_M_EVENT.GET_MUTE:
					HandleGetMute(rendererEvent);
					break;
				case PVLocalRendererManagedLibrary.LOCAL_RENDERER_M_EVENT.QUEUE_UPDATED:
					HandleQueueUpdated(rendererEvent);
					break;
				case PVLocalRendererManagedLibrary.LOCAL_RENDERER_M_EVENT.QUEUE_PLAYING:
					HandleQueuePlaying(rendererEvent);
					break;
				case PVLocalRendererManagedLibrary.LOCAL_RENDERER_M_EVENT.QUEUE_STOPPED:
					HandleQueueStopped(rendererEvent);
					break;
			}
		}

		private void renderer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Clearing and then re-setting the template selector makes the list box ask the
			// selector again for every item, so items are re-templated against the new playing
			// index.
			if (e.PropertyName == "CurrentlyPlayingIndexInQueue")
			{
				Dispatcher.Invoke(new MethodInvoker(() =>
				{
					queueListbox.ClearValue(ItemsControl.ItemTemplateSelectorProperty);
					queueListbox.SetValue(ItemsControl.ItemTemplateSelectorProperty, FindResource("queueTemplateSelector"));
				}));

			}
			else if (e.PropertyName == "IsPlaying" || e.PropertyName == "IsPaused" || e.PropertyName == "IsStopped")
			{
				Dispatcher.Invoke(new MethodInvoker(() =>
				{
					// The play/pause button and the window restore react to any of the three state
					// flags, marshaled onto the UI thread.
					transportControls.SetPlayButtonToPause(m_renderer.IsPlaying);
					RestoreWindowIfNecessary();
				}));
			}
		}

		/// <summary>
		/// Restores the window only when playback is active, the playing index is 0 or -1, and the
		/// media has video; for example, playing index 2 only writes a log entry.
		/// </summary>
		private void RestoreWindowIfNecessary()
		{
			if (m_renderer.IsPlaying && ((0 == m_renderer.CurrentlyPlayingIndexInQueue || -1 == m_renderer.CurrentlyPlayingIndexInQueue) && playbackEngine.HasVideo))
			{
				RestoreWindow();
			}
			else
			{
				PVLocalRendererM.WriteLogEntry(PVLocalRendererM.LOG_FLAG_EVENTING, PVLocalRendererM.MESSAGE_LEVEL_INFO,
					"Choosing not to RESTORE window: " + m_renderer.CurrentlyPlayingIndexInQueue);
			}
		}
		private void RestoreWindow()
		{
			PVLocalRendererM.WriteLogEntry(PVLocalRendererM.LOG_FLAG_EVENTING, PVLocalRendererM.MESSAGE_LEVEL_INFO, "RESTORING WINDOW");

			// A minimized window is brought back to Normal before Activate, whose result is
			// logged.
			if (WindowState == System.Windows.WindowState.Minimized)
			{
				WindowState = System.Windows.WindowState.Normal;
			}
			bool bActivate = Activate();
			PVLocalRendererM.WriteLogEntry(PVLocalRendererM.LOG_FLAG_EVENTING, PVLocalRendererM.MESSAGE_LEVEL_INFO, "ACTIVATE: " + bActivate.ToString());
		}

		private void HandleQueueUpdated(PVLocalRendererManagedLibrary.PVLocalRendererEventM rendererEvent)
		{
			// The list is filled from the renderer in the calling thread and only assigned on the
			// UI thread; an empty queue leaves the list null, which clears the list box.
			int queueCount = m_renderer.QueueCount;
			List<PVLocalRendererManagedLibrary.PVQueueItemM> queueItemList = null;
			if (0 == queueCount)
			{
			}
			else
			{
				queueItemList = new List<PVLocalRendererManagedLibrary.PVQueueItemM>(queueCount);
				for (int i = 0; i < queueCount; i++)
				{
					queueItemList.Add(m_renderer.GetQueueItem(i));
				}
			}

			this.Dispatcher.Invoke(new MethodInvoker(() =>
			{
				queueListbox.ItemsSource = queueItemList;
			}));
		}

		private void HandleQueuePlaying(PVLocalRendererManagedLibrary.PVLocalRendererEventM rendererEvent)
		{
			this.Dispatcher.Invoke(new MethodInvoker(() =>
			{
				RestoreWindowIfNecessary();
			}));
		}

		private void HandleQueueStopped(PVLocalRendererManagedLibrary.PVLocalRendererEventM rendererEvent)
		{
			this.Dispatcher.Invoke(new MethodInvoker(() =>
			{
				// A queue stop tears down local playback and also sets the renderer state to
				// STOPPED with no allowed actions.
				Stop(true);
			}));
		}


		private void HandlePlayCommand(PVLocalRendererManagedLibrary.PVLocalRendererPlayCommandEventM localRendererPlayCommandEventM)
		{
			// A null command (a failed downcast) is ignored, while an unknown command value
			// throws.
			if (null != localRendererPlayCommandEventM)
			{
				switch (localRendererPlayCommandEventM.Command)
				{
					case PVLocalRendererManagedLibrary.PLAY_CONTROL_COMMAND_M.PLAY:
						this.Play();
						break;
					case PVLocalRendererManagedLibrary.PLAY_CONTROL_COMMAND_M.PAUSE:
						this.Pause();
						break;
					case PVLocalRendererManagedLibrary.PLAY_CONTROL_COMMAND_M.STOP:
						this.Stop(true);
						break;
					// RESUME is handled the same as PLAY, which continues paused media or waits
					// for loading.
					case PVLocalRendererManagedLibrary.PLAY_CONTROL_COMMAND_M.RESUME:
						this.Play();
						break;
					default:
						throw new Exception("Unknown play command received");
				}
			}
		}

		private void HandlePlayInfoSetEvent(PVLocalRendererManagedLibrary.PVLocalRendererPlayInfoSetEventM localRendererPlayInfoSetEventM)
		{
			if (null != localRendererPlayInfoSetEventM)
			{
                if (localRendererPlayInfoSetEventM.HasURLAndMetadata)
                {
                    // new video; stop the old first
                    Stop(false);
                    m_currentURL = localRendererPlayInfoSetEventM.URL;
                    m_currentMetadata = localRendererPlayInfoSetEventM.Metadata;
                    m_renderer.PlayState = PVLocalRendererManagedLibrary.PLAY_STATE_M.NO_MEDIA_PRESENT;

                    if (m_renderer != null)
                    {
                        if (m_currentURL == null)
                        {
                            m_renderer.PlayState = PVLocalRendererManagedLibrary.PLAY_STATE_M.NO_MEDIA_PRESENT;
                            m_renderer.AllowedActions = PVLocalRendererManagedLibrary.ALLOWED_ACTIONS_M.NONE;
                        }
                        else
                        {
                            // Invoke is synchronous, so m_isNewMedia is set before SetMedia can
                            // raise MediaFinished or MediaStarted.
                            this.Dispatcher.Invoke(new MethodInvoker(() =>
                            {
                                m_isNewMedia = true;
                                playbackEngine.SetMedia(m_currentURL, m_currentMetadata);
                            }));
                        }
                    }
                }
                // The other options are all exclusive options (impossible to get more than one type of event in one call)
                else if (localRendererPlayInfoSetEventM.HasVolume)
                {
                    // BeginInvoke queues the update and returns at once, unlike the Invoke calls
                    // in the other cases, so the renderer's volume is set only after the UI thread
                    // runs the lambda.
                    this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        playbackEngine.Volume = localRendererPlayInfoSetEventM.Volume;
                        m_renderer.Volume = this.playbackEngine.Volume;
                        transportControls.VolumeValue = playbackEngine.Volume;
                    }));
                }
                else if (localRendererPlayInfoSetEventM.HasMute)
                {
                    this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        playbackEngine.Mute = localRendererPlayInfoSetEventM.Mute;
                        m_renderer.Mute = playbackEngine.Mute;
                        transportControls.MuteValue = this.playbackEngine.Mute;
                    }));
                }
                else if (localRendererPlayInfoSetEventM.HasSeek)
                {
                    this.Dispatcher.Invoke(new MethodInvoker(() =>
                    {
                        // The seek value is cast to uint and passed straight to the engine, unlike
                        // the slider path, which multiplies seconds by 1000.
                        playbackEngine.Seek((uint)localRendererPlayInfoSetEventM.Seek);
                    }));

                }
			}
		}

		private void HandleGetInfo(PVLocalRendererManagedLibrary.PVLocalRendererEventM rendererEvent)
		{
			if (null != m_renderer)
			{
				// The position stays 0 unless the renderer is playing or paused, so a stopped or
				// transitioning player reports 0.
				uint positionMS = 0;

				if (PLAY_STATE_M.PLAYING == m_renderer.PlayState ||
					PLAY_STATE_M.PAUSED_PLAYBACK == m_renderer.PlayState)
				{
					this.Dispatcher.Invoke(new MethodInvoker(() =>
					{
						positionMS = playbackEngine.Position;
					}));
				}

				m_renderer.PlaybackPosition = (int)positionMS;
			}
		}

		private void HandleGetVolume(PVLocalRendererManagedLibrary.PVLocalRendererEventM rendererEvent)
		{
			if (null != m_renderer)
			{
				uint volume = 0;

				// Invoke blocks until the UI thread has read the engine, so the renderer's volume
				// holds the current value when this handler returns; HandleGetMute works the same
				// way for mute.
				this.Dispatcher.Invoke(new MethodInvoker(() =>
				{
					volume = playbackEngine.Volume;
				}));

				m_renderer.Volume = volume;
			}
		}

		private void HandleGetMute(PVLocalRendererManagedLibrary.PVLocalRendererEventM rendererEvent)
		{
			if (null != m_renderer)
			{
				bool mute = false;
				this.Dispatcher.Invoke(new MethodInvoker(() =>
				{
					mute = playbackEngine.Mute;
				}));
				m_renderer.Mute = mute;
			}
		}

		/// <summary>
		/// The engine is stopped first, then the media, progress and flags are reset;
		/// bBroadcastStop decides whether the renderer is told STOPPED.
		/// </summary>
		private void Stop(bool bBroadcastStop)
		{
			this.Dispatcher.Invoke(new MethodInvoker(() =>
			{
				playbackEngine.Stop();
			}));

			ResetUIForStop(bBroadcastStop);
		}

		private void ResetUIForStop(bool bBroadcastStop)
		{
			this.Dispatcher.Invoke(new MethodInvoker(() =>
			{
				StopProgressTimer();

				transportControls.Duration = 0;
				transportControls.ProgressValue = 0;
				playbackEngine.SetMedia(null, null);
			}));
			// These flags are cleared after the synchronous Invoke, so a later MediaStarted cannot
			// trigger a leftover deferred Play.
			m_isWaitingToPlay = false;
			m_isMediaLoaded = false;
			if (bBroadcastStop)
			{
				// Only callers passing true publish STOPPED and clear the allowed actions; with
				// false, the caller sets the renderer state itself.
				m_renderer.PlayState = PVLocalRendererManagedLibrary.PLAY_STATE_M.STOPPED;
				m_renderer.AllowedActions = PVLocalRendererManagedLibrary.ALLOWED_ACTIONS_M.NONE;
			}
			m_currentURL = null;
			m_currentMetadata = null;
		}

		private void Play()
		{
			// TRANSITIONING is published even when the media is not loaded; in that case the call
			// only records the wish to play and returns.
			m_renderer.PlayState = PVLocalRendererManagedLibrary.PLAY_STATE_M.TRANSITIONING;

			if (!m_isMediaLoaded)
			{
				m_isWaitingToPlay = true;
				return;
			}

			Boolean canPause = false;
			this.Dispatcher.Invoke(new MethodInvoker(() =>
			{
				canPause = this.playbackEngine.CanPause;		// do this before Play; otherwise, it always returns true
				this.playbackEngine.Play();
			}));

			m_renderer.PlayState = PVLocalRendererManagedLibrary.PLAY_STATE_M.PLAYING;
			m_isWaitingToPlay = false;
			// With pause support the allowed actions are STOP, PAUSE and SEEK; without it they are
			// STOP and SEEK.
			if (canPause)
			{
				m_renderer.AllowedActions = PVLocalRendererManagedLibrary.ALLOWED_ACTIONS_M.STOP |
					PVLocalRendererManagedLibrary.ALLOWED_ACTIONS_M.PAUSE |
					PVLocalRendererManagedLibrary.ALLOWED_ACTIONS_M.SEEK;
			}
			else
			{
				m_renderer.AllowedActions = PVLocalRendererManagedLibrary.ALLOWED_ACTIONS_M.STOP |
					PVLocalRendererManagedLibrary.ALLOWED_ACTIONS_M.SEEK;
			}
		}

		private void Pause()
		{
			this.Dispatcher.Invoke(new MethodInvoker(() =>
			{
				playbackEngine.Pause();
			}));

			m_renderer.PlayState = PVLocalRendererManagedLibrary.PLAY_STATE_M.PAUSED_PLAYBACK;
			// While paused, PLAY is allowed so the same media can be resumed.
			m_renderer.AllowedActions = PVLocalRendererManagedLibrary.ALLOWED_ACTIONS_M.PLAY |
				PVLocalRendererManagedLibrary.ALLOWED_ACTIONS_M.STOP |
				PVLocalRendererManagedLibrary.ALLOWED_ACTIONS_M.SEEK;
		}

		private void transportControls_StopClick(object sender, RoutedEventArgs e)
		{
			if (null != m_renderer)
			{
				// The queue is stopped before local playback is torn down, and the stop is
				// announced once through BroadcastStop rather than through Stop(true).
				m_renderer.StopQueue();
			}
			Stop(false);
			if (null != m_renderer)
			{
				m_renderer.BroadcastStop();
			}
		}

		/// <summary>
		/// The same button resumes when paused, pauses when playing, and otherwise starts the queue
		/// from index 0 on a thread-pool thread.
		/// </summary>
		private void transportControls_PlayClick(object sender, RoutedEventArgs e)
		{
			if (m_renderer.IsPaused)
			{
				this.Play();
				m_renderer.BroadcastPlay();
			}
			else if (m_renderer.IsPlaying)
			{
				this.Pause();
				m_renderer.BroadcastPause();
			}
			else
			{
				m_startIndex = 0;
				ThreadPool.QueueUserWorkItem(new WaitCallback(StartQueueProc), this);
			}
		}

		/// <summary>
		/// Static work-item callback: it receives the window as state and calls PlayIndex off the
		/// UI thread with the index stored beforehand.
		/// </summary>
		private static void StartQueueProc(object stateInfo)
		{
			MainWindow window = stateInfo as MainWindow;
			if (null != window)
			{
				window.m_renderer.PlayIndex(window.m_startIndex);
			}
		}

		private void transportControls_SkipPreviousClick(object sender, RoutedEventArgs e)
		{
			// At index 0 there is nothing before it, so the click does nothing.
			if (m_renderer.CurrentlyPlayingIndexInQueue > 0)
			{
				m_startIndex = m_renderer.CurrentlyPlayingIndexInQueue - 1;
				ThreadPool.QueueUserWorkItem(new WaitCallback(StartQueueProc), this);
			}
		}

		private void transportControls_SkipNextClick(object sender, RoutedEventArgs e)
		{
			// Advances only while items remain to be played; the target is the current index plus
			// one.
			if (m_renderer.NumItemsStillToBePlayedInQueue > 0)
			{
				m_startIndex = m_renderer.CurrentlyPlayingIndexInQueue + 1;
				ThreadPool.QueueUserWorkItem(new WaitCallback(StartQueueProc), this);
			}
		}

		private void transportControls_ProgressChanged(object sender, RoutedEventArgs e)
		{
			this.Dispatcher.Invoke(new MethodInvoker(() =>
			{
				bool wasPlaying = false;
				// A seek during playback is bracketed by TRANSITIONING and then PLAYING; a paused
				// or stopped state is left unchanged.
				if (PLAY_STATE_M.PLAYING == m_renderer.PlayState)
				{
					wasPlaying = true;
					m_renderer.PlayState = PLAY_STATE_M.TRANSITIONING;
				}

				// The slider works in seconds and the engine in milliseconds: a slider value of 42
				// seeks to 42000.
				playbackEngine.Seek(((uint)transportControls.ProgressValue) * 1000);

				if (wasPlaying)
				{
					m_renderer.PlayState = PLAY_STATE_M.PLAYING;
				}
			}));
		}

		private void transportControls_VolumeChanged(object sender, RoutedEventArgs e)
		{
			this.Dispatcher.Invoke(new MethodInvoker(() =>
			{
				// The engine takes the slider value and the renderer is told the engine's
				// resulting volume, so both report the same number.
				playbackEngine.Volume = (uint)transportControls.VolumeValue;
				m_renderer.BroadcastVolume(playbackEngine.Volume);
			}));
		}

		private void transportControls_MuteChanged(object sender, RoutedEventArgs e)
		{
			this.Dispatcher.Invoke(new MethodInvoker(() =>
			{
				playbackEngine.Mute = transportControls.MuteValue;
				m_renderer.BroadcastMute(playbackEngine.Mute);
			}));
		}

		private void playbackEngine_MediaStarted(object sender, EventArgs e)
		{
			if (null != m_renderer)
			{
				// Until Play runs, only STOP and SEEK are allowed; Play replaces this with its own
				// set.
				m_renderer.AllowedActions = PVLocalRendererManagedLibrary.ALLOWED_ACTIONS_M.STOP |
					PVLocalRendererManagedLibrary.ALLOWED_ACTIONS_M.SEEK;
				int durationMS = 0;

				this.Dispatcher.Invoke(new MethodInvoker(() =>
				{
					durationMS = (int)playbackEngine.Duration;
					// Duration goes to the controls in whole seconds and to the renderer in
					// milliseconds: 125400 ms shows as 125 and reports 125400.
					transportControls.Duration = durationMS / 1000;
				}));

				m_renderer.Duration = durationMS;

				StartProgressTimer();
				// Marking the media loaded and clearing m_isNewMedia before the deferred Play lets
				// Play run to completion and lets later finish events be handled.
				m_isMediaLoaded = true;
				m_isNewMedia = false;
				if (m_isWaitingToPlay)
				{
					Play();
				}
			}
		}

		private void playbackEngine_MediaFinished(object sender, EventArgs e)
		{
			if (m_isNewMedia)
			{
				// this is from preloading the media...
				return;
			}

			// Resets the same UI and flags as ResetUIForStop, without publishing STOPPED, then
			// reports the end through BroadcastMediaEnded.
			this.Dispatcher.Invoke(new MethodInvoker(() =>
			{
				StopProgressTimer();

				transportControls.Duration = 0;
				transportControls.ProgressValue = 0;
				playbackEngine.SetMedia(null, null);
			}));
			m_isWaitingToPlay = false;
			m_isMediaLoaded = false;
			m_currentURL = null;
			m_currentMetadata = null;

			if (null != m_renderer)
			{
				m_renderer.BroadcastMediaEnded();
			}
		}

		private void playbackEngine_EngineFailed(object sender, EventArgs e)
		{
			// Local playback is stopped without publishing STOPPED; the failure is reported
			// through BeginInvoke, so it runs on the UI thread after this handler returns.
			Stop(false);
			if (null != m_renderer)
			{
				MethodInvoker fireFailedEvent = new MethodInvoker(() =>
				{
					m_renderer.BroadcastPlaybackFailed();
				});
				this.Dispatcher.BeginInvoke(fireFailedEvent);
			}
		}

		private void StartProgressTimer()
		{
			// At most one timer exists; StopProgressTimer nulls the field so the next
			// StartProgressTimer creates a fresh one.
			if (null == m_progressTimer)
			{
				m_progressTimer = new System.Windows.Forms.Timer();
				// Every 500 ms the position slider is refreshed from the engine.
				m_progressTimer.Interval = 500;
				m_progressTimer.Tick += new EventHandler(m_progressTimer_Tick);
				m_progressTimer.Start();
			}
		}

		private void StopProgressTimer()
		{
			if (null != m_progressTimer)
			{
				m_progressTimer.Stop();
				m_progressTimer = null;
			}
		}

		private void m_progressTimer_Tick(object sender, EventArgs e)
		{
			// Converts milliseconds to whole seconds for the slider: a position of 61750 ms shows
			// 61.
			this.transportControls.ProgressValue = playbackEngine.Position / 1000;
		}

		private void fullScreenButton_Click(object sender, RoutedEventArgs e)
		{
			if (!m_isFullScreen)
			{
				m_isFullScreen = true;
				this.WindowStyle = WindowStyle.None;
				this.WindowState = System.Windows.WindowState.Maximized;

				if (showQueueButton.IsChecked.HasValue && showQueueButton.IsChecked.Value)
				{
					// The current width is saved before collapsing the column so
					// ExitFullScreenMode can restore it.
					m_oldQueueWidth = queueColumn.Width.Value;
					queueColumn.Width = new GridLength(0);
					queueGridSplitter.Visibility = Visibility.Collapsed;
				}

				showQueueButton.Visibility = Visibility.Collapsed;
				footerGrid.Visibility = Visibility.Collapsed;

				// Row span 2 lets the playback area cover the footer's row while in full screen.
				Grid.SetRowSpan(playbackGrid, 2);

				// display the text, then let it fade out
				fullScreenTextBlock.Visibility = Visibility.Visible;
				Storyboard doText = (Storyboard)FindResource("FadeFullScreenText");
				if (null != doText)
				{
					doText.Begin();
				}
			}
			else
			{
				ExitFullScreenMode();
			}
		}

		private void settingsButton_Click(object sender, RoutedEventArgs e)
		{
			SettingsWindow settingsWindow = new SettingsWindow(m_renderer.Name);
			settingsWindow.Owner = this;
			bool? ok = settingsWindow.ShowDialog();

			// A rename applies only when the dialog returns true and the new name differs from the
			// saved one; it is stored in settings and on the live renderer.
			if ((ok.HasValue && ok.Value) && (settingsWindow.GetNewRendererName() != Properties.Settings.Default.RendererName))
			{
				System.Windows.MessageBox.Show(Locale.UIStrings.PlayerNameAfterRestarting);
				Properties.Settings.Default.RendererName = settingsWindow.GetNewRendererName();
				m_renderer.Name = settingsWindow.GetNewRendererName();
			}
		}

		private void showQueueButton_Click(object sender, RoutedEventArgs e)
		{
			// In full-screen mode the queue panel stays hidden and the click only changes the
			// button's checked state, which ExitFullScreenMode reads later.
			if (!m_isFullScreen)
			{
				if (showQueueButton.IsChecked.HasValue && showQueueButton.IsChecked.Value)
				{
					queueColumn.Width = new GridLength(m_oldQueueWidth);
					queueGridSplitter.Visibility = Visibility.Visible;
				}
				else
				{
					// The width in use is remembered before collapsing, so checking the button
					// again restores it.
					m_oldQueueWidth = queueColumn.Width.Value;
					queueColumn.Width = new GridLength(0);
					queueGridSplitter.Visibility = Visibility.Collapsed;
				}
			}
		}

		private void playbackGrid_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Caps the queue column at half the playback grid's width whenever that grid resizes.
			queueColumn.MaxWidth = playbackGrid.ActualWidth / 2;
		}

		private void footerGrid_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// The minimum window height is the footer height plus everything outside rootGrid:
			// with a 600 window, a 570 root grid and an 80 footer, MinHeight becomes 110.
			this.MinHeight = e.NewSize.Height + this.ActualHeight - this.rootGrid.ActualHeight;
		}

		private void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{

		}

		private void Window_StateChanged(object sender, EventArgs e)
		{
			if (m_firstMinimized)
			{
				m_firstMinimized = false;
				return;
			}
			// Records whether the window is now minimized, for every state change after the first.
			m_windowWasMinimized = WindowState == WindowState.Minimized;
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// go ahead and dispose of things...
			if (m_renderer != null)
			{
				// Clears the renderer's queue while the window closes; the queue width is saved
				// separately in OnClosing.
				m_renderer.ClearQueue();
			}
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// Custom renderer messages can close, minimize, restore, or conditionally restore the
			// window; other messages pass through untouched.
			if (msg == (int)RendererMessages.MESSAGES.CLOSE_RENDERER_MSG)
			{
				PVLocalRendererM.WriteLogEntry(PVLocalRendererM.LOG_FLAG_EVENTING, PVLocalRendererM.MESSAGE_LEVEL_INFO, "Got CLOSE_RENDERER_MSG");
				this.ShowInTaskbar = true;			// otherwise, we kill the main shell
				this.Close();
			}
			else if (msg == (int)RendererMessages.MESSAGES.HIDE_RENDERER_MSG)
			{
				PVLocalRendererM.WriteLogEntry(PVLocalRendererM.LOG_FLAG_EVENTING, PVLocalRendererM.MESSAGE_LEVEL_INFO, "Got HIDE_RENDERER_MSG");
				this.WindowState = System.Windows.WindowState.Minimized;
			}
			else if (msg == (int)RendererMessages.MESSAGES.SHOW_RENDERER_MSG)
			{
				PVLocalRendererM.WriteLogEntry(PVLocalRendererM.LOG_FLAG_EVENTING, PVLocalRendererM.MESSAGE_LEVEL_INFO, "Got SHOW_RENDERER_MSG");
				RestoreWindow();
			}
			else if (msg == (int)RendererMessages.MESSAGES.SHOW_RENDERER_IF_NECESSARY_MSG)
			{
				PVLocalRendererM.WriteLogEntry(PVLocalRendererM.LOG_FLAG_EVENTING, PVLocalRendererM.MESSAGE_LEVEL_INFO, "Got SHOW_RENDERER_IF_NECESSARY_MSG");
				RestoreWindowIfNecessary();
			}

			// handled is never set, so every message, including the renderer ones, still reaches
			// normal window processing.
			return IntPtr.Zero;
		}
	}
}
