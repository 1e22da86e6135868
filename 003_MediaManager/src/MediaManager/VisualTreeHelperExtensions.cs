namespace Util
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Walks the visual tree up from an element, or down into it.
    /// </summary>
    public static class VisualTreeHelperExtensions
    {
        /// <summary>
        /// Returns the element itself if it is a T, else its nearest T ancestor, or null. Elements
        /// that are not visuals (a Run inside a TextBlock) go up through their logical parent.
        /// </summary>
        public static T FindAncestor<T>(this DependencyObject dependencyObject) where T : DependencyObject
        {
            DependencyObject target = dependencyObject;
            while (target != null && !(target is T))
            {
                if (target is Visual || target is System.Windows.Media.Media3D.Visual3D)
                    target = VisualTreeHelper.GetParent(target);
                else
                    target = LogicalTreeHelper.GetParent(target);
            }
            return target as T;
        }

        /// <summary>
        /// Returns the first T below the element in the visual tree, searched depth first, or null.
        /// </summary>
        public static T FindChild<T>(this DependencyObject dependencyObject) where T : DependencyObject
        {
            if (dependencyObject == null)
                return null;
            int count = VisualTreeHelper.GetChildrenCount(dependencyObject);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(dependencyObject, i);
                T found = child as T;
                if (found == null)
                    found = child.FindChild<T>();
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
