using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace MediaManager
{
	/// <summary>
	/// Plain holder for scroll tooltip setup. The constructor takes scrollbar before vertical.
	/// </summary>
	public class ScrollTooltipSetupInfo
	{
		public DependencyObject obj; // Object containing both scrollbar and item(s) with tooltip
		public DataTemplate dataTemplate; // Tooltip data template
		public bool vertical; // Scrollbar orientation:  true = vertical, false = horizontal
		public ScrollBar scrollbar;

		public ScrollTooltipSetupInfo(DependencyObject obj, DataTemplate dataTemplate, ScrollBar scrollbar, bool vertical)
		{
			this.obj = obj;
			this.dataTemplate = dataTemplate;
			this.scrollbar = scrollbar;
			this.vertical = vertical;
		}
	}
}
