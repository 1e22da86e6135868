using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using MediaManager.Properties;

namespace MediaManager.Windows
{
    /// <summary>
    /// Interaction logic for DiagnosticsWindow.xaml
    /// </summary>
    public partial class DiagnosticsWindow : Window
    {
        List<string> stationaryList = null; // to store stationary items
        /// <summary>
        /// Shows "NONE" placeholders until the control point names a stationary server.
        /// </summary>
        public DiagnosticsWindow()
        {
            InitializeComponent();
            nmcStationaryURL.Content = "NONE";
            nmcVersion.Content = "NONE";

            // Host Threads currently default to running
            if (Settings.Default.DisableSharedQueues == true)
            {
                // The checkbox is the inverse of the saved setting: checked means shared queues
                // are enabled.
                sharedQueuesState.IsChecked = false;
            }
            else
            {
                sharedQueuesState.IsChecked = true;
            }

            // NMC Stationary
            string url = PVControlPointManagedLibrary.PVControlPointM.GetInstance().StationaryNMCURL;
            if (string.IsNullOrEmpty(url) == false)
            {
                url = url.Substring(0, url.IndexOf('/', 8));
                PVControlPointManagedLibrary.PVMediaServerM server = PVControlPointManagedLibrary.PVControlPointM.GetInstance().GetServerWithBaseURL(url);
                if (server != null)
                {
                    // We have an NMC URL
                    nmcStationaryURL.Content = server.Name;
                    PVControlPointManagedLibrary.ServerVersionInfo versionInfo = new PVControlPointManagedLibrary.ServerVersionInfo();
                    server.GetVersion(versionInfo);
                    nmcVersion.Content = versionInfo.majorVersion + "." + versionInfo.minorVersion;
                }
            }

            nmcState.Content = PVControlPointManagedLibrary.PVControlPointM.GetInstance().NMCState;
            char[] delimiterChars = { '|' };
            string list = PVControlPointManagedLibrary.PVControlPointM.GetInstance().StationaryList;
            if (list != null)
            {
                // Entries are '|' separated; empty pieces such as those from "a||b" or a trailing
                // '|' are dropped.
                stationaryList = new List<string>(list.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries));
                stationaryCombo.ItemsSource = stationaryList;
            }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            bool restartMT = false;
            // Shared Queues
            if (Settings.Default.DisableSharedQueues == sharedQueuesState.IsChecked)
            {
                restartMT = true;
                if ((bool)sharedQueuesState.IsChecked == true)
                {
                    Settings.Default.DisableSharedQueues = false;
                    PVControlPointManagedLibrary.PVControlPointM.GetInstance().EnableSharedQueues();
                }
                else
                {
                    Settings.Default.DisableSharedQueues = true;
                    PVControlPointManagedLibrary.PVControlPointM.GetInstance().DisableSharedQueues();
                }
                Settings.Default.Save();
            }
            // Stationary
            if (stationaryCombo.SelectedIndex >= 0)
            {
                string query = stationaryList[stationaryCombo.SelectedIndex].TrimStart();
                // Each entry must start with a number followed by a space: " 3 Den" trims to "3
                // Den" and parses to 3. An entry with no space makes Substring throw.
                int index = int.Parse(query.Substring(0, query.IndexOf(' ')));

                if (index >= 0)
                {
                    PVControlPointManagedLibrary.PVControlPointM.GetInstance().SetMasterStationary(index);
                }
                // Any selection asks for a restart, even when the parsed index is negative and
                // nothing is set.
                restartMT = true;
            }
            // True when either setting changed, so ShowDialog tells the caller whether to restart.
            // Setting DialogResult closes the window only when it was opened with ShowDialog;
            // otherwise it throws.
            DialogResult = restartMT;  // this will close the window
        }


        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false; // this will close the window
        }
    }
}
