/*
 * Hosts a web browser control that navigates whenever the LaunchUrl dependency property changes to
 * a non-empty value, whether it is set from code or XAML after the window is built.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MediaManager.Windows
{
    /// <summary>
    /// Interaction logic for BrowserWindow.xaml
    /// </summary>
    public partial class BrowserWindow : Window
    {
        #region Custom Dependency Properties

        public static readonly DependencyProperty LaunchUrlProperty
            = DependencyProperty.Register("LaunchUrl", typeof(string),
                typeof(BrowserWindow), new PropertyMetadata("",
                    new PropertyChangedCallback(OnLaunchUrlChanged)));

        #endregion

        #region Property Accessors
        public string LaunchUrl
        {
            get { return (string)GetValue(LaunchUrlProperty); }
            set { SetValue(LaunchUrlProperty, value); }
        }
        #endregion

        #region Dependency Property Change Handling

        /// <summary>
        /// The property system calls this static callback on each value change, and it forwards to
        /// the instance handler.
        /// </summary>
        private static void OnLaunchUrlChanged(
            object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is BrowserWindow)
                (sender as BrowserWindow).OnLaunchUrlChanged(e);
        }

        private void OnLaunchUrlChanged(DependencyPropertyChangedEventArgs e)
        {
            // The empty default is skipped, so clearing LaunchUrl leaves the current page shown;
            // assigning the same value again raises no change and does not reload.
            if ("" != LaunchUrl)
            {
                Uri uri = new Uri(LaunchUrl, UriKind.RelativeOrAbsolute);
                webBrowser.Navigate(uri);
            }
        }

        #endregion

        public BrowserWindow()
        {
            InitializeComponent();
        }
    }
}
