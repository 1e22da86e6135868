/*
 * Orders weak references to media items by item ID; if A's target is collected the result is -1,
 * else if B's is, 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace PVControlPointManagedLibrary
{
public class PVMediaItemMIdComparer : IComparer<WeakReference>
{
  public virtual Int32 Compare(WeakReference itemA, WeakReference itemB)
  {
    PVMediaItemM a = (PVMediaItemM)itemA.Target;
    PVMediaItemM b = (PVMediaItemM)itemB.Target;
    return a != null ? b != null ? a.ID.CompareTo(b.ID) : 1 : -1;
  }
}
}
