/*
 * Routed event arguments that carry the media item container chosen for adding to favorites; the
 * container is fixed at construction and exposed read-only.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using PVControlPointManagedLibrary;

namespace MediaManager.Events
{
    public class AddToFavoritesEventArgs : RoutedEventArgs
    {
        private PVMediaItemContainerM m_container;

        public PVMediaItemContainerM Container
        {
            get { return m_container; }
        }

        public AddToFavoritesEventArgs(RoutedEvent e, object source, PVMediaItemContainerM container)
            : base(e, source)
        {
            this.m_container = container;
        }
    }
}
