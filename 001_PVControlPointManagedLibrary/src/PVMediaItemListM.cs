using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections.Specialized;
using System.Threading;
using System.Windows.Threading;

namespace PVControlPointManagedLibrary
{
    /// <summary>
    /// Class that describes a list of PVMediaItemM's
    /// </summary>
    public unsafe class PVMediaItemListM : IList, INotifyCollectionChanged, IDisposable
    {
        /// <summary>
        /// Holds the managed wrappers. Count, the indexer and the edits all work on this list.
        /// </summary>
        protected readonly List<PVMediaItemM> m_itemList = new List<PVMediaItemM>();
        /// <summary>
        /// Each handler is stored with the Dispatcher of the thread that subscribed, so change
        /// events can be sent back to that thread.
        /// </summary>
        private readonly Dictionary<NotifyCollectionChangedEventHandler, Dispatcher> m_collectionChangedHandlers = new Dictionary<NotifyCollectionChangedEventHandler, Dispatcher>();

        #region IDisposable Constructors
        unsafe void NativeDestruct()
        {    
        }

        public PVMediaItemListM()
        {

        }
        
        /// <summary>
        /// Wraps each native item and then calls Release on it. This assumes GetItem handed back a
        /// reference that this code owns; the wrapper has already taken its own reference with
        /// AddRef.
        /// </summary>
        public PVMediaItemListM(PVMediaItemList* pList)
        {
            if (pList != null)
            {
                int numItems = pList->Count();
                for (int i = 0; i < numItems; i++)
                {
                    PVMediaItem *pItem = pList->GetItem(i);
                    m_itemList.Add(PVMediaItemM.CreateItem(pItem));

                    // Deref this item
                    pItem->Release();
                }
            }
        }

        #endregion

        /// <summary>
        /// Builds a new native list on every read, so the caller owns the returned list. The items
        /// are added by their raw pointers.
        /// </summary>
        public PVMediaItemList *NativeList
        {
            get
            {
                PVMediaItemList *pRetList = PVMediaItemList.MallocClone(PVMediaItem.MEDIA_ITEM_TYPE.MEDIA_LIST);
                
                for (int i = 0; i < m_itemList.Count; i++)
                    pRetList->Add(m_itemList[i].NativeItem);

                return pRetList;
            }
        }

        #region IList Members

        // Declare Total Size of the list - may be different from Count
        public virtual int TotalSize
        {
            get { return m_itemList.Count; }
            set { }
        }

        public virtual int Count
        {
            get { return m_itemList.Count; }
        }

