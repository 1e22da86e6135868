/*
 * Window that reports which of its two buttons was pressed through DialogResult: the first sets
 * true and the second false, which closes a window opened with ShowDialog and becomes its return
 * value.
 */
namespace MediaManager.Windows {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    
    
    /// <summary>
    /// Interaction logic for SimpleDialog.xaml
    /// </summary>
    public partial class SimpleDialog : System.Windows.Window {
        
        public SimpleDialog() {
            this.InitializeComponent();
        }
        
        private void button1_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.DialogResult = true;
        }
        
        private void button2_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.DialogResult = false;
        }
    }
}
