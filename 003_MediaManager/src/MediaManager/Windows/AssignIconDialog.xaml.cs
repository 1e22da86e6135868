/*
 * Dialog that lets the caller pick a renderer icon and edit a renderer name. Its constructor
 * builds one bitmap per icon index reported by the native library before InitializeComponent, so
 * IconImageList is already filled when the XAML elements are created. The caller reads
 * RendererName and IconIndex after the OK or Cancel button sets DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using PVControlPointManagedLibrary;

namespace MediaManager.Windows
{
    /// <summary>
    /// Interaction logic for AssignIconDialog.xaml
    /// </summary>
    public partial class AssignIconDialog : Window
    {
        List<BitmapSource> m_icons = new List<BitmapSource>();

        public AssignIconDialog()
        {
            int iconCount = PVControlPointM.GetTotalRendererIcons();

            for (int i = 0; i < iconCount; i++)
            {
                String uri = "pack://application:,,,/Images/RendererIcons/";
                uri += PVControlPointM.GetRendererIconNameByIndex(i);
                uri += ".png";

                // UriSource must be set between BeginInit and EndInit for the image to load from
                // it.
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(uri, UriKind.Absolute);
                bi.EndInit();
                m_icons.Add(bi);
            }

            InitializeComponent();
        }

        public string RendererName
        {
            get { return rendererName.Text; }
            set { rendererName.Text = value; }
        }

        public List<BitmapSource> IconImageList
        {
            get { return m_icons; }
        }

        public int IconIndex
        {
            get { return iconListBox.SelectedIndex; }
            set 
            { 
                // The index is always passed to the list box, but scrolling happens only for an
                // index inside the icon list, so -1 clears the selection without scrolling.
                iconListBox.SelectedIndex = value;
                if (value >= 0 && value < m_icons.Count)
                    iconListBox.ScrollIntoView(m_icons[value]);
            }
        }

        void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and becomes the return value of ShowDialog.
            DialogResult = true;
        }

        void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
