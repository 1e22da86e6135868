/*
 * Routed event arguments that carry a media server and a list of its items along with the usual
 * routing data. Both are plain settable properties, null until they are assigned.
 */
using PVControlPointManagedLibrary;
using System.Windows;

namespace MediaManager
{
	public class MediaItemListEventArgs : RoutedEventArgs
	{
		public MediaItemListEventArgs() : base() { }
		public MediaItemListEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }
		public MediaItemListEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }

		public PVMediaServerM Server
		{
			get { return m_server; }
			set { m_server = value; }
		}

		public PVMediaItemListM ItemsList
		{
			get { return m_itemList; }
			set { m_itemList = value; }
		}

		private PVMediaItemListM m_itemList;
		private PVMediaServerM m_server;
	}
}
