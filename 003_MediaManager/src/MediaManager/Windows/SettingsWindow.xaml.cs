/*
 * A settings dialog that fills its controls from Settings.Default and ApplicationThemes when it is
 * built. On OK it validates the four XAML bindings without writing anything. If any checked box
 * has an error, it shows that error and stops. Otherwise it pushes every binding to its source,
 * copies the radio buttons and the language, saves the settings and then applies a changed theme.
 * Restoring the defaults, once confirmed, only sets a flag on App and closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MediaManager.Locale;
using MediaManager.Properties;
using MediaManager.Themes;

namespace MediaManager.Windows
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml. The settings change only when OK is pressed;
    /// ShowDialog then returns true. Restoring the defaults also returns true, with
    /// App.RestoreAppDefaultSettings set.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();

            // English is built in; another language is offered when its satellite resources
            // (<culture>\MediaManager.resources.dll) sit beside the program.
            List<string> languages = new List<string>();
            // en-US is always offered first, with or without a satellite folder.
            languages.Add("en-US");
            foreach (string dir in Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (File.Exists(System.IO.Path.Combine(dir, "MediaManager.resources.dll")))
                    languages.Add(System.IO.Path.GetFileName(dir));
            }
            // A saved language whose resources are missing is still added, so the combo box can
            // select it rather than show nothing.
            if (!languages.Contains(Settings.Default.Language))
                languages.Add(Settings.Default.Language);
            languageComboBox.ItemsSource = languages;
            languageComboBox.SelectedItem = Settings.Default.Language;

            themeComboBox.ItemsSource = ApplicationThemes.ThemeList();
            themeComboBox.SelectedValue = ApplicationThemes.CurrentTheme;

            // Both buttons are set, so exactly one of them starts checked.
            clearQueueRadioButton.IsChecked = Settings.Default.ClearQueueOnDragAndDrop;
            addToQueueRadioButton.IsChecked = !Settings.Default.ClearQueueOnDragAndDrop;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            BindingExpression[] bindings = new BindingExpression[]
            {
                slideshowSlider.GetBindingExpression(Slider.ValueProperty),
                previewOnDoubleClickCheckBox.GetBindingExpression(CheckBox.IsCheckedProperty),
                autoAddTextBox.GetBindingExpression(TextBox.TextProperty),
                maxCopySizeTextBox.GetBindingExpression(TextBox.TextProperty),
            };

            // Nothing is written until every value is valid; an invalid box shows its error.
            foreach (BindingExpression binding in bindings)
            {
                // ValidateWithoutUpdate runs the binding's validation rules and records any error
                // on the target, but leaves the source untouched.
                binding.ValidateWithoutUpdate();
            }
            foreach (DependencyObject box in new DependencyObject[] { slideshowTextBox, autoAddTextBox, maxCopySizeTextBox })
            {
                // Only the first error of the first failing box is shown, and the dialog stays
                // open with nothing written.
                if (Validation.GetHasError(box))
                {
                    MessageBox.Show(Validation.GetErrors(box)[0].ErrorContent.ToString(), ApplicationThemes.ProgramTitle);
                    return;
                }
            }

            foreach (BindingExpression binding in bindings)
            {
                // All values are valid at this point, so each binding now writes its value to its
                // source.
                binding.UpdateSource();
            }
            // IsChecked is a nullable bool, so an indeterminate state counts as false.
            Settings.Default.ClearQueueOnDragAndDrop = clearQueueRadioButton.IsChecked == true;
            // With no selection, the saved language is kept.
            if (languageComboBox.SelectedItem != null)
                Settings.Default.Language = (string)languageComboBox.SelectedItem;
            // Saved before the theme change, because that change saves settings itself.
            Settings.Default.Save();

            // Setting the theme loads it and saves the setting.
            string theme = themeComboBox.SelectedValue as string;
            // An unchanged theme is not set again, which avoids reloading it.
            if (theme != null && theme != ApplicationThemes.CurrentTheme)
                ApplicationThemes.CurrentTheme = theme;

            // Setting DialogResult closes the window and makes ShowDialog return true.
            this.DialogResult = true;
        }

        private void restoreDefaultsButton_Click(object sender, RoutedEventArgs e)
        {
            // Answering No leaves the dialog open and changes nothing.
            if (MessageBox.Show(UIStrings.RestoreDefaultSettingsConfirm, ApplicationThemes.ProgramTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                ((App)Application.Current).RestoreAppDefaultSettings = true;
                this.DialogResult = true;
            }
        }
    }
}
