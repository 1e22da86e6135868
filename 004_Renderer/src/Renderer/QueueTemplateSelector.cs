/*
 * Picks the queue entry template. The entry whose position equals the renderer's
 * CurrentlyPlayingIndexInQueue gets SelectedTemplate, and every other entry gets
 * UnselectedTemplate. The renderer is read from the DataContext of the nearest ItemsControl
 * ancestor of the container, found by walking up the visual tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PVLocalRendererManagedLibrary;

namespace Renderer
{
  public class QueueTemplateSelector : DataTemplateSelector
  {
    private DataTemplate selectedTemplate;
    private DataTemplate unselectedTemplate;
    public DataTemplate SelectedTemplate
    {
      get { return selectedTemplate; }
      set { selectedTemplate = value; }
    }

    public DataTemplate UnselectedTemplate
    {
      get { return unselectedTemplate; }
      set { unselectedTemplate = value; }
    }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {

      ItemsControl control = VisualTreeHelperExtensions.FindAncestor<ItemsControl>(container);
      // With no ItemsControl ancestor or a DataContext that is not a PVLocalRendererM,
      // UnselectedTemplate is used.
      if (control != null)
      {
        PVLocalRendererM renderer = control.DataContext as PVLocalRendererM;
        if (renderer != null)
        {
          // The index is looked up through the item's generated container, then compared with the
          // renderer's playing index.
          int itemIndex = control.ItemContainerGenerator.IndexFromContainer(control.ItemContainerGenerator.ContainerFromItem(item));
          if (itemIndex == renderer.CurrentlyPlayingIndexInQueue)
          {
            return selectedTemplate;
          }
        }
      }
      return unselectedTemplate;
    }
  }

  public static class VisualTreeHelperExtensions
  {
    public static T FindAncestor<T>(DependencyObject dependencyObject) where T : class
    {
      DependencyObject target = dependencyObject;
      // The walk starts at the parent, so the given object is never returned itself; it ends with
      // null at the tree root if no T is found.
      do
      {
        target = VisualTreeHelper.GetParent(target);
      }
      while (target != null && !(target is T));
      return target as T;
    }
  }
}
