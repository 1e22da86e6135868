/*
 * Supplies the fixed set of supported culture codes, each paired with a display name, in a set
 * order starting with en-US.
 */
using System.Collections.Generic;

namespace Renderer.Locale
{
  class Locales
  {
    /// <summary>
    /// creates a list of supported locales
    /// </summary>
    /// <returns></returns>
    public static List<KeyValuePair<string, string>> LocaleList()
    {
      // A new list is built on every call, so a caller can change its copy without affecting later
      // calls.
      return new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>("en-US", "English"),
        new KeyValuePair<string, string>("es-ES", "Español"),
        new KeyValuePair<string, string>("it-IT", "Italien"),
        new KeyValuePair<string, string>("fr-FR", "Français"),
        new KeyValuePair<string, string>("de-DE", "Deutsch"),
        new KeyValuePair<string, string>("nl-NL", "Néerlandais"),
        new KeyValuePair<string, string>("ru-RU", "Russe"),
        new KeyValuePair<string, string>("ja-JP", "Japonais"),
      };

    }
  }
}
