/*
 * Shows a caption and a text box, lets callers set the caption, starting text and length limit,
 * and reads the typed text back. OK and Cancel set DialogResult to true or false, which closes a
 * window opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace MediaManager.Windows
{
    /// <summary>
    /// Interaction logic for SimpleStringInputDialog.xaml
    /// </summary>
    public partial class SimpleStringInputDialog : Window
    {
        public SimpleStringInputDialog()
        {
            InitializeComponent();
        }

        public string Label
        {
            set { label.Text = value; }
        }

        public string InputString
        {
            get { return inputTextBox.Text; }
            set 
            { 
                inputTextBox.Text = value;
                // Selecting the preset text lets typing replace it at once.
                inputTextBox.SelectAll();
            }
        }

        public int MaxLength
        {
            set { inputTextBox.MaxLength = value; }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
