/*
 * Presents one server request's results as a list whose Count is the full result size, even while
 * items are still arriving in batches. Each batch is stored as a (start index, item list) entry,
 * newest first. The indexer searches these entries and returns the shared loading placeholder for
 * any gap; unless GetItem suppresses it, the indexer also asks the server for that one item. A
 * batch starting at index 0 starts a background chain: CheckPeriodicFetch probes every 100th index
 * and then every 20th, and sends one duplicate request for the first probe that is not loaded.
 * OnServerEvent stores that result and continues the chain. The entry list is guarded by a mutex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;

namespace PVControlPointManagedLibrary
{
public class PVLazyLoadedMediaItemListM : PVMediaItemListM
{
  private PVMediaServerM m_server;
  /// <summary>
  /// The server request whose items this list shows; it is passed to GetItemsForRequest and
  /// DuplicateItemRequest.
  /// </summary>
  private int m_serverRequestID;
  /// <summary>
  /// ID of the background duplicate request in flight, or -1 when none is; CheckPeriodicFetch
  /// starts a new one only while this is -1.
  /// </summary>
  private int m_periodicRequestID;
  /// <summary>
  /// True while no background chain should run; only a batch at start index 0 sets it to false.
  /// </summary>
  private bool m_completedLoadingPeriodicItems;
  /// <summary>
  /// Picks the probe step, 100 or 20; it starts true and is set false once a 100-step pass runs
  /// past the end.
  /// </summary>
  private bool m_periodicFetchLarge;
  private int m_totalSize;
  /// <summary>
  /// Cached count of non-placeholder items; -1 means LoadedCount recounts on its next read.
  /// </summary>
  private int m_loadedCount;
  /// <summary>
  /// Set by GetItem so that indexer reads it makes issue no server request.
  /// </summary>
  private bool m_disableFetch;
  /// <summary>
  /// Guards m_resultsList across the indexer, AddResultsToList, OnServerEvent and ClearResults.
  /// </summary>
  private Mutex m_resultsListMutex;
  private readonly List<PVLazyLoadedResultsEntry> m_resultsList;

  private PVLazyLoadedMediaItemListM()
  {
    m_resultsList = new List<PVLazyLoadedResultsEntry>();
  }

  public PVLazyLoadedMediaItemListM
  (PVMediaServerM server, int serverRequestID)
  {
    m_server = server;
    m_serverRequestID = serverRequestID;
    m_periodicRequestID = -1;
    m_totalSize = 0;
    m_completedLoadingPeriodicItems = true;
    m_disableFetch = false;
    m_periodicFetchLarge = true;
    m_loadedCount = -1;
    m_resultsList = new List<PVLazyLoadedResultsEntry>();
    // If creating the mutex throws, the base list is disposed before the exception is rethrown.
    try
    {
      m_resultsListMutex = new Mutex();
    }
    catch
    {
      base.Dispose(true);
      throw;
    }
  }

  void Finalize()
  {
    ClearResults();
  }

  public PVMediaServerM Server {
    get {
      return m_server;
    }
    set {
      m_server = value;
    }
  }

  public int ServerRequestID {
    get {
      return m_serverRequestID;
    }
    set {
      m_serverRequestID = value;
    }
  }

  /// <summary>
  /// Reports the full result size, not the loaded count, so unloaded positions appear as
  /// placeholders.
  /// </summary>
  public override Int32 Count {
    get {
      return m_totalSize;
    }
  }

  public override Int32 TotalSize {
    get {
      return m_totalSize;
    }
    set {
      // Reset is raised only on a real change; setting 50 when the size is already 50 raises
      // nothing.
      if (value != m_totalSize) {
        m_totalSize = value;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(
          NotifyCollectionChangedAction.Reset));
      }
    }
  }

  public int LoadedCount
  {
    get
    {
      // Walks every index through GetItem, so the recount sends no requests; with total 5 and
      // items loaded at 0 and 3, the result is 2.
      if (m_loadedCount == -1)
      {
	m_loadedCount = 0;
	for (Int32 i = 0; i < m_totalSize; ++i)
	{
	  if (GetItem(i) != s_loadingItem)
	  {
	    m_loadedCount += 1;
	  }
	}
      }
      return m_loadedCount;
    }
  }

  public override object this[Int32 index] {
    get {
      // An item stored in the base list wins over any result entry.
      object result = base[index];

      if (result != null)
      {
        return result;
      }

      result = s_loadingItem;

      m_resultsListMutex.WaitOne();

      // Entries are inserted at position 0, so the newest batch covering an index wins; with an
      // entry (start 40, 20 items), index 45 reads itemList[5].
      for (Int32 i = 0; i < m_resultsList.Count; ++i)
      {
        PVLazyLoadedResultsEntry entry = m_resultsList[i];

        if (index >= entry.m_startIndex)
        {
          PVMediaItemListM mediaItemList = entry.m_itemList;

          if (mediaItemList != null &&
              index < mediaItemList.Count + entry.m_startIndex)
          {
            result = entry.m_itemList[index - (Int32)entry.m_startIndex];
            break;
          }
        }
      }

      // The lock is dropped before any server call.
      m_resultsListMutex.ReleaseMutex();

      if (result == s_loadingItem && !m_disableFetch)
      {
	PVMediaServerM server = m_server;

	if (server != null)
	{
	  server.GetItemsForRequest(m_serverRequestID, index, 1);
	}
      }

      return result;
    }
  }

  public override PVMediaItemM GetItem(Int32 index)
  {
    // Wrapping the indexer read with this flag makes GetItem a pure lookup that never fetches.
    m_disableFetch = true;
    PVMediaItemM result = (PVMediaItemM)this[index];
    m_disableFetch = false;
    return result;
  }

  public bool ItemLoaded(Int32 index)
  {
    return GetItem(index) != s_loadingItem;
  }

  /// <summary>
  /// Searches outward from index, checking the lower side first. With index 5 and loaded items only
  /// at 3 and 7, pass 2 checks 4 and 6, and pass 3 finds 3 and returns it, so at equal distance the
  /// lower index wins. Returns null if nothing in 0..m_totalSize-1 is loaded.
  /// </summary>
  public override PVMediaItemM FindClosestLoadedItemToIndex(Int32 index)
  {
    Int32 i;
    Int32 j;
    Int32 k;
    PVMediaItemM result = null;

    if (result == null)
    {
      i = index;
      j = index;
      k = index;

      do
      {
	if (i >= 0 && GetItem(i) != s_loadingItem)
	{
	  result = GetItem(i);
	  break;
	}
	if (j < m_totalSize && GetItem(j) != s_loadingItem)
	{
	  result = GetItem(j);
	}

	k -= 1;
	j += 1;
	i = k;
      } while (result == null && (k >= 0 || j < m_totalSize));
    }

    return result;
  }

  /// <summary>
  /// Cancels the background fetch, and stops listening for its result, only when a server is
  /// present. With no server, m_periodicRequestID stays set and CheckPeriodicFetch will not start a
  /// new fetch.
  /// </summary>
  public void ClearResults()
  {
    Int32 taskID;

    taskID = m_periodicRequestID;
    
    if (taskID != -1)
    {
      PVMediaServerM server = m_server;

      if (server != null)
      {
	server.CancelMediaRequest(taskID);
	server.MediaServerEvent -= OnServerEvent;
	m_periodicRequestID = -1;
	m_completedLoadingPeriodicItems = true;
      }
    }

    // The field is set directly rather than through TotalSize, so clearing raises no Reset event.
    m_resultsListMutex.WaitOne();
    m_resultsList.Clear();
    m_totalSize = 0;
    m_loadedCount = -1;
    m_resultsListMutex.ReleaseMutex();
    base.Clear();
  }

  public override void Clear()
  {
    ClearResults();
  }

  /// <summary>
  /// Records a batch covering startIndex..startIndex+Count-1 and raises one Replace event per item.
  /// The old values are read under the lock before the insert, while GetItem still returns what was
  /// there before; this nested lock works because a Mutex can be re-acquired by the thread that
  /// owns it.
  /// </summary>
  public void AddResultsToList(PVMediaItemListM itemList, UInt32 startIndex)
  {
    Int32 i;
    ArrayList oldItemArray = new ArrayList(itemList.Count);

    m_resultsListMutex.WaitOne();

    for (i = 0; i < itemList.Count; ++i)
    {
      oldItemArray.Add(GetItem(i + (Int32)startIndex));
    }

    // Inserted at the front so the indexer finds this batch before older overlapping ones.
    m_resultsList.Insert
    (0, new PVLazyLoadedResultsEntry(startIndex, itemList));

    m_resultsListMutex.ReleaseMutex();
    m_loadedCount = -1;

    for (i = 0; i < itemList.Count; ++i)
    {
      OnCollectionChanged(new NotifyCollectionChangedEventArgs(
	NotifyCollectionChangedAction.Replace, itemList[i],
	oldItemArray[i], (Int32)startIndex + i));
    }

    // A first-page batch starts the background chain, so the first probe is index 100.
    if (startIndex == 0)
    {
      m_completedLoadingPeriodicItems = false;

      CheckPeriodicFetch(0);
    }
  }

  /// <summary>
  /// Requests numItems items of this list's request from startIndex; it does nothing when there is
  /// no server.
  /// </summary>
  private void UpdateItems(Int32 startIndex, Int32 numItems)
  {
    PVMediaServerM server = m_server;

    if (server != null)
    {
      server.GetItemsForRequest(m_serverRequestID, startIndex, numItems);
    }
  }

  /// <summary>
  /// Advances from lastItemRetrieved by the current step until it finds an unloaded index. For
  /// example, with total 250 and 0..149 loaded, the probe at 100 is loaded and the probe at 200 is
  /// requested. When the next probe passes the end, the step switches to 20 and probing restarts
  /// from 0. Once a 20-step pass ends, the chain is marked complete.
  /// </summary>
  private void CheckPeriodicFetch(Int32 lastItemRetrieved)
  {
    if (m_periodicRequestID == -1)
    {
      Int32 itemIndexToGet;
      Int32 taskID;

      do
      {
	if (m_completedLoadingPeriodicItems)
	{
	  return;
	}

	Int32 increment = m_periodicFetchLarge ? 100 : 20;

	itemIndexToGet = lastItemRetrieved + increment;

	if (itemIndexToGet < m_totalSize)
	{
	  if (GetItem(itemIndexToGet) != s_loadingItem)
	  {
	    lastItemRetrieved = itemIndexToGet;
	    continue;
	  }

	  break;
	}
	else if (m_periodicFetchLarge)
	{
	  m_periodicFetchLarge = false;
	  lastItemRetrieved = 0;
	  continue;
	}
	else
	{
	  m_completedLoadingPeriodicItems = true;
	  return;
	}
      } while (m_periodicRequestID == -1);

      // With no server or no request ID the chain stops without being marked complete.
      if (m_server == null || m_serverRequestID == -1)
      {
	return;
      }

      // The handler is attached only while a background request is outstanding; OnServerEvent
      // detaches it.
      m_server.MediaServerEvent += OnServerEvent;
      taskID = m_server.DuplicateItemRequest(
	m_serverRequestID, itemIndexToGet, 1, true);
      m_periodicRequestID = taskID;
      m_server.SetRequestPriority(taskID, 10);
    }
  }

  /// <summary>
  /// Handles only MEDIA_RESULT_AVAILABLE events for the current background request. It stores the
  /// result as a new front entry, raising no change events, then cancels the request. It clears the
  /// ID before calling CheckPeriodicFetch, because that method starts a request only when the ID is
  /// -1; the next probe starts from the result's start index.
  /// </summary>
  void OnServerEvent(PVMediaServerM server, PVMediaServerEventM serverEvent)
  {
    if (serverEvent.EventType != MEDIA_SERVER_M_EVENT.MEDIA_RESULT_AVAILABLE)
    {
      return;
    }

    PVMediaServerResultM mediaResult =
      serverEvent.GetMediaResultForEvent();

    if (mediaResult == null ||
	mediaResult.RequestID != m_periodicRequestID)
    {
      return;
    }

    PVMediaItemListM itemList = server.GetItemsForRequest
      (mediaResult.RequestID, mediaResult.StartIndex,
       mediaResult.NumItems);

    m_resultsListMutex.WaitOne();

    m_resultsList.Insert
      (0, new PVLazyLoadedResultsEntry((UInt32)mediaResult.StartIndex,
       itemList));

    m_resultsListMutex.ReleaseMutex();
    m_loadedCount = -1;

    server.CancelMediaRequest(m_periodicRequestID);
    m_periodicRequestID = -1;
    m_server.MediaServerEvent -= OnServerEvent;

    CheckPeriodicFetch(mediaResult.StartIndex);
  }
  /// <summary>
  /// On explicit disposal, ClearResults cancels the background request and detaches the handler
  /// first; the finally block still disposes the base if clearing throws.
  /// </summary>
  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      try {
	ClearResults();
      }
      finally {
	base.Dispose(true);
      }
    }
    else
    {
      base.Dispose(false);
    }
  }

  /// <summary>
  /// The placeholder that every loaded check compares against by reference.
  /// </summary>
  private static PVMediaItemM s_loadingItem = PVMediaServerM.LoadingItem;
}
}
