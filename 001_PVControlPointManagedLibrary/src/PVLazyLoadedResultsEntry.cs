/*
 * Holds a media item list together with the start index it was stored with.
 */
namespace PVControlPointManagedLibrary
{
    class PVLazyLoadedResultsEntry
    {
        public uint m_startIndex;
        public PVMediaItemListM m_itemList;

        public PVLazyLoadedResultsEntry(
            uint startIndex,
            PVMediaItemListM itemList)
        {
            m_startIndex = startIndex;
            m_itemList = itemList;
        }
    }
}
