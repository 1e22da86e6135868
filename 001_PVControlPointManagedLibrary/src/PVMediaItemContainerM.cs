using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
using System.Security;
using System.Threading;
using System.Collections.Generic;

namespace PVControlPointManagedLibrary
{
   public partial class PVMediaItemContainerM : PVMediaItemM
   {
      // a list of all the containerM's that are alive, so that if their server disappears,
      // they can remove their handlers
      static private readonly System.Collections.Generic.List<WeakReference> s_allContainers = new System.Collections.Generic.List<WeakReference>();
      /// <summary>
      /// The mutex guards the list, which is changed both from server events and from Dispose;
      /// the flag is not used by any code in this class.
      /// </summary>
      static private Mutex s_listOfContainersMutex = new Mutex();
      static private bool s_listOfContainersCriticalSectionInitialized = false;

      protected PVMediaServerM m_server;

      protected PVLazyLoadedMediaItemListM m_allChildrenList;
      protected PVLazyLoadedMediaItemListM m_containerChildrenList;
      protected PVLazyLoadedMediaItemListM m_nonContainerChildrenList;

      private bool m_loadedAll;
      private bool m_loadedNonContainers;
      private bool m_loadedContainers;

      private int m_eventHandlerCount;

      public unsafe static PVMediaItemContainerM GetContainer(PVMediaItemContainer* pContainer)
      {
         PVMediaItemContainerM pContainerM;
         if (((PVMediaItem*)pContainer)->GetType() == PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_ITEM_TYPE_PLAYLIST)
            pContainerM = new PVMediaItemPlaylistM((PVMediaItemPlaylist*) pContainer);
         else
            pContainerM = new PVMediaItemContainerM(pContainer);
         // Each call adds a fresh wrapper, so one native container can have several wrappers here
         // at once; each wrapper removes only its own entry.
         s_listOfContainersMutex.WaitOne();
         s_allContainers.Add(new WeakReference(pContainerM));
         s_listOfContainersMutex.ReleaseMutex();
         return pContainerM;
      }

      /// <summary>
      /// Drops every event subscription at once by forcing the count to zero before unsubscribing,
      /// whatever the count was.
      /// </summary>
      private unsafe void RemoveFromListOfMediaContainers()
      {
         m_eventHandlerCount = 0;
         UnsubscribeToServerEvents();

         // get rid of our reference to the server.
         if (null != m_server)
            m_server = null;

         // Removes this wrapper's own entry, and the entries of wrappers already collected, so
         // the list holds only live containers.
         s_listOfContainersMutex.WaitOne();
         for (int i = s_allContainers.Count - 1; i >= 0; i--)
         {
            WeakReference weakref = s_allContainers[i];
            if (null == weakref || !weakref.IsAlive || ReferenceEquals(weakref.Target, this))
               s_allContainers.RemoveAt(i);
         }
         s_listOfContainersMutex.ReleaseMutex();
      }

      private void CleanupStatic()
      {
         RemoveFromListOfMediaContainers();
      }

      #region Folder Specific accessors

      virtual public unsafe int NumChildren
      {
         get
         {
            if (null != m_pItem)
            {
               if (!m_loadedAll)
               {
                  // The flag is set before the native call, so only the first read can start a
                  // subscription; later reads return the native count, which may still be -1.
                  m_loadedAll = true;
                  // A result of -1 means the count is not known yet and a load has started, so we
                  // listen for the server's result; while it is pending this getter returns 0.
                  if (((PVMediaItemContainer*)m_pItem)->gu(true) == -1)
                     SubscribeToServerEvents();
                  else
                     return ((PVMediaItemContainer*)m_pItem)->gu(true);
               }
               else 
                  return ((PVMediaItemContainer*)m_pItem)->gu(true);
            }
            return 0;
         }
      }

      virtual public unsafe PVLazyLoadedMediaItemListM AllChildren
      {
         get
         {
            // Same lazy rule as NumChildren: the first access starts the load and subscribes if
            // the count is still unknown, and the list fills in later from OnServerEvent.
            if (!m_loadedAll && null != m_pItem)
            {
               m_loadedAll = true;
               if (((PVMediaItemContainer*)m_pItem)->gu(true) == -1)
                  SubscribeToServerEvents();
            }
            return m_allChildrenList;
         }
      }