        public virtual bool IsFixedSize
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return false; }
        }

        /// <summary>
        /// An index out of range returns null instead of throwing. Setting an item is not
        /// supported.
        /// </summary>
        public virtual object this[int index]
        {
            get
            {
                PVMediaItemM item = null;
                if (index >= 0 && index < m_itemList.Count)
                    item = m_itemList[index];
                return item;
            }
            set 
            { 
                throw new NotSupportedException(); 
            }
        }


        public virtual PVMediaItemM GetItem(int index)
        {
            PVMediaItemM retItem = null;
            if (index >= 0 && index < m_itemList.Count)
                retItem = m_itemList[index];
            return retItem;
        }

        /// <summary>
        /// In this class the item must already be loaded, so this is the same as GetItem.
        /// </summary>
        virtual public PVMediaItemM FindClosestLoadedItemToIndex(int index)
        {
            return GetItem(index);
        }

        #endregion

        #region ICollection Members

        public virtual object SyncRoot
        {
            get { return this; }
        }

        public virtual bool IsSynchronized
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return false; }
        }

        public virtual bool IsReadOnly
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return false; }
        }

        #endregion

        #region IEnumerable Members

        public virtual IEnumerator
        GetEnumerator()
        {
            return new enumerator(this);
        }

        /// <summary>
        /// Walks the list by index and reads Count on every step, so items added during the walk
        /// are also visited. Reset does not move back to the start.
        /// </summary>
        public class enumerator : IEnumerator, IDisposable
        {
            public PVMediaItemListM m_list;
            public int m_currentIndex;

            public enumerator(PVMediaItemListM list)
            {
                m_list = list;
                m_currentIndex = -1;
            }

            #region IEnumerator Members

            [return: MarshalAs(UnmanagedType.U1)]
            public virtual bool
            MoveNext()
            {
                var oldIndex = m_currentIndex;
                if (oldIndex < (m_list.Count - 1))
                {
                    m_currentIndex = (oldIndex + 1);
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public virtual Object
            Current
            {
                get { return m_list[m_currentIndex]; }
            }

            public virtual void
            Reset()
            {

            }

            #endregion

            protected virtual
            void
            Dispose([MarshalAs(UnmanagedType.U1)] bool isExplicitCall)
            {
            }

            #region IDisposable Members

            public void
            Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            #endregion
        };

        #endregion

        /// <summary>
        /// Check to see whether this list is in an editable state. (i.e. whether this ist can be editted).
        /// If this list is not complete, the list will be filled if possible
        /// </summary>
        /// <returns> True if list can be edited </returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CanEditList()
        {
            return FillItemList();
        }

        #region IList manipulators

        /// <summary>
        /// Adds a PVMediaItemM to the end of the current list
        /// </summary>
        /// <param name="item"></param>
        /// <returns> index where item was added or -1 if failed </returns>
        public virtual int Add(object item)
        {
            // Every edit calls FillItemList first. If the list cannot be filled, the edit is
            // refused and Add returns -1.
            if (FillItemList())
            {
                m_itemList.Add((PVMediaItemM)item);

                // Let caller know list was modified
                raise_CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, item, m_itemList.Count - 1));
                TotalSize = m_itemList.Count;
                return m_itemList.Count - 1;
            }
            else
                return -1;
        }

        /// <summary>
        /// Adds a PVMediaItemListM to the end of the current list
        /// </summary>
        /// <param name="items"></param>
        /// <returns> index in 'this' list where items were added or -1 if failed </returns>
        public virtual int AddItems(PVMediaItemListM items)
        {
            if (FillItemList())
            {
                // Each item goes through Add, so one Add event is raised per item rather than one
                // batch event.
                for (int c = 0; c < items.Count; c++)
                    Add(items[c]);
                TotalSize = m_itemList.Count;

                return (m_itemList.Count - 1);
            }
            else
                return -1;
        }

        /// <summary>
        /// Empties this list
        /// </summary>
        public virtual void Clear()
        {
            m_itemList.Clear();
            // Reset is the only change event that tells bindings to reload the whole list after a
            // clear.
            raise_CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
            TotalSize = m_itemList.Count;
        }


        /// <summary>
        /// Looks in this List for a PVMediaItemM
        /// </summary>
        /// <param name="item"></param>
        /// <returns>true if found, false otherwise</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Contains(object item)
        {
            return (m_itemList.IndexOf((PVMediaItemM)item) != -1);
        }

        public virtual void CopyTo(System.Array ar, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Looks in this List for the given PVMediaItemM
        /// </summary>
        /// <param name="item"></param>
        /// <returns>Index of the given element or -1 if not found</returns>
        public virtual int IndexOf(object item)
        {
            return m_itemList.IndexOf((PVMediaItemM)item);
        }

        /// <summary>
        /// Inserts an element into the current index.
        /// If the list can not be filled that far, insert will do nothing
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        public virtual void Insert(int index, object item)
        {
            if (FillItemList())
            {
                // An index outside the current range appends to the end instead of throwing. An
                // index equal to Count also appends.
                if (index >= 0 && index < m_itemList.Count)
                {
                    m_itemList.Insert(index, (PVMediaItemM)item);
                    raise_CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, item, index));
                }
                else
                {
                    Add(item);
                }
                TotalSize = m_itemList.Count;
            }
        }

        /// <summary>
        /// Inserts a list into our list at given index.
        /// If the list can not be filled that far,  will do nothing
        /// </summary>
        /// <param name="index"></param>        
        /// <param name="items"></param>
        public virtual void InsertItems(int index, PVMediaItemListM items)
        {
            if (FillItemList())
            {
                // An index outside the list appends, as in Insert; taking Count for it keeps the
                // reverse inserts below in the given order.
                if (index < 0 || index > m_itemList.Count)
                    index = m_itemList.Count;
                //No dedicated Insert com API - inserting them as individual elements
                for (int c = items.Count - 1; c >= 0; c--)
                    Insert(index, items[c]);

                TotalSize = m_itemList.Count;
            }
        }


        /// <summary>
        /// Removes an element from this list that matches the given parameter
        /// </summary>
        /// <param name="item"></param>
        public virtual void Remove(object item)
        {
            // Runs without FillItemList. The index is taken before removing and goes with the
            // Remove event, as in RemoveAt; WPF's collection views refuse a Remove without one.
            // An item not in the list changes nothing and raises nothing.
            int index = m_itemList.IndexOf((PVMediaItemM)item);
            if (index >= 0)
            {
                m_itemList.RemoveAt(index);
                raise_CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, item, index));
            }
            TotalSize = m_itemList.Count;
        }

        /// <summary>
        /// Removes an element at the given index.
        /// This will not change the ContainerList that handed us the current list.
        /// </summary>
        /// <param name="index"></param>
        public virtual void RemoveAt(int index)
        {
            if (FillItemList())
            {
                if (index >= 0 && index < Count)
                {
                    PVMediaItemM item = m_itemList[index];
                    m_itemList.RemoveAt(index);
                    raise_CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, item, index));
                }
                TotalSize = m_itemList.Count;
            }
        }

        public virtual void RemoveRange(int startIndex, int endIndex)
        {
            if (FillItemList())
            {
                // Removes from the same startIndex each time, because every removal shifts the
                // later items down. Both ends are included: 2..4 removes three items.
                if (startIndex <= endIndex)
                {
                    int sz = endIndex - startIndex + 1;
                    do
                    {
                        RemoveAt(startIndex);
                        --sz;
                    } while (sz > 0);
                }
                TotalSize = m_itemList.Count;
            }
        }

        public void MoveItem(int startIndex, int endIndex)
        {
            if (FillItemList())
            {
                // endIndex may equal Count, meaning move to the end.
                if (startIndex != endIndex && startIndex >= 0 && startIndex < m_itemList.Count && endIndex >= 0 && endIndex <= m_itemList.Count)
                {
                    PVMediaItemM item = m_itemList[startIndex];
                    m_itemList.RemoveAt(startIndex);
                    raise_CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, item, startIndex));

                    int index;
                    // After the removal, items past startIndex shift down by one, so a forward
                    // move lands one place earlier. Moving item 1 to 4 in a list of five puts it
                    // at index 3.
                    if (startIndex < endIndex)
                        index = endIndex - 1;
                    else
                        index = endIndex;

                    m_itemList.Insert(index, item);
                    if (startIndex < endIndex)
                        index = endIndex - 1;
                    else
                        index = endIndex;

                    raise_CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, item, index));
                }
            }
        }
        #endregion

        #region INotifyCollectionChanged Members

        /// <summary>
        /// Subscribing on a thread with no Dispatcher stores null, and those handlers run on the
        /// thread that raises the event. Adding the same handler twice throws, because it is the
        /// dictionary key.
        /// </summary>
        public virtual event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                m_collectionChangedHandlers.Add(value, Dispatcher.FromThread(Thread.CurrentThread));
            }
            remove
            {
                m_collectionChangedHandlers.Remove(value);
            }
        }

        protected void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            raise_CollectionChanged(this, args);
        }

        protected virtual void raise_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            try
            {
                // We need to iterate through a copy of the handler colection because
                // it might be modified if the user removes their event handler
                // in response to the event. 
                foreach (KeyValuePair<NotifyCollectionChangedEventHandler, Dispatcher> h in new List<KeyValuePair<NotifyCollectionChangedEventHandler, Dispatcher>>(m_collectionChangedHandlers))
                {
                    if (h.Value == null)
                        h.Key(sender, args);
                    else
                        h.Value.Invoke(h.Key, DispatcherPriority.DataBind, sender, args);
                }
            }
            catch (Exception ee)
            {
                // Do Nothing
            }
        }
        #endregion

        /// <summary>
        /// Tries to fill this list with the proper amount of elements passed in by Count
        /// </summary>
        /// <returns> True if this list is full or if it is already 
        ///           full, false if it cannot fill to the given length
        /// </returns>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool FillItemList()
        {

            // In this class Count returns m_itemList.Count, so this returns true at once. The loop
            // below only runs when a subclass overrides Count or GetItem.
            if (m_itemList.Count == Count)
                return true;

            // Loading stops at the first item that cannot be loaded. Items added before that point
            // stay in the list.
            for (int i = m_itemList.Count; i < Count; i++)
            {
                PVMediaItemM item = GetItem(i);
                if (item == null)
                    return false;

                m_itemList.Add(item);
            }
            return true;
        }

        /// <summary>
        /// The base list holds no native state, so this does nothing unless a subclass overrides
        /// NativeDestruct.
        /// </summary>
        protected virtual
        void
        Dispose([MarshalAs(UnmanagedType.U1)] bool isExplicitCall)
        {
            NativeDestruct();
        }

        #region IDisposable Members

        public void
        Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    };

    public class ServerVersionInfo
    {
        public int majorVersion;
        public int minorVersion;
    }

};
