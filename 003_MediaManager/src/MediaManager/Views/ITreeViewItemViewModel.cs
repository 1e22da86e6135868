/*
 * Declares the contract for tree-node view models: parent link, observable children, a dummy-child
 * flag, and expansion and selection state, with change notification through
 * INotifyPropertyChanged.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using PVControlPointManagedLibrary;

using System.Windows;
using System.Windows.Controls;

namespace MediaManager.Views
{
    internal interface ITreeViewItemViewModel : INotifyPropertyChanged
    {
        ObservableCollection<TreeViewItemViewModel> Children { get; }
        bool HasDummyChild { get; }
        bool IsExpanded { get; set; }
        bool IsSelected { get; set; }
        TreeViewItemViewModel Parent { get; }
    }
}