      virtual public unsafe int NumContainerChildren
      {
         get
         {
            // Passing true lets the native side start a load, so this can return -1 while the
            // count is unknown, unlike NumNonContainerChildrenNoLoad.
            return null != m_pItem ? ((PVMediaItemContainer*)m_pItem)->gw(true) : 0;
         }
      }

      virtual public unsafe PVLazyLoadedMediaItemListM ContainerChildren
      {
         get
         {
            if (!m_loadedContainers && null != m_pItem)
            {
               m_loadedContainers = true;
               if (((PVMediaItemContainer*)m_pItem)->gw(true) == -1)
                  SubscribeToServerEvents();
            }
            return m_containerChildrenList;
         }
      }

      public unsafe PVMediaItemContainerM FindChildContainer(string name)
      {
         if (null == name)
            return null;
          
         PVMediaItemContainerM foundContainerM = null;
         
         if (null != m_pItem)
         {
            int numContainers = NumContainerChildren;
            bool foundMatch = false;
         
            // Matches the whole name: the first child whose name equals the given name wins.
            for (int i = 0; i < numContainers && !foundMatch; i++)
            {
               // Each native child fetched here is released with Release() once it has been checked,
               // whether or not it matched.
               PVMediaItemContainer* pContainer = ((PVMediaItemContainer*)m_pItem)->gx(i, true);
               if (null != pContainer)
               {
                  string containerName = PVMediaItemM.ConvertUTF8ToUnicodeString(((PVMediaItem*)pContainer)->GetName());
                  if (null != containerName && name == containerName)
                  {
                     foundContainerM = PVMediaItemContainerM.GetContainer(pContainer);
                     foundMatch = true;
                  }
                  ((PVMediaItem*)pContainer)->Release();
               }
            }
         }
         
         return foundContainerM;
      }

      #endregion

      #region Non-Container Properties
      
      public unsafe int NumNonContainerChildren
      {
         get
         {
            return null != m_pItem ? ((PVMediaItemContainer*)m_pItem)->gy(true) : 0;
         }
      }

      public unsafe int NumNonContainerChildrenNoLoad
      {
         get
         {
            // Passing false asks for the count without starting a load on the server.
            return null != m_pItem ? ((PVMediaItemContainer*)m_pItem)->gy(false) : 0;
         }
      }

      virtual public unsafe PVLazyLoadedMediaItemListM NonContainerChildren
      {
         get
         {
            if (!m_loadedNonContainers && null != m_pItem)
            {
               m_loadedNonContainers = true;
               if (((PVMediaItemContainer*)m_pItem)->gy(true) == -1)
                  SubscribeToServerEvents();
            }
            return m_nonContainerChildrenList;
         }
      }
      #endregion

      virtual public PVMediaServerM ParentServer
      {
         set
         {
            m_server = value;
         }
         get
         {
            return m_server;
         }
      }

      public unsafe string GetNonContainerChildrenSortCriteria()
      {
         if (null == m_pItem)
            return null;

         sbyte* pNewSortCriteria = ((PVMediaItemContainer*)m_pItem)->ha();

         if (null == pNewSortCriteria)
            return null;

         return PVMediaItemM.ConvertUTF8ToUnicodeString(pNewSortCriteria);
      }

      [return:MarshalAs(UnmanagedType.U1)]

      public unsafe bool SetNonContainerChildrenSortCriteria(string strSortCriteria)
      {
         bool returnVal = false;
         
         // clear out our old results in preparation for the new sort
         m_nonContainerChildrenList.ClearResults();
         m_loadedNonContainers = false;
         
         if (null != m_pItem)
         {
            // Subscribes before sending the criteria so that a result which arrives right away is
            // not missed.
            SubscribeToServerEvents();
            
            unsafe
            {
               if (null == strSortCriteria)
                  returnVal = ((PVMediaItemContainer*)m_pItem)->hb(null);
               else
               {
                  // The string is copied to ANSI unmanaged memory and freed as soon as the native
                  // call returns, so the native side must not hold on to the pointer.
                  sbyte* pSortCriteria = (sbyte *)Marshal.StringToHGlobalAnsi(strSortCriteria);
                  returnVal = ((PVMediaItemContainer*)m_pItem)->hb(pSortCriteria);
                  Marshal.FreeHGlobal((IntPtr)pSortCriteria);
               }
            }
         }
         return returnVal;
      }

