using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PVControlPointManagedLibrary;

namespace MediaManager.Windows
{
	# region BrowserWindow
	// Window to display browser.
	
    /// <summary>
    /// Interaction logic for BrowserWindow.xaml
    /// </summary>
    public partial class BrowserWindow : Window
    {
        /// <summary>
        /// The default is "", and the callback only fires when the value actually changes.
        /// </summary>
        public static readonly DependencyProperty LaunchUrlProperty =
            DependencyProperty.Register("LaunchUrl", typeof(String), typeof(BrowserWindow), new PropertyMetadata("", new PropertyChangedCallback(OnLaunchUrlChanged)));

        public BrowserWindow()
        {
            InitializeComponent();
        }

        public String LaunchUrl
        {
            get { return (String)GetValue(LaunchUrlProperty); }
            set { SetValue(LaunchUrlProperty, value); }
        }

        /// <summary>
        /// The callback is static and shared by all windows, so it forwards to the window whose
        /// property changed.
        /// </summary>
        private static void OnLaunchUrlChanged(Object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is BrowserWindow)
            {
                (sender as BrowserWindow).OnLaunchUrlChanged(e);
            }
        }

        private void OnLaunchUrlChanged(DependencyPropertyChangedEventArgs e)
        {
            // An empty URL leaves the current page in place.
            if (LaunchUrl != "")
            {
                Uri uri = new Uri(LaunchUrl, UriKind.RelativeOrAbsolute);
                webBrowser.Navigate(uri);
            }
        }
    }
	#endregion BrowserWindow
}
