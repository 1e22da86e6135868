/*
 * Chooses and loads the application's theme resources. The static constructor maps the MMBrand
 * setting to an ApplicationVersion, and the private Version setter turns that into a theme folder
 * name. Assigning CurrentTheme loads that folder's Dictionary.xaml into the application resources
 * and saves the name to settings. Reading CurrentTheme returns the saved setting, which only
 * changes after a load succeeds.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Renderer.Themes
{
    static class ApplicationThemes
    {
        public enum ApplicationVersion
        {
            Unknown,
            PV,
            Galrotro,
            Elrivik,
            Zentevik
        }

        private static ResourceDictionary dictionary;
        /// <summary>
        /// Starts as Unknown, so the first assignment in the static constructor always differs from
        /// it and triggers a theme load.
        /// </summary>
        private static ApplicationVersion version = ApplicationVersion.Unknown;

        static ApplicationThemes()
        {
            // Any setting value other than the three listed strings, including null, falls back to
            // PV.
            switch (Properties.Settings.Default.MMBrand)
            {
                case "Version Galrotro":
                    Version = ApplicationVersion.Galrotro;
                    break;
                case "Version Elrivik":
                    Version = ApplicationVersion.Elrivik;
                    break;
                case "Version Zentevik":
                    Version = ApplicationVersion.Zentevik;
                    break;
                default:
                    Version = ApplicationVersion.PV;
                    break;
            }
        }

        public static ApplicationVersion Version
        {
            get { return version; }

            private set
            {
                // Assigning the version it already has does nothing, so the theme dictionary is
                // not reloaded.
                if (version != value)
                {
                    version = value;
                    switch (version)
                    {
                        case ApplicationVersion.Galrotro:
                            CurrentTheme = "galrotro";
                            break;
                        case ApplicationVersion.Elrivik:
                            CurrentTheme = "elrivik";
                            break;
                        case ApplicationVersion.Zentevik:
                            CurrentTheme = "zentevik";
                            break;
                        default:
                            CurrentTheme = "pv";
                            break;
                    }
                }
            }
        }

        public static string CurrentTheme
        {
            get { return Properties.Settings.Default.ThemeName; }

            set
            {
                // If loading fails, the exception is swallowed before the merged dictionaries or
                // the saved ThemeName are touched.
                try
                {
                    Uri uri = new Uri("Themes/" + value + "/Dictionary.xaml", UriKind.Relative);
                    // Load the dictionary
                    dictionary = (ResourceDictionary)Application.LoadComponent(uri);

                    // Clean and add the new dictionary to the application
                    Application.Current.Resources.MergedDictionaries.Clear();
                    Application.Current.Resources.MergedDictionaries.Add(dictionary);

                    Properties.Settings.Default.ThemeName = value;
                    Properties.Settings.Default.Save();

                }
                catch (Exception)
                {
                }
            }
        }

        public static List<KeyValuePair<string, string>> ThemeList()
        {
            // Returns a single entry that pairs the saved theme name with the label Default Theme.
            return new List<KeyValuePair<string, string>>
            {                
                new KeyValuePair<string, string>(ApplicationThemes.CurrentTheme, "Default Theme"),
            };
        }
    }
}
