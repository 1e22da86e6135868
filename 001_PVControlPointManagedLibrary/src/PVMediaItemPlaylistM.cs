/*
 * Wraps a native playlist as a media container. Each edit calls the native playlist first and
 * changes the managed m_allChildrenList only when the native call returns true. Edits and Save
 * return false when no native item is held. The bulk methods keep going after a failed item and
 * report false if any item failed. Setting ParentServer also registers the playlist with that
 * server.
 */
using System;
using System.Runtime.CompilerServices;
using static PVControlPointManagedLibrary.NativeMethods;

namespace PVControlPointManagedLibrary
{
  public class PVMediaItemPlaylistM : PVMediaItemContainerM
  {
    private PVMediaItemPlaylistM()
    {
    }

    public unsafe PVMediaItemPlaylistM(PVMediaItemPlaylist* pPlaylist)
    : base((PVMediaItemContainer*)pPlaylist)
    {
    }

    public unsafe PVMediaItemPlaylistM(string name)
    : this(NewPlaylist(name))
    {
      // the wrapper took its own reference; drop the one from creating the playlist
      m_pItem->Release();
    }

    /// <summary>
    /// Copies the name to UTF-8 in COM task memory for the native create call and frees the copy
    /// once the call returns.
    /// </summary>
    private static unsafe PVMediaItemPlaylist* NewPlaylist(string name)
    {
      sbyte* pName = (sbyte*)System.Runtime.InteropServices.Marshal.StringToCoTaskMemUTF8(name);
      PVMediaItemPlaylist* pPlaylist = PVMediaItemPlaylist_create(pName);
      System.Runtime.InteropServices.Marshal.FreeCoTaskMem((IntPtr)pName);
      return pPlaylist;
    }

    void Finalize()
    {
    }

    /// <summary>
    /// True when the native m_playlistValid field is nonzero; false without a native item.
    /// </summary>
    public unsafe bool IsSmartPlaylist
    {
      get
      {
        PVMediaItem* pItem = m_pItem;
        return pItem == null ? false : pItem->m_playlistValid != 0;
      }
    }

    /// <summary>
    /// True when the native m_playlistWritable field is zero; false without a native item.
    /// </summary>
    public unsafe bool IsReadOnly
    {
      get
      {
        PVMediaItem* pItem = m_pItem;
        return pItem == null ? false : pItem->m_playlistWritable == 0;
      }
    }

    /// <summary>
    /// The base setter runs first; AddPlaylist is called only when a native item exists, so a null
    /// value then throws on that call.
    /// </summary>
    public override unsafe PVMediaServerM ParentServer {
      set {
        base.ParentServer = value;
        if (m_pItem != null)
        {
	  value.AddPlaylist(this);
        }
      }
    }

    /// <summary>
    /// Hides the base Name; the getter returns "Error" without a native item, and the setter goes
    /// through SetNativeString to the native setTitle call.
    /// </summary>
    public new unsafe string Name
    {
      get
      {
        PVMediaItem* pItem = m_pItem;
        return pItem == null ?
          "Error" : ConvertUTF8ToUnicodeString(pItem->GetName());
      }
      set { SetNativeString(value, "Name", s => PVMediaItemPlaylist_setTitle((PVMediaItemPlaylist*)m_pItem, s)); }
    }

    /// <summary>
    /// Every child counts as a non-container child, so this returns the same AllChildren list.
    /// </summary>
    public override PVLazyLoadedMediaItemListM NonContainerChildren
    {
      get
      {
        return AllChildren;
      }
    }

    /// <summary>
    /// The managed list is cleared even when no native item exists.
    /// </summary>
    public unsafe void Clear()
    {
      m_allChildrenList.Clear();
      PVMediaItem* pItem = m_pItem;
      if (pItem != null) PVMediaItemPlaylist_clearMediaItems((PVMediaItemPlaylist*)pItem);
    }