      [SpecialName]
      [return:MarshalAs(UnmanagedType.U1)]
      public static unsafe bool op_Equality(PVMediaItemContainerM a, PVMediaItemContainerM b)
      {
         // Two wrappers are equal when they share a native item. Two null references are equal,
         // and two wrappers whose native items are both null are not equal.
         if (null == a)
         {
            if (null == b)
               return true;
         }
         else
         {
            if (null != b && null != a.m_pItem && a.m_pItem == b.m_pItem)
               return true;
         }
         return false;
      }

      [return:MarshalAs(UnmanagedType.U1)]
      public unsafe bool InvalidateData()
      {
         bool success = true;
         if (null != m_pItem)
            success = ((PVMediaItemContainer*)m_pItem)->hc();

         // The lists are cleared even if the native invalidation fails; resetting the flags makes
         // the next accessor start a fresh load.
         m_allChildrenList.Clear();
         m_containerChildrenList.Clear();
         m_nonContainerChildrenList.Clear();

         m_loadedAll = false;
         m_loadedContainers = false;
         m_loadedNonContainers = false;

         return success;
      }

      protected PVMediaItemContainerM()
      {
         m_server = null;
         
         bool listsCreated = false;
         
         try
         {
            // m_server is still null here, so the lists are built without a server; -1 is passed
            // as the starting size.
            m_allChildrenList = new PVLazyLoadedMediaItemListM(m_server, -1);
            m_containerChildrenList = new PVLazyLoadedMediaItemListM(m_server, -1);
            m_nonContainerChildrenList = new PVLazyLoadedMediaItemListM(m_server, -1);
      
            listsCreated = true;
         }
         finally
         {
            // This runs only if building a list threw, so the base object is released rather than
            // left half made.
            if (!listsCreated)
               base.Dispose(true);
         }
      }

      /// <summary>
      /// Wraps a native container: the parent server is the one in the control point's list that
      /// holds the container, and the lists start with the children the native side already has.
      /// </summary>
      public unsafe PVMediaItemContainerM(PVMediaItemContainer* pContainer) : base((PVMediaItem*)pContainer)
      {
         PVMediaServer* pServer = ((PVMediaItem*)pContainer)->GetServer();
         if (null != pServer)
         {
            m_server = PVControlPointM.GetInstance().GetServerList().FindServer(pServer);
            NativeMethods.PVMediaServer_release(pServer);
         }
         m_allChildrenList = new PVLazyLoadedMediaItemListM(m_server, -1);
         m_containerChildrenList = new PVLazyLoadedMediaItemListM(m_server, -1);
         m_nonContainerChildrenList = new PVLazyLoadedMediaItemListM(m_server, -1);
         InitializeListsWithExistingData();
      }

      virtual protected unsafe void OnServerEvent(PVMediaServerM server, PVMediaServerEventM serverEvent)
      {   
         if (serverEvent.EventType == MEDIA_SERVER_M_EVENT.CONTAINER_RESULT_AVAILABLE)
         {
            PVContainerServerResultM containerResult = serverEvent.GetContainerResultForEvent();
            // Every container wrapper receives every server event, so results meant for other
            // containers are skipped by comparing the native items.
            if (null != containerResult && op_Equality(containerResult.Container, this))
            {
               int i;
               switch(containerResult.ChildType)
               {
               case MEDIA_SERVER_CHILD_TYPE.ALL:
                  {
                     PVMediaItemListM results = new PVMediaItemListM();
                     // Each result covers children StartIndex to StartIndex + NumItems - 1; for
                     // example StartIndex 20 with NumItems 10 fetches children 20 to 29 without
                     // starting another load.
                     for (i = 0; i < containerResult.NumItems; i++)
                        results.Add(GetChild(containerResult.StartIndex + i, false));
                     
                     m_allChildrenList.ServerRequestID = containerResult.RequestID;
                     m_allChildrenList.TotalSize = ((PVMediaItemContainer*)m_pItem)->gu(true);
                     m_allChildrenList.AddResultsToList(results, (uint)(containerResult.StartIndex));
                     // Events stop once every child is loaded; each completed list calls
                     // unsubscribe once, which lowers the shared handler count.
                     if (m_allChildrenList.TotalSize == m_allChildrenList.LoadedCount)
                        UnsubscribeToServerEvents();
                  }
                  break;
               case MEDIA_SERVER_CHILD_TYPE.CONTAINER:
                  {
                     PVMediaItemListM results = new PVMediaItemListM();
                     for (i = 0; i < containerResult.NumItems; i++)
                        results.Add(GetContainerChild(containerResult.StartIndex + i, false));

                     m_containerChildrenList.ServerRequestID = containerResult.RequestID;
                     m_containerChildrenList.TotalSize = ((PVMediaItemContainer*)m_pItem)->gw(true);
                     m_containerChildrenList.AddResultsToList(results, (uint)(containerResult.StartIndex));
                     if (m_containerChildrenList.TotalSize == m_containerChildrenList.LoadedCount)
                        UnsubscribeToServerEvents();
                  }
                  break;
               case MEDIA_SERVER_CHILD_TYPE.NON_CONTAINER:
                  {
                     PVMediaItemListM results = new PVMediaItemListM();
                     for (i = 0; i < containerResult.NumItems; i++)
                        results.Add(GetNonContainerChild(containerResult.StartIndex + i, false));

                     m_nonContainerChildrenList.ServerRequestID = containerResult.RequestID;
                     m_nonContainerChildrenList.TotalSize = ((PVMediaItemContainer*)m_pItem)->gy(true);
                     m_nonContainerChildrenList.AddResultsToList(results, (uint)(containerResult.StartIndex));
                     if (m_nonContainerChildrenList.TotalSize == m_nonContainerChildrenList.LoadedCount)
                        UnsubscribeToServerEvents();
                  }
                  break;
               }
            }
         }
      }

