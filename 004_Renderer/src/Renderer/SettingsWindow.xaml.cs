/*
 * A dialog that shows the current renderer name for editing. GetNewRendererName returns the text
 * box contents as they stand, and OK closes the dialog with DialogResult true.
 */
using System;
using System.Windows;

namespace Renderer
{
    /// <summary>
    /// Lets the user rename the renderer.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow(string currentRendererName)
        {
            InitializeComponent();
            rendererNameTextBox.Text = currentRendererName;
        }

        public string GetNewRendererName()
        {
            // The text is returned unchecked, whether the dialog was confirmed or cancelled.
            return rendererNameTextBox.Text;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