    public unsafe bool Add(PVMediaItemM item)
    {
      PVMediaItem* pItem = m_pItem;
      if (pItem != null && PVMediaItemPlaylist_addMediaItem((PVMediaItemPlaylist*)pItem, item.NativeItem))
      {
        m_allChildrenList.Add(item);
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Adds items in order and skips any the native call rejects. With no native item, nothing is
    /// added and true is returned.
    /// </summary>
    public unsafe bool AddItems(PVMediaItemListM items)
    {
      bool result = true;
      if (m_pItem != null) {
        for (int i = 0; i < items.Count; i++) {
          PVMediaItemM mediaItem = (PVMediaItemM)items[i];
          if (PVMediaItemPlaylist_addMediaItem((PVMediaItemPlaylist*)m_pItem, mediaItem.NativeItem))
          {
            m_allChildrenList.Add(items[i]);
          }
          else
          {
	    result = false;
          }
        }
      }
      return result;
    }

    public unsafe bool Insert(Int32 index, PVMediaItemM item)
    {
      PVMediaItem* pItem = m_pItem;
      if (pItem != null && PVMediaItemPlaylist_insertMediaItem((PVMediaItemPlaylist*)pItem, index, item.NativeItem))
      {
        m_allChildrenList.Insert(index, item);
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Walks the items backwards, inserting each at the same index, so they keep their order;
    /// inserting [A,B,C] at 2 puts C at 2, then B before it, then A, leaving A,B,C at 2..4.
    /// </summary>
    public unsafe bool InsertItems(Int32 index, PVMediaItemListM items)
    {
      bool result = true;
      if (m_pItem != null) {
        for (int i = items.Count - 1; i >= 0; i--) {
          PVMediaItemM mediaItem = (PVMediaItemM)items[i];
          if (PVMediaItemPlaylist_insertMediaItem((PVMediaItemPlaylist*)m_pItem, index, mediaItem.NativeItem))
          {
            m_allChildrenList.Insert(index, items[i]);
          }
          else
          {
            result = false;
          }
        }
      }
      return result;
    }

    public unsafe bool RemoveAt(Int32 index)
    {
      PVMediaItem* pItem = m_pItem;
      if (pItem != null && PVMediaItemPlaylist_deleteMediaItem((PVMediaItemPlaylist*)pItem, index))
      {
        m_allChildrenList.RemoveAt(index);
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// endIndex is inclusive. Each delete shifts the next item down, so the loop deletes at
    /// startIndex end-start+1 times; for 3..5 it deletes at 3 three times. A failed delete does not
    /// stop the loop.
    /// </summary>
    public unsafe bool RemoveRange(Int32 startIndex, Int32 endIndex)
    {
      bool result = true;
      if (m_pItem != null && startIndex <= endIndex)
      {
        for (Int32 i = (endIndex - startIndex) + 1; i != 0; i--) {
	  if (PVMediaItemPlaylist_deleteMediaItem((PVMediaItemPlaylist*)m_pItem, startIndex))
          {
            m_allChildrenList.RemoveAt(startIndex);
          }
          else
          {
            result = false;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Passes startIndex and endIndex in the same order to both the native and the managed move.
    /// </summary>
    public unsafe bool MoveItem(Int32 startIndex, Int32 endIndex)
    {
      PVMediaItem* pItem = m_pItem;
      if (pItem != null && PVMediaItemPlaylist_moveItem(
        (PVMediaItemPlaylist*)pItem, startIndex, endIndex))
      {
        m_allChildrenList.MoveItem(startIndex, endIndex);
        return true;
      }
      else
      {
        return false;
      }
    }

    public unsafe bool Save()
    {
      PVMediaItem* pItem = m_pItem;
      if (pItem != null)
      {
        return PVMediaItemPlaylist_save((PVMediaItemPlaylist*)pItem);
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Uses the plain child lookup, matching NonContainerChildren returning all children.
    /// </summary>
    protected override PVMediaItemM GetNonContainerChild(Int32 index, bool triggerReload)
    {
      return GetChild(index, triggerReload);
    }

    protected override void OnServerEvent(
    PVMediaServerM server, PVMediaServerEventM serverEvent)
    {
      base.OnServerEvent(server, serverEvent);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        base.Dispose(true);
      } else {
        base.Dispose(false);
      }
    }
  }
}
