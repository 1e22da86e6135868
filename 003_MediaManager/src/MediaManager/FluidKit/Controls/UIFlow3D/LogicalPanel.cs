/*
 * Keeps the logical tree in step with this abstract panel's children. Derived panels cannot
 * override the add and remove handlers, so they learn of each addition or removal through one
 * overridable hook.
 */
namespace MediaManager.FluidKit.Controls.UIFlow3D
{
    using System.Windows;

    public abstract class LogicalPanel : ConceptualPanel
    {
        protected sealed override void OnChildAdded(UIElement child)
        {
            // A child that already has a logical parent keeps it, and the hook still fires.
            if (LogicalTreeHelper.GetParent(child) == null)
            {
                this.AddLogicalChild(child);
            }

            OnLogicalChildrenChanged(child, null);
        }

        protected sealed override void OnChildRemoved(UIElement child)
        {
            if (LogicalTreeHelper.GetParent(child) == this)
            {
                this.RemoveLogicalChild(child);
            }

            OnLogicalChildrenChanged(null, child);
        }

        protected virtual void OnLogicalChildrenChanged(UIElement childAdded, UIElement childRemoved)
        {
        }
    }
}
