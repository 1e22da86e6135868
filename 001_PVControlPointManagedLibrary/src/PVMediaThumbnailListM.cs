/*
 * Presents a thumbnail view over a lazy media list. m_thumbnailIndexList maps each thumbnail
 * position to a media item index, and InitializeList starts it as the identity. For music,
 * AddThumbnailsToList drops the thumbnail of each loaded item that shares its album with the item
 * before it. Reads and closest-item searches translate the thumbnail index and delegate to the
 * media list.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;

namespace PVControlPointManagedLibrary
{
public class PVMediaThumbnailListM : PVMediaItemListM
{
  public PVMediaThumbnailListM()
  {
    m_thumbnailIndexList = new List<Int32>();
    try
    {
      m_totalSize = 0;
    }
    catch
    {
      base.Dispose(true);
      throw;
    }
  }

  void Finalize()
  {
    Clear();
  }

  public override Int32 Count {
    get {
      return m_totalSize;
    }
  }

  public override Int32 TotalSize {
    get {
      return m_totalSize;
    }
    // Unlike the lazy list, the setter raises no event; InitializeList and RefreshList raise Reset
    // themselves.
    set {
      if (value != m_totalSize) {
        m_totalSize = value;
      }
    }
  }

  /// <summary>
  /// Reads go through the media list's indexer, not its GetItem, so a placeholder result also
  /// requests that item from the server. Index -1 passes through, and an index past the map reads
  /// media item 0.
  /// </summary>
  public override object this[Int32 index] {
    get {
      if (null == m_MediaItems) {
        return null;
      }
      int mediaIndex;
      if (-1 == index) {
        mediaIndex = -1;
      } else if (m_thumbnailIndexList.Count <= index) {
        mediaIndex = 0;
      } else {
        mediaIndex = m_thumbnailIndexList[index];
      }
      return m_MediaItems[mediaIndex];
    }
  }

  public override PVMediaItemM GetItem(Int32 index) {
    return (PVMediaItemM)this[index];
  }

  public override void Clear()
  {
    m_totalSize = 0;
    base.Clear();
  }

  /// <summary>
  /// Must run before reads; until m_MediaItems is set, the indexer and the closest-item search
  /// return null.
  /// </summary>
  public void InitializeList(Int32 totalSize,
    PVLazyLoadedMediaItemListM mediaItems, MEDIA_ITEM_M_TYPE mediaItemType) {
    Int32 i;
    m_thumbnailIndexList.Clear();
    for (i = 0; i < totalSize; ++i) {
      m_thumbnailIndexList.Add(i);
    }
    m_MediaItems = mediaItems;
    m_MediaItemType = mediaItemType;
    TotalSize = totalSize;
    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
  }

  /// <summary>
  /// For each non-first item of the batch, finds the kept thumbnail at or before the previous media
  /// index, which is the first item of that album run. If the item matches it, the item's media
  /// index is removed by value. With albums X,X,X,Y at 0..3, the map [0,1,2,3] becomes [0,3] and
  /// the size drops from 4 to 2.
  /// </summary>
  public void AddThumbnailsToList(PVMediaItemListM itemList, UInt32 startIndex) {
    if (MEDIA_ITEM_M_TYPE.MUSIC == m_MediaItemType && null != m_MediaItems) {
      for (int i = 0; i < itemList.Count; ++i) {
        PVMediaItemM currentItem = itemList.GetItem(i);
        if (null != currentItem && 0 != startIndex + i) {
          //find previous item, and if they're in the same album, erase this one
          int previousThumbnailIndex = MediaItemIndexToThumbnailIndex((Int32)startIndex + i - 1);
          if (-1 != previousThumbnailIndex && m_MediaItems.ItemLoaded((Int32)startIndex + i - 1)) {
            PVMediaItemM previousItem = GetItem(previousThumbnailIndex);
            if (null != previousItem) {
              if (MediaInSameAlbum(previousItem, currentItem)) {
                if (m_thumbnailIndexList.Remove((Int32)startIndex + i)) {
                  m_totalSize = m_totalSize - 1;
                }
              }
            }
          }
        }
      }

      //find the next item, and if it's in the same album, erase it
      int nextItemIndex = itemList.Count + (Int32)startIndex;
      if (m_MediaItems.Count > nextItemIndex && m_MediaItems.ItemLoaded(nextItemIndex))
      {
        PVMediaItemM itemLoaded = m_MediaItems.GetItem(nextItemIndex);
        PVMediaItemM item = m_MediaItems.GetItem((Int32)startIndex + itemList.Count - 1);
        if(MediaInSameAlbum(item, itemLoaded))
        {
          if(m_thumbnailIndexList.Remove(nextItemIndex))
          {
            m_totalSize = m_totalSize - 1;
          }
        }
      }

      TotalSize = m_totalSize;
    }
  }

  public void RefreshList() {
    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
  }

  /// <summary>
  /// -1 maps to -1, and a position past the map maps to media index 0.
  /// </summary>
  public int ThumbnailIndexToMediaItemIndex(int thumbnailIndex) {
    if (thumbnailIndex == -1) {
      return -1;
    }
    if (m_thumbnailIndexList.Count <= thumbnailIndex) {
      return 0;
    }
    return m_thumbnailIndexList[thumbnailIndex];
  }

  /// <summary>
  /// The map is ascending and each value is at least its position, so the search starts at
  /// min(mediaItemIndex, Count-1) and goes back to the last entry that is not above the media
  /// index. For the map [0,3,5] and media 4, the search skips 5 and returns position 1. An empty
  /// map returns 0.
  /// </summary>
  public int MediaItemIndexToThumbnailIndex(int mediaItemIndex) {
    if (mediaItemIndex == -1) {
      return -1;
    }
    int realThumbnailIndex;
    if (m_thumbnailIndexList.Count <= mediaItemIndex) {
      realThumbnailIndex = m_thumbnailIndexList.Count - 1;
    } else {
      realThumbnailIndex = mediaItemIndex;
    }
    for (int i = realThumbnailIndex; i >= 0; --i) {
      if (m_thumbnailIndexList[i] <= mediaItemIndex) {
        return i;
      }
    }
    return 0;
  }

  public override PVMediaItemM FindClosestLoadedItemToIndex(Int32 index)
  {
    if (null == m_MediaItems) {
      return null;
    }
    int mediaIndex;
    if (-1 == index) {
      mediaIndex = -1;
    } else if (m_thumbnailIndexList.Count <= index) {
      mediaIndex = 0;
    } else {
      mediaIndex = m_thumbnailIndexList[index];
    }
    return m_MediaItems.FindClosestLoadedItemToIndex(mediaIndex);
  }

  /// <summary>
  /// Both items must be non-null; album and album artist are compared after ToLower.
  /// </summary>
  private bool MediaInSameAlbum(PVMediaItemM media1, PVMediaItemM media2) {
    if (null != media1 && null != media2) {
      string album1 = media1.Album.ToLower();
      string album2 = media2.Album.ToLower();
      string artist1 = media1.AlbumArtist.ToLower();
      string artist2 = media2.AlbumArtist.ToLower();

      if (0 == album1.CompareTo(album2)
        && 0 == artist1.CompareTo(artist2))
        return true;
    }
    return false;
  }

  /// <summary>
  /// Both paths clear the map size before disposing the base, with the base disposal in finally.
  /// </summary>
  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      try {
	Clear();
      }
      finally {
	base.Dispose(true);
      }
    }
    else
    {
      try {
	Clear();
      }
      finally {
	base.Dispose(false);
      }
    }
  }

  /// <summary>
  /// Ascending media indices, one per visible thumbnail; removals keep the order.
  /// </summary>
  protected readonly List<Int32> m_thumbnailIndexList;

  private Int32 m_totalSize;
  private PVLazyLoadedMediaItemListM m_MediaItems;
  private MEDIA_ITEM_M_TYPE m_MediaItemType;
}
}
