/*
 * Picks a branded product version from the saved brand setting and derives from it the theme
 * folder, server name and web links the UI shows. The static constructor sets Version first, and
 * its setter assigns CurrentTheme. That loads the theme's resource dictionary, makes it the
 * application's only merged dictionary and saves the theme name. The loaded dictionary is shared
 * state: GetString, GetStringID and ShowSplashScreen read keys from it, so they depend on a theme
 * having loaded. The constructor then works out the program title from the executing assembly.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MediaManager.Properties;
using Ralviza.Controls;

namespace MediaManager.Themes
{
	//
	// Helps making decisions depending on the loaded theme
	//
	internal static class ApplicationThemes
	{
		/// <summary>
		/// Theme dictionary from the last successful load; it stays null until one succeeds and
		/// keeps the previous dictionary if a later LoadComponent or cast fails.
		/// </summary>
		private static ResourceDictionary dictionary;

		// Some variables that are dependent on the product version
		public enum ApplicationVersion
		{
			Unknown,
			PV,
			Galrotro,
			Elrivik,
			Zentevik,
		}
		
		private static ApplicationVersion version = ApplicationVersion.Unknown;
		/// <summary>
		/// The setter acts only on a change. Because the field starts at Unknown and the
		/// constructor always assigns another value, the first assignment always loads a theme; PV
		/// and any unlisted value fall to the pv folder.
		/// </summary>
		public static ApplicationVersion Version
		{
			get { return version; }
			private set
			{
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
				// Reads the saved setting rather than the dictionary, so after a failed load it
				// still returns the last name that was applied.
				get { return Settings.Default.ThemeName; }
				set
				{
					try
					{
						// The value names a folder, e.g. "elrivik" gives
						// "/Themes/elrivik/Dictionary.xaml".
						Uri uri = new Uri("/Themes/" + value + "/Dictionary.xaml", UriKind.Relative);

						dictionary = (ResourceDictionary)Application.LoadComponent(uri);
						// Clearing first leaves the theme dictionary as the only merged
						// dictionary, so keys from a previously loaded theme no longer resolve.
						Application.Current.Resources.MergedDictionaries.Clear();
						Application.Current.Resources.MergedDictionaries.Add(dictionary);
						// Saved only after the dictionary is merged, so a theme whose file fails
						// to load is never persisted.
						Settings.Default.ThemeName = value;
						Settings.Default.Save();

						string theSplash = (string)dictionary["splashScreen"];
						// The one-argument Uri constructor needs an absolute URI, and a missing
						// entry gives null. Either failure is swallowed after the theme is already
						// applied and saved, leaving LargeRenderersUri at its earlier value.
						LargeRenderersUri = new Uri((string)dictionary["largeRenderers"]);
					}

					catch (Exception)
					{
						//failed to set theme (probably due to a bad theme file)
					}
				}
		}

		// Name of server application
		//
		public static string ServerName
		{
			get
			{
				string serverName = null;

				// Unknown and PV both fall to the default name.
				switch (version)
				{
					case ApplicationVersion.Galrotro:
						serverName = "Galrotro Media Manager Server";
						break;

					case ApplicationVersion.Elrivik:
						serverName = "VelnoLor";
						break;

					case ApplicationVersion.Zentevik:
						serverName = "Zentevik MediaServer";
						break;

                                        default:
						serverName = "RalvizaServer";
						break;
				}

				return serverName;
			}
		}

		public static string TechnicalSupportURL
		{
			get
			{
				string supportURL = null;

				// With only a default case, every version gets the same link.
				switch (version)
				{
                            default:
                                // The URL is same for all rebranded versions
                                supportURL = "http://www.ralviza.example/support/index.aspx";
                                break;
				}

				return supportURL;
			}
		}

		// Forum URL
		public static string TalmeDorForumURL
		{
			get
			{
				string forumURL = null;

				switch (version)
				{
					case ApplicationVersion.Elrivik:
						forumURL = "http://www.elrivik.example";
						break;

					case ApplicationVersion.Zentevik:
						forumURL = "http://www.supportforum.zentevik.example";
						break;

                                        default:
						forumURL = "http://community.ralviza.example/ralviza";
						break;
				}

				return forumURL;
			}
		}

		public static string CheckForUpdatesURL
		{
			get
			{
				string checkUpdateURL = null;

				switch (version)
				{
                                    default:
                                        // The URL is same for all rebranded versions
                                        checkUpdateURL = "http://www.ralviza.example/support/downloads.aspx";
                                        break;
				}

				return checkUpdateURL;
			}
		}

		// Product info URL
		public static string ProductInfoURL
		{
			get
			{
				string pInfoURL = null;

				switch (version)
				{
                                        default:
						// The URL is same for all cases
						pInfoURL = "http://www.ralviza.example/";
						break;
				}

				return pInfoURL;
			}

		}

                /// <summary>
                /// Two-step lookup: the theme dictionary maps the key to a resource ID, which is
                /// then looked up in the localized UI strings for the current culture. This lets
                /// each theme point the same key at different text.
                /// </summary>
                public static string GetString(string key)
		{
			return Locale.UIStrings.ResourceManager.GetString(GetStringID(key), 
					System.Globalization.CultureInfo.CurrentCulture);
		}

                // Contact us URL
                //
		public static string ContactUsURL
		{
			get
			{
				string contactUsURL = null;

				switch (version)
				{
					case ApplicationVersion.Elrivik:
						contactUsURL = "http://www.elrivik.example";
						break;

					case ApplicationVersion.Zentevik:
						contactUsURL = "http://www.support.zentevik.example";
						break;

                                       default:
						contactUsURL = "http://ralviza.example/help/";
						break;
				}

				return contactUsURL;
			}
		}

		/// <summary>
		/// The resource dictionary indexer gives null for a key the theme lacks, so callers then
		/// pass null on.
		/// </summary>
		public static string GetStringID(string key)
		{
			return (string)dictionary[key];
		}

		public static void ShowSplashScreen()
		{
			try
			{
				// Get the splash screen filename from dictionary
				string splTheme = (string)dictionary["splashScreen"];

				// Show the splash screen without fading
				SplashScreen spl = new SplashScreen(splTheme);
				// The arguments are autoClose and topMost: the screen closes itself once the
				// application has loaded and stays above other windows.
				spl.Show(true, true);
			}

			catch (Exception)
			{
				//failed to show the splash screen
			}
		}

		/// <summary>
		/// A single entry pairs the current theme's folder name with its display label.
		/// </summary>
		public static List<KeyValuePair<string, string>> ThemeList()
		{
			return new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>(ApplicationThemes.CurrentTheme , "Default Theme")
			};
		}

		public static string assemblyTitle;
		public static string ProgramTitle
		{
			get { return assemblyTitle; }
		}

		/// <summary>
		/// Runs before any static member is first used, so the brand is applied and a theme
		/// dictionary loaded before any caller reads from it.
		/// </summary>
		static ApplicationThemes()
		{
			switch (Settings.Default.MMBrand)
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

			try
			{
				string exePath = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
				// Fallback title is the executable's file name without extension; a code base
				// ending in MediaManager.exe gives MediaManager.
				assemblyTitle = System.IO.Path.GetFileNameWithoutExtension(exePath);

				object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false);
                                if (attributes.Length > 0)
                                {
                                    System.Reflection.AssemblyTitleAttribute assemblyTitleAttribute = (System.Reflection.AssemblyTitleAttribute)attributes[0];
                                    // An empty title attribute keeps the file-name fallback, and
                                    // any exception here leaves whatever title was set so far,
                                    // possibly null.
                                    if (assemblyTitleAttribute.Title != "")
                                    {
                                        assemblyTitle = assemblyTitleAttribute.Title;
                                    }
                                }
			}

                        catch (System.Exception)
			{
			}
		}

		public static Uri LargeRenderersUri {get; private set;}
	}
}
