using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Resources;
using MediaManager.Properties;
using MediaManager.Locale;
using System.Globalization;


namespace MediaManager.Themes
{
	static class ApplicationThemes
	{
		public static string assemblyTitle;
		private static ResourceDictionary dictionary = null;

		public enum ApplicationVersion
		{
			Unknown=0,
			PV,
			Galrotro,
			Elrivik,
			Zentevik
		}

		private static ApplicationVersion version = ApplicationVersion.Unknown;

		/// <summary>
		/// The first use of this class runs this. Application.Current must already exist; otherwise
		/// the theme merge throws and the exception is swallowed inside CurrentTheme.
		/// </summary>
		static ApplicationThemes() 
		{
		    string brand = MediaManager.Properties.Settings.Default.MMBrand;

		    if (brand == "Version Galrotro")
				Version = ApplicationVersion.Galrotro;
 			else if (brand == "Version Elrivik")
				Version = ApplicationVersion.Elrivik;
 			else if (brand == "Version Zentevik")
				Version = ApplicationVersion.Zentevik;
			else
				Version = ApplicationVersion.PV;

				

			#region Get Assembly Title
			try
 {
				// CodeBase is a file URI; its file name without extension is the fallback when no
				// non-empty AssemblyTitle exists.
				assemblyTitle = System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
				object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
				if (attributes.Length > 0)
				{
					AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
					if (titleAttribute.Title != "")
						assemblyTitle = titleAttribute.Title;
				}
			}
			catch (Exception)
			{
			}
			#endregion Get Assembly Title
		}

		public static ApplicationVersion Version
		{
			get
			{
				return version;
			}
			private set
			{
				// The version starts as Unknown and the constructor always picks a known one, so
				// the theme loads exactly once at startup; assigning the same version again
				// reloads nothing.
				if (version != value)
				{
					version = value;

					switch (version)
					{
						case ApplicationVersion.Galrotro: CurrentTheme = "galrotro"; break;
						case ApplicationVersion.Elrivik: CurrentTheme = "elrivik"; break;
						case ApplicationVersion.Zentevik: CurrentTheme = "zentevik"; break;
						default: CurrentTheme = "pv"; break;
					}
				}
			}
		}

		public static string CurrentTheme
		{
			get
			{
				return MediaManager.Properties.Settings.Default.ThemeName;
			}
			set
			{
				try
				{
					// For example "elrivik" maps to "/Themes/elrivik/Dictionary.xaml" in the
					// application's resources.
					Uri uri = new Uri("/Themes/" + value + "/Dictionary.xaml", UriKind.Relative);

					dictionary = (ResourceDictionary)Application.LoadComponent(uri);

					// Clear drops every merged dictionary, so only the theme dictionary remains
					// afterwards.
					Application.Current.Resources.MergedDictionaries.Clear();

					Application.Current.Resources.MergedDictionaries.Add(dictionary);

					// The name is saved only after the load and merge succeed, so the getter
					// returns the last theme that loaded, not the last one requested.
					MediaManager.Properties.Settings.Default.ThemeName = value;

					MediaManager.Properties.Settings.Default.Save();

					//Load theme specific variables
					string val = (string)dictionary["splashScreen"];

					// The value must be an absolute URI string; otherwise this throws, is
					// swallowed, and LargeRenderersUri keeps its earlier value.
					LargeRenderersUri = new Uri((string)dictionary["largeRenderers"]);

				}
				catch (Exception ex)
				{
					ex.ToString();
				}
			}
		}

		public static string TechnicalSupportURL
		{
			get
			{
				string url = null;
				switch (version)
				{
					case ApplicationVersion.PV:
					case ApplicationVersion.Galrotro:
						url = "http://www.mediavendor.example/support/index.aspx";
						break;

					default:
						url = "http://www.mediavendor.example/support/index.aspx";
						break;
				}
				return url;
			}
		}

		/// <summary>
		/// Elrivik and Zentevik get their own forums; PV, Galrotro and Unknown share the default.
		/// </summary>
		public static string TalmeDorForumURL
		{
			get
			{
				string url = null;
				switch (version)
				{
					case ApplicationVersion.Elrivik:
						url = "http://www.displaybrand.example";
						break;

					case ApplicationVersion.Zentevik:
						url = "http://supportforum.homebrand.example";
						break;

					default:
						url = "http://community.mediavendor.example/forum"; 
						break;
				}
				return url;
			}
		}


		public static string CheckForUpdatesURL
		{
			get
			{
				string url = null;
				switch (version)
				{
					case ApplicationVersion.PV:
					case ApplicationVersion.Galrotro:
						url = "http://www.mediavendor.example/support/downloads.aspx";
						break;

					default:
						url = "http://www.mediavendor.example/support/downloads.aspx";
						break;
				}
				return url;
			}
		}

		public static string ProductInfoURL
		{
			get
			{
				string url = null;
				switch (version)
				{
					case ApplicationVersion.PV:
					case ApplicationVersion.Galrotro:
						url = "http://www.mediavendor.example/";
						break;

					default:
						url = "http://www.mediavendor.example/";
						break;
				}
				return url;
			}
		}

		public static string ContactUsURL
		{
			get
			{
				string url = null;
				switch (version)
				{
					case ApplicationVersion.Elrivik:
						url = "http://www.displaybrand.example";
						break;

					case ApplicationVersion.Zentevik:
						url = "http://support.homebrand.example";
						break;

					default:
						url = "http://www.mediavendor.example/ContactUs.aspx";
						break;
				}
				return url;
			}
		}

		public static void ShowSplashScreen()
		{
			try
			{
				string splashUriString = (string)dictionary["splashScreen"];

				System.Windows.SplashScreen splashScreen = new System.Windows.SplashScreen(splashUriString);
				// autoClose lets WPF close the splash once the application has loaded; any failure
				// just means no splash.
				splashScreen.Show(autoClose: true, topMost: true);


			}
			catch (Exception ex)
			{
				ex.ToString();
			}
		}

		public static List<KeyValuePair<string, string>> ThemeList()
		{
			return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(CurrentTheme, "Default Theme")
            };
		}

		public static string ProgramTitle
		{
			get
			{
				return assemblyTitle;
			}
		}

		public static Uri LargeRenderersUri
		{
			get;
			private set;
		}

		/// <summary>
		/// Two lookups: the theme dictionary maps key to a resource ID, and UIStrings resolves that
		/// ID for the current culture.
		/// </summary>
		public static string GetString(string key)
		{
			return UIStrings.ResourceManager.GetString(GetStringID(key), CultureInfo.CurrentCulture);
		}

		public static string GetStringID(string key)
		{
			return (string) dictionary[key];
		}
	}
}