      virtual protected unsafe PVMediaItemM
      GetChild(int index, [MarshalAs(UnmanagedType.U1)] bool triggerReload)
      {
         PVMediaItemM pReturnedItem = null;
         
         PVMediaItemContainer *pItem = (PVMediaItemContainer*) m_pItem;
         
         if (null != pItem)
         {
            PVMediaItem *pChild = ((PVMediaItemContainer*) m_pItem)->gv(index, triggerReload);
            if (null != pChild)
            {
               pReturnedItem = PVMediaItemM.CreateItem(pChild);
               // CreateItem is called before the native child is released with Release(), and the
               // returned wrapper is used after that release.
               pChild->Release();
            }
         }

         return pReturnedItem;
      }

      virtual protected unsafe PVMediaItemContainerM
      GetContainerChild(int index, [MarshalAs(UnmanagedType.U1)] bool triggerReload)
      {
         PVMediaItemContainerM pReturnedItem = null;
         
         PVMediaItemContainer *pItem = (PVMediaItemContainer*) m_pItem;
         
         if (null != pItem)
         {
            PVMediaItemContainer* pChild = ((PVMediaItemContainer*) m_pItem)->gx(index, triggerReload);
            if (null != pChild)
            {
               // GetContainer also adds the new wrapper to the static list of live containers.
               pReturnedItem = PVMediaItemContainerM.GetContainer(pChild);
               ((PVMediaItem*)pChild)->Release();
            }
         }

         return pReturnedItem;
      }

      virtual protected unsafe PVMediaItemM 
      GetNonContainerChild(int index, [MarshalAs(UnmanagedType.U1)] bool triggerReload)
      {
         PVMediaItemM pReturnedItem = null;
         
         PVMediaItemContainer *pItem = (PVMediaItemContainer*) m_pItem;
         
         if (null != pItem)
         {
            PVMediaItem *pChild = ((PVMediaItemContainer*) m_pItem)->gz(index, triggerReload);
            if (null != pChild)
            {
               pReturnedItem = PVMediaItemM.CreateItem(pChild);
               pChild->Release();
            }
         }

         return pReturnedItem;
      }

      private void SubscribeToServerEvents()
      {
         // Only the first subscription attaches the handler; later calls only count, so one
         // handler serves all three lists. With no server set the count still goes up.
         if (m_eventHandlerCount == 0 && m_server != null)
            m_server.MediaServerEvent += OnServerEvent;
         m_eventHandlerCount++;
      }
      private void UnsubscribeToServerEvents()
      {
         // The count can fall below zero, and the handler is removed whenever it is zero or less.
         if (--m_eventHandlerCount <= 0 && null != m_server)
            m_server.MediaServerEvent -= OnServerEvent;
      }


