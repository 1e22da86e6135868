using System;
using System.Windows;

namespace Renderer
{
    /// <summary>
    /// Lets the user rename the renderer. ShowDialog returns true on OK; Cancel and closing the
    /// window return false.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow(string currentRendererName)
        {
            InitializeComponent();
            rendererNameTextBox.Text = currentRendererName;
        }

        /// <summary>
        /// The name as the user left it in the text box.
        /// </summary>
        public string GetNewRendererName()
        {
            return rendererNameTextBox.Text;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
