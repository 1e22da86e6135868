using System.Linq;

namespace MediaManager
{
    /// <summary>
    /// Interface to abstract the media SDK from Media Manager
    /// </summary>
    internal interface IMediaListProvider
    {
        /// <summary>
        /// Lets Media Manager request items without depending on which SDK object supplies them.
        /// </summary>
        PVControlPointManagedLibrary.PVMediaItemListM GetListOfItems(uint maxNumItems);
    }
}
