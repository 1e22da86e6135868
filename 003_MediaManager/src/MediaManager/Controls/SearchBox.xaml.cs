/*
 * Wraps a text box so that the bound SearchText property changes only when the user presses
 * Return, empties the box or clicks clear, not on each keystroke. Each real change of SearchText
 * is raised again as SearchTextChanged. When the app controller reports a new media type, the text
 * is reset to empty while m_ignoreTextChange is set, so listeners hear nothing of that reset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MediaManager.Controls
{
    /// <summary>
    /// Interaction logic for SearchBox.xaml
    /// </summary>
    public partial class SearchBox : UserControl
    {
        public SearchBox()
        {
            InitializeComponent();

            // Subscribes only when the running application implements IMMAppController; otherwise
            // the box is never reset on media type changes.
            if (App.Current is IMMAppController)
            {
                MMAppController controller = (App.Current as IMMAppController).Controller;
                controller.CurrentMediaTypeChanged += new DependencyPropertyChangedEventHandler(controller_CurrentMediaTypeChanged);
            }
        }

        #region public properties
        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register("SearchText",
            typeof(String), typeof(SearchBox),
            new PropertyMetadata("", OnSearchTextChanged));
        public string SearchText
        {
            get
            {
                return (string)GetValue(SearchTextProperty);
            }
            set
            {
                SetValue(SearchTextProperty, value);
            }
        }

        static void OnSearchTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var control = sender as SearchBox;
            if (control != null)
            {
                control.OnSearchTextChanged(e);
            }
        }

        void OnSearchTextChanged(DependencyPropertyChangedEventArgs e)
        {
            if (m_ignoreTextChange)
            {
                // We're here because the text box was cleared. Do nothing.
                return;
            }
            if (SearchTextChanged != null)
            {
                SearchTextChanged(this, new DependencyPropertyChangedEventArgs(SearchTextProperty, e.OldValue, e.NewValue));
            }
        }

        #endregion

        #region private properties
        /// <summary>
        /// True only while controller_CurrentMediaTypeChanged assigns SearchText, so the change
        /// callback that assignment triggers returns without raising SearchTextChanged.
        /// </summary>
        bool m_ignoreTextChange = false;
        #endregion

        #region UI handlers
        void clearButton_Click(object sender, RoutedEventArgs e)
        {
            // Assigning an empty SearchText when it is already empty does not fire the change
            // callback, because WPF reports only actual value changes. Clearing the box afterwards
            // runs searchTextBox_TextChanged, which finds SearchText already empty and does
            // nothing.
            SearchText = "";
            searchTextBox.Text = "";
        }

        void searchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SearchText = searchTextBox.Text;
            }
        }


        public event DependencyPropertyChangedEventHandler SearchTextChanged;

        #endregion

        #region Public methods
        public void ClearSearchText()
        {
            // Only the box is cleared here. searchTextBox_TextChanged then commits the empty text
            // to SearchText if it was not already empty, which raises SearchTextChanged.
            searchTextBox.Text = "";
        }
        #endregion

        #region Event listeners
        void controller_CurrentMediaTypeChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            m_ignoreTextChange = true; // Suppress event since we will be clearing the TextBox
            SearchText = "";
            m_ignoreTextChange = false;
            searchTextBox.Text = "";
        }
        #endregion

        private void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!m_ignoreTextChange && "" == searchTextBox.Text && "" != SearchText)
            {
                SearchText = searchTextBox.Text;
            }
        }
    }
}
