using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Linq;
using PVControlPointManagedLibrary;
using MediaManager.Themes;

namespace MediaManager.Windows
{
	/// <summary>
	/// Interaction logic for HelpWindow.xaml
	/// </summary>
	public partial class HelpWindow : Window
	{
		public HelpWindow()
		{
			try
			{
				InitializeComponent();
			}
			catch (Exception)
			{
				// For unknown reason, exception thrown from InitializeComponent
				// Catch the exception and continue silently
			}

			// Exactly one of the two text layouts stays visible: the centred one is hidden for
			// Elrivik, and the right-aligned one for every other version.
			if (ApplicationThemes.Version == ApplicationThemes.ApplicationVersion.Elrivik)
				textCenteredBelow.Visibility = Visibility.Collapsed;
			else
				textRightAligned.Visibility = Visibility.Collapsed;
		}

        /// <summary>
        /// Process.Start hands the URL to the shell, which opens it in the default browser. Any
        /// failure is swallowed so that a help button can never bring the app down.
        /// </summary>
        private void launchBrowser(string helpURL)
        {
            try
            {
                Process.Start(new ProcessStartInfo(helpURL) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // If there is an exception, dont want software to crash
                // But cannot log or end-user message, so ignore it silently
            }
        }

		private void technicalSupportBtn_Click(object sender, RoutedEventArgs e)
		{
			launchBrowser(ApplicationThemes.TechnicalSupportURL);
		}

		private void talmeDorForumBtn_Click(object sender, RoutedEventArgs e)
		{
			launchBrowser(ApplicationThemes.TalmeDorForumURL);
		}

		private void checkForUpdatesBtn_Click(object sender, RoutedEventArgs e)
		{
			launchBrowser(ApplicationThemes.CheckForUpdatesURL);
		}

		private void productInfoBtn_Click(object sender, RoutedEventArgs e)
		{
			launchBrowser(ApplicationThemes.ProductInfoURL);
		}

		private void contactUsBtn_Click(object sender, RoutedEventArgs e)
		{
			launchBrowser(ApplicationThemes.ContactUsURL);
		}
    }
}
