using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace MediaManager.Windows
{
    /// <summary>
    /// Interaction logic for DiagnosticsWindow.xaml
    /// </summary>
    public partial class DiagnosticsWindow : Window
    {
        List<string> stationaryList = null; // to store stationary items
        /// <summary>
        /// Shows "NONE" placeholders and starts the shared-queues box and stationary list disabled.
        /// Nothing in this class enables them.
        /// </summary>
        public DiagnosticsWindow()
        {
            InitializeComponent();
            nmcStationaryURL.Content = "NONE";
            nmcVersion.Content = "NONE";
            sharedQueuesState.IsEnabled = false;
            stationaryCombo.IsEnabled = false;

        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window only when it was opened with ShowDialog;
            // otherwise it throws.
            DialogResult = true;  // this will close the window
        }


        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false; // this will close the window
        }
    }
}