      private unsafe void InitializeListsWithExistingData()
      {
         if (null != m_pItem)
         {
            PVMediaItemContainer *pParent = (PVMediaItemContainer*) m_pItem;
            // initialize all list types
            int numChildren = pParent->gu(false);
            // Only children already held natively are read, using false throughout. Runs of loaded
            // children are added as blocks at their start index; a null child ends a run. For
            // example children 0-2 loaded, 3 missing, 4-5 loaded give blocks at 0 and at 4.
            if (numChildren > 0)
            {
               PVMediaItemListM loadedResults = null;
               int loadedResultsStart = -1;
               
               m_allChildrenList.TotalSize = numChildren;
               for (int i = 0; i < numChildren; i++)
               {
                  PVMediaItemM pTempChild = GetChild(i, false);

                  // add the child on to the list of children
                  if (null != pTempChild)
                  {
                     if (null == loadedResults)
                     {
                        loadedResults = new PVMediaItemListM();
                        loadedResultsStart = i;
                     }
                     loadedResults.Add(pTempChild);
                  }
                  else if (null != loadedResults)
                  {
                     // if we have stored results, but the current item is empty (null)
                     // then this is the end of a run of good results
                     // so add our list on to the main cache list
                     m_allChildrenList.AddResultsToList(loadedResults, (uint) loadedResultsStart); 
                     
                     // and make a new list for the next set of results
                     loadedResults = null;
                     loadedResultsStart = -1;
                  }
               }
               
               // On the last iteration through the loop, we saved off the last run of results in loadedResults
               // Make sure we merge this in with our list
               if (null != loadedResults)
                  m_allChildrenList.AddResultsToList(loadedResults, (uint) loadedResultsStart);
            }
            
            int numContainers = pParent->gw(false);
            if (numContainers > 0)
            {
               PVMediaItemListM loadedResults = null;
               int loadedResultsStart = -1;
               
               m_containerChildrenList.TotalSize = numContainers;
               for (int i = 0; i < numContainers; i++)
               {
                  PVMediaItemContainerM pTempChild = GetContainerChild(i, false);

                  // add the child on to the list of child containers
                  if (null != pTempChild)
                  {
                     if (null == loadedResults)
                     {
                        loadedResults = new PVMediaItemListM();
                        loadedResultsStart = i;
                     }
                     loadedResults.Add(pTempChild);
                  }
                  else if (null != loadedResults)
                  {
                     // if we have stored results, but the current item is empty (null)
                     // then this is the end of a run of good results
                     // so add our list on to the main cache list
                     m_containerChildrenList.AddResultsToList(loadedResults, (uint) loadedResultsStart); 
                     
                     // and make a new list for the next set of results
                     loadedResults = null;
                     loadedResultsStart = -1;
                  }
               }
               
               // On the last iteration through the loop, we saved off the last run of results in loadedResults
               // Make sure we merge this in with our list
               if (null != loadedResults)
                  m_containerChildrenList.AddResultsToList(loadedResults, (uint) loadedResultsStart);
            }
            
            int numNonContainers = pParent->gy(false);
            if (numNonContainers > 0)
            {
               PVMediaItemListM loadedResults = null;
               int loadedResultsStart = -1;
               
               m_nonContainerChildrenList.TotalSize = numNonContainers;
               for (int i = 0; i < numNonContainers; i++)
               {
                  PVMediaItemM pTempChild = GetNonContainerChild(i, false);
                  
                  // add the child on to the list of non containers
                  if (null != pTempChild)
                  {
                     if (null == loadedResults)
                     {
                        loadedResults = new PVMediaItemListM();
                        loadedResultsStart = i;
                     }
                     loadedResults.Add(pTempChild);
                  }
                  else if (null != loadedResults)
                  {
                     // if we have stored results, but the current item is empty (null)
                     // then this is the end of a run of good results
                     // so add our list on to the main cache list
                     m_nonContainerChildrenList.AddResultsToList(loadedResults, (uint) loadedResultsStart); 
                     
                     // and make a new list for the next set of results
                     loadedResults = null;
                     loadedResultsStart = -1;
                  }
               }
               
               // On the last iteration through the loop, we saved off the last run of results in loadedResults
               // Make sure we merge this in with our list
               if (null != loadedResults)
                  m_nonContainerChildrenList.AddResultsToList(loadedResults, (uint) loadedResultsStart);
            }
         }
      }     

      [HandleProcessCorruptedStateExceptions]
      protected override void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
      {
         if (disposing)
         {
            try 
            {
               // CleanupStatic and RemoveFromListOfMediaContainers do the same thing, so both
               // branches unregister the wrapper before the base class releases the native item.
               CleanupStatic();
            }
            finally
            {
               base.Dispose(disposing);
            }
         }
         else
         {
            try 
            {
               RemoveFromListOfMediaContainers();
            }
            finally
            {
               base.Dispose(disposing);
            }
         }
      }
   }
}
