/*
 * Builds a status bar holding one text block bound to the application's controller. If the running
 * application does not implement IMMAppController, no binding is made and the text stays empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MediaManager.Controls
{
    /// <summary>
    /// The window's status bar: shows the application controller's item counts
    /// (CurrentFormattedCounts, e.g. "40" or "3 of 40").
    /// </summary>
    public class MMStatusBar : UserControl
    {
        public MMStatusBar()
        {
            TextBlock counts = new TextBlock();
            if (Application.Current is IMMAppController)
            {
                Binding binding = new Binding("CurrentFormattedCounts");
                // The controller is read once here, so the binding keeps pointing at this object
                // even if the application later exposes a different one.
                binding.Source = (Application.Current as IMMAppController).Controller;
                counts.SetBinding(TextBlock.TextProperty, binding);
            }

            StatusBar statusBar = new StatusBar();
            StatusBarItem countsItem = new StatusBarItem();
            countsItem.Content = counts;
            statusBar.Items.Add(countsItem);
            Content = statusBar;
        }
    }
}
