/*
 * Copies a list of media items from one media server to another and shows a progress bar while it
 * runs. StartCopy builds an upload queue; if the list holds containers, it walks them
 * breadth-first on a thread-pool thread, waiting for each container's children to load before
 * going on. It checks the queue against a size limit and against earlier uploads, then sends the
 * items one at a time. The next item is sent only when the destination server reports that the
 * current one is done. Events from the servers arrive off the UI thread, so every UI change goes
 * through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Threading;
using PVControlPointManagedLibrary;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Forms;

namespace MediaManager
{
	public partial class CopyToServer : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Decimal megabytes: the size setting is multiplied by this and byte totals are divided by
		/// it for display.
		/// </summary>
		private const double MB_TO_BYTES = 1000000;

		public static readonly DependencyProperty MessageProperty =
					DependencyProperty.Register(
						"Message",
						typeof(string),
						typeof(CopyToServer),
						new PropertyMetadata(
							"",
							new PropertyChangedCallback(OnMessageChanged)
							)
						);

		public string Message
		{
			get { return (string)GetValue(MessageProperty); }
			set { SetValue(MessageProperty, value); }
		}

		public static readonly DependencyProperty ShowAnimationProperty =
			DependencyProperty.Register(
				"ShowAnimation",
				typeof(bool),
				typeof(CopyToServer),
				new PropertyMetadata(
					true,
					new PropertyChangedCallback(OnShowAnimationChanged)
					)
				);

		public bool ShowAnimation
		{
			get { return (bool)GetValue(ShowAnimationProperty); }
			set { SetValue(ShowAnimationProperty, value); }
		}

		/// <summary>
		/// Size limit in bytes, taken from the setting in megabytes; a setting of 500 gives
		/// 500,000,000.
		/// </summary>
		public double MaxCopySize
		{
			get { return Properties.Settings.Default.MaxCopySize * MB_TO_BYTES; }
		}

		private static void OnMessageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			CopyToServer c = sender as CopyToServer;
			c.OnMessageChanged(e);
		}

		private void OnMessageChanged(DependencyPropertyChangedEventArgs e)
		{
		}

		private static void OnShowAnimationChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			CopyToServer c = sender as CopyToServer;
			c.OnShowAnimationChanged(e);
		}

		private void OnShowAnimationChanged(DependencyPropertyChangedEventArgs e)
		{
		}

		public CopyToServer()
		{
			InitializeComponent();
		}

		private void SwitchControlsToLoadingContainersInProgress()
		{
			Message = Locale.UIStrings.CopyHasContainers;
			this.Visibility = System.Windows.Visibility.Visible;
		}

		/// <summary>
		/// Only subscribes to or unsubscribes from a server when it differs from the one already
		/// held, so repeated calls with the same servers do not add the handler again. Per-run
		/// state is reset here, but the record of earlier uploads is kept across runs.
		/// </summary>
		public void StartCopy(PVMediaServerM sourceServer, PVMediaServerM destServer, PVMediaItemListM itemList)
		{
			this.Visibility = System.Windows.Visibility.Visible;
			m_sourceList = itemList;
			if (m_sourceServer != sourceServer)
			{
				if (m_sourceServer != null)
				{
					m_sourceServer.MediaServerEvent -= this.OnServerCopyEvent;
				}
				m_sourceServer = sourceServer;
				m_sourceServer.MediaServerEvent += this.OnServerCopyEvent;
			}

			if (m_destServer != destServer)
			{
				if (m_destServer != null)
				{
					m_destServer.MediaServerEvent -= this.OnServerCopyEvent;
				}
				m_destServer = destServer;
				m_destServer.MediaServerEvent += this.OnServerCopyEvent;
			}

			m_uploadTotalSize = 0;
			m_uploadList = null;
			m_containersToLoad = null;

			// If any entry is a container, the whole list, leaf items included, is handled by
			// LoadContainers on a pool thread; otherwise the queue is built here on the calling
			// thread.
			bool hasContainers = false;
			foreach (PVMediaItemM item in itemList)
			{
				if (item.IsContainer)
				{
					PVMediaItemContainerM container = item as PVMediaItemContainerM;
					if (container != null)
					{
						hasContainers = true;
						break;
					}
				}
			}

			if (hasContainers)
			{
				SwitchControlsToLoadingContainersInProgress();
				ThreadPool.QueueUserWorkItem(LoadContainersStatic, this);
				return;
			}
			else
			{
				foreach (PVMediaItemM item in itemList)
				{
					if (!AddItemToUploadList(item))
					{
						break;
					}
				}

				if (CheckCopy())
				{
					ThreadPool.QueueUserWorkItem(UploadItemsStatic, this);
				}
				else
				{
					this.Visibility = System.Windows.Visibility.Collapsed;
				}
			}
		}

		/// <summary>
		/// Both servers feed this handler, but only events from the destination server are acted
		/// on. On completion the item is recorded and the next upload is chained from this event
		/// thread; a failure shows a message and ends the run without sending the rest.
		/// </summary>
		private void OnServerCopyEvent(PVMediaServerM server, PVMediaServerEventM serverEvent)
		{
			switch (serverEvent.EventType)
			{
				case MEDIA_SERVER_M_EVENT.ITEM_UPLOAD_COMPLETE:
				case MEDIA_SERVER_M_EVENT.ITEM_UPLOAD_FAILED:
					{
						if (server == m_destServer)
						{
							m_currentUploadRequestID = -1;
							if (serverEvent.EventType == MEDIA_SERVER_M_EVENT.ITEM_UPLOAD_FAILED)
							{
								this.Dispatcher.Invoke(new MethodInvoker(
									delegate
									{
										System.Windows.MessageBox.Show(Locale.UIStrings.ItemUploadFailed, Themes.ApplicationThemes.ProgramTitle);
										UploadFinished();

									}));
							}
							else
							{
								m_previouslyUploadedList.Add(new UploadInfo(m_currentUploadItem, m_sourceServer, m_destServer));
								m_numItemsUploaded++;
								this.Dispatcher.Invoke(new MethodInvoker(
									delegate
									{
										// The bar counts 100 units per item, so with 3 items, 2
										// done and the third at 40%, it shows 240 of 300.
										copyProgress.Value = m_numItemsUploaded * 100;
									}));
								m_lastUploadedMediaType = m_currentUploadItem.Type;
								UploadNextItem();
							}
						}
						break;
					}
				case MEDIA_SERVER_M_EVENT.ITEM_UPLOAD_PROGRESS:
					{
						// A request ID of -1 means nothing is uploading or the user cancelled, so
						// late progress events are ignored.
						if (server == m_destServer && m_currentUploadRequestID != -1)
						{
							this.Dispatcher.Invoke(new MethodInvoker(
								delegate
								{
									copyProgress.Value = (m_numItemsUploaded * 100) + serverEvent.PercentComplete;
								}));
						}
						break;
					}
			}
		}

		/// <summary>
		/// Cancels the upload in flight, or tells the container walk to stop at its next step, then
		/// ends the run so a partial-copy message is shown.
		/// </summary>
		private void cancelButton_Click(object sender, RoutedEventArgs e)
		{
			if (m_currentUploadRequestID != -1)
			{
				if (m_destServer != null)
				{
					m_destServer.CancelMetadataRequest(m_currentUploadRequestID);
				}
				m_currentUploadRequestID = -1;
			}
			else if (m_containersToLoad != null && m_containersToLoad.Count > 0)
			{
				m_cancelContainerLoad = true;
			}
			this.Dispatcher.Invoke(new MethodInvoker(
				delegate
				{
					UploadFinished();
				}));
		}

		/// <summary>
		/// Returns false when the queue is empty, or when it is at or over the limit and the user
		/// declines. The prompt shows whole megabytes, so 512,345,678 bytes shows as 512.
		/// </summary>
		private bool CheckCopy()
		{
			string programTitle = Themes.ApplicationThemes.ProgramTitle;

			if (m_uploadList != null && m_uploadList.Count > 0)
			{
				if (m_uploadTotalSize >= MaxCopySize)
				{
					if (System.Windows.MessageBox.Show(String.Format(Locale.UIStrings.MaxCopySizeReached, (int)(m_uploadTotalSize / MB_TO_BYTES)), programTitle, MessageBoxButton.YesNo) == MessageBoxResult.No)
					{
						return false;
					}
				}
			}
			else
			{
				System.Windows.MessageBox.Show(String.Format(Locale.UIStrings.NoItemsToCopy), programTitle);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Setup runs on the UI thread before the first upload. The expected count is stored here
		/// so UploadFinished can compare it with the count of completed items.
		/// </summary>
		private void UploadItems()
		{
			this.Dispatcher.Invoke(new MethodInvoker(
				delegate
				{
					m_destServer.SendProgressUpdateEvents = true;
					copyProgress.Maximum = m_uploadList.Count * 100;
					copyProgress.Value = 0;
					m_numItemsToUpload = m_uploadList.Count;
					m_numItemsUploaded = 0;
				}));

			UploadNextItem();
		}

		/// <summary>
		/// Takes the head of the queue, starts its upload and removes it. The completion event then
		/// records m_currentUploadItem and calls back here, until the queue is empty and the run
		/// finishes.
		/// </summary>
		private void UploadNextItem()
		{
			if (m_destServer != null && m_uploadList != null && m_uploadList.Count > 0)
			{
				m_currentUploadItem = m_uploadList[0];
				m_currentUploadRequestID = m_destServer.UploadItem(m_currentUploadItem);
				m_uploadList.RemoveAt(0);
			}
			else
			{
				this.Dispatcher.Invoke(new MethodInvoker(
					delegate
					{
						UploadFinished();
					}));
			}
		}

		private void UploadFinished()
		{
			this.Visibility = System.Windows.Visibility.Collapsed;
			m_currentUploadRequestID = -1;
			string programTitle = Themes.ApplicationThemes.ProgramTitle;
			if (m_numItemsUploaded == m_numItemsToUpload)
			{
				System.Windows.MessageBox.Show(String.Format(Locale.UIStrings.CopySuccessful, m_numItemsUploaded), programTitle);
			}
			else
			{
				System.Windows.MessageBox.Show(String.Format(Locale.UIStrings.PartialCopy, m_numItemsUploaded, m_numItemsToUpload), programTitle);
			}
		}

		private static void UploadItemsStatic(object state)
		{
			CopyToServer c = (CopyToServer)state;
			c.UploadItems();
		}

		/// <summary>
		/// The source list is scanned on the UI thread: containers are queued for loading, each
		/// with a change handler that resumes the walk, and leaf items go straight to the upload
		/// queue.
		/// </summary>
		private void LoadContainers()
		{
			m_containersToLoad = null;
			m_cancelContainerLoad = false;
			this.Dispatcher.Invoke(new MethodInvoker(
				delegate
				{
					m_containersToLoad = new List<PVMediaItemContainerM>();
					foreach (PVMediaItemM item in m_sourceList)
					{
						if (item.IsContainer)
						{
							PVMediaItemContainerM container = item as PVMediaItemContainerM;
							if (container != null)
							{
								m_containersToLoad.Add(container);
								container.AllChildren.CollectionChanged += container_CollectionChanged;
							}
						}
						else
						{
							if (!AddItemToUploadList(item))
							{
								break;
							}
						}
					}
				}));

			if (m_uploadTotalSize < MaxCopySize)
			{
				LoadNextContainer();
			}
			else
			{
				// Maximum copy size already reached: load no containers, go on to the size prompt.
				CancelContainerLoad();
				LoadNextContainer();
			}
		}

		/// <summary>
		/// Skips online items and duplicates. Each queued item's FileSize is added to the running
		/// total, which the size checks use.
		/// </summary>
		private bool AddItemToUploadList(PVMediaItemM item)
		{
			if (!item.IsOnlineItem && !IsDuplicate(item))
			{
				if (m_uploadList == null)
				{
					// m_numItemsToUpload holds the previous run's count here and serves only as
					// the starting capacity.
					m_uploadList = new List<PVMediaItemM>(m_numItemsToUpload);
				}
				m_uploadList.Add(item);
				m_uploadTotalSize += item.FileSize;
			}

			return true;
		}

		/// <summary>
		/// Music matches on artist, album and name; every other type matches on name and folder. An
		/// item is a duplicate if it matches an earlier upload between the same two servers, or an
		/// item already in the queue.
		/// </summary>
		private bool IsDuplicate(PVMediaItemM item)
		{
			bool duplicate = false;
			if (item.Type == MEDIA_ITEM_M_TYPE.MUSIC)
			{
				foreach (UploadInfo info in m_previouslyUploadedList)
				{
					if (info.m_sourceServer == m_sourceServer &&
						info.m_destServer == m_destServer &&
						info.m_item.Type == MEDIA_ITEM_M_TYPE.MUSIC &&
						info.m_item.Artist == item.Artist &&
						info.m_item.Album == item.Album &&
						info.m_item.Name == item.Name)
					{
						duplicate = true;
						break;
					}
				}

				if (m_uploadList != null)
				{
					foreach (PVMediaItemM queuedItem in m_uploadList)
					{
						if (queuedItem.Type == MEDIA_ITEM_M_TYPE.MUSIC &&
							queuedItem.Artist == item.Artist &&
							queuedItem.Album == item.Album &&
							queuedItem.Name == item.Name)
						{
							duplicate = true;
							break;
						}
					}
				}
			}
			else
			{
				foreach (UploadInfo info in m_previouslyUploadedList)
				{
					if (info.m_sourceServer == m_sourceServer &&
						info.m_destServer == m_destServer &&
						info.m_item.Type != MEDIA_ITEM_M_TYPE.MUSIC &&
						info.m_item.Name == item.Name &&
						info.m_item.Folder == item.Folder)
					{
						duplicate = true;
						break;
					}
				}

				if (m_uploadList != null)
				{
					foreach (PVMediaItemM queuedItem in m_uploadList)
					{
						if (queuedItem.Type != MEDIA_ITEM_M_TYPE.MUSIC &&
							queuedItem.Name == item.Name &&
							queuedItem.Folder == item.Folder)
						{
							duplicate = true;
							break;
						}
					}
				}
			}

			return duplicate;
		}

		/// <summary>
		/// The flag stops re-entry, since CollectionChanged can fire while children are being read.
		/// When the head container's child count is unknown (-1), or a child is not loaded yet, the
		/// method returns and the container's change event calls it again later.
		/// </summary>
		private void LoadNextContainer()
		{
			if (m_inLoadNextContainer)
			{
				return;
			}
			m_inLoadNextContainer = true;
			if (m_cancelContainerLoad)
			{
				CancelContainerLoad();
				m_inLoadNextContainer = false;
				return;
			}

			bool done = false;
			if (m_containersToLoad.Count > 0)
			{
				PVMediaItemContainerM container = m_containersToLoad[0];
				if (container.NumChildren != -1)
				{
					for (int i = 0; i < container.NumChildren; i++)
					{
						// load more
						if (!container.AllChildren.ItemLoaded(i))
						{
							PVMediaItemM item = (PVMediaItemM)container.AllChildren[i];
							m_inLoadNextContainer = false;
							return;
						}

					}
					// Once every child is loaded, the container is unhooked and removed from the
					// queue. Its child containers are added to the back, so the walk goes
					// breadth-first, and its leaf items go into the upload queue.
					container.AllChildren.CollectionChanged -= container_CollectionChanged;

					m_containersToLoad.RemoveAt(0);
					foreach (PVMediaItemM item in container.AllChildren)
					{
						if (item is PVMediaItemContainerM)
						{
							PVMediaItemContainerM newContainer = item as PVMediaItemContainerM;
							if (newContainer != null)
							{
								newContainer.AllChildren.CollectionChanged += container_CollectionChanged;
								m_containersToLoad.Add(newContainer);
							}
						}
						else
						{
							if (!AddItemToUploadList(item))
							{
								// Reached maximum copy size
								// Stop now.
								CancelContainerLoad();
								done = true;
								break;
							}
						}
					}

					if (!done)
					{
						// The flag is cleared before recursing so that the next container is
						// processed at once instead of being blocked by the guard.
						m_inLoadNextContainer = false;
						LoadNextContainer();
						return;
					}
				}
			}
			else
			{
				done = true;
			}

			if (done)
			{
				// The size and empty-queue check needs the UI thread for its message boxes. The
				// upload itself then starts on the current thread.
				bool startCopy = true;
				this.Dispatcher.Invoke(new MethodInvoker(
					delegate
					{
						Message = "";
						startCopy = CheckCopy();
					}));
				if (startCopy)
				{
					UploadItems();
				}
				else
				{
					this.Dispatcher.Invoke(new MethodInvoker(
						delegate
						{
							this.Visibility = System.Windows.Visibility.Collapsed;
						}));
				}
			}
			m_inLoadNextContainer = false;
		}

		/// <summary>
		/// Unhooks every pending container before clearing the queue, so that later child loads do
		/// not restart the walk.
		/// </summary>
		private void CancelContainerLoad()
		{
			foreach (PVMediaItemContainerM container in m_containersToLoad)
			{
				container.AllChildren.CollectionChanged -= container_CollectionChanged;
			}
			m_containersToLoad.Clear();
		}

		private static void LoadContainersStatic(object state)
		{
			CopyToServer c = (CopyToServer)state;
			c.LoadContainers();
		}

		private void container_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Only changes to the container at the head of the queue move the walk forward; events
			// from containers queued behind it are ignored until they reach the front.
			if (sender == m_containersToLoad[0].AllChildren)
			{
				LoadNextContainer();
			}
		}

		/// <summary>
		/// Records which server pair an item was copied between, so IsDuplicate can skip it in
		/// later runs.
		/// </summary>
		private struct UploadInfo
		{
			public PVMediaServerM m_sourceServer;
			public PVMediaServerM m_destServer;
			public PVMediaItemM m_item;

			public UploadInfo(PVMediaItemM item, PVMediaServerM sourceServer, PVMediaServerM destServer)
			{
				m_item = item;
				m_sourceServer = sourceServer;
				m_destServer = destServer;
			}
		}

		/// <summary>
		/// -1 means no upload request is active.
		/// </summary>
		int m_currentUploadRequestID = -1;
		List<UploadInfo> m_previouslyUploadedList = new List<UploadInfo>();
		MEDIA_ITEM_M_TYPE m_lastUploadedMediaType = MEDIA_ITEM_M_TYPE.UNKNOWN;
		PVMediaServerM m_sourceServer;
		PVMediaServerM m_destServer;
		int m_numItemsToUpload;
		int m_numItemsUploaded;
		bool m_inLoadNextContainer = false;
		bool m_cancelContainerLoad = false;
		List<PVMediaItemM> m_uploadList;
		List<PVMediaItemContainerM> m_containersToLoad;
		double m_uploadTotalSize = 0;
		PVMediaItemM m_currentUploadItem;
		PVMediaItemListM m_sourceList;
	}
}
