/*
 * Stores the program's settings for the .NET settings system in an XML file under the user's
 * roaming application-data folder. Each read loads the whole file into a name-to-text dictionary
 * through Load and gives every requested property its stored text. A property absent from the file
 * gets no serialized value, so the settings base falls back to the property's default. Each write
 * reloads the file, merges the changed values into it and rewrites the whole file. No state is
 * kept between calls: FilePath and the file contents are worked out afresh on every call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Xml;

namespace MediaManager.Properties
{
    /// <summary>
    /// Keeps the settings in %AppData%\RalvizaMedia\TalmeDor\&lt;assembly name&gt;.settings, one
    /// &lt;setting name="..."&gt;value&lt;/setting&gt; element each. A setting missing from the file
    /// has its default value, so deleting the file restores all defaults.
    /// </summary>
    internal sealed class SettingsFileProvider : SettingsProvider
    {
        public override string ApplicationName
        {
            // The name always follows the entry assembly.
            get { return Assembly.GetEntryAssembly().GetName().Name; }
            // Assignments are ignored.
            set { }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            // ProviderBase.Initialize rejects a null or empty name, so a fixed name stands in for
            // it.
            base.Initialize(string.IsNullOrEmpty(name) ? "SettingsFileProvider" : name, config);
        }

        public static string FilePath
        {
            get
            {
                // For an entry assembly named MediaManager, this gives
                // <AppData>\RalvizaMedia\TalmeDor\MediaManager.settings.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalvizaMedia", "TalmeDor",
                                    Assembly.GetEntryAssembly().GetName().Name + ".settings");
            }
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            Dictionary<string, string> stored = Load();
            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                // Every property is forced to string form, whatever its own attribute says, so the
                // plain text kept in the file round-trips through the property's type converter.
                property.SerializeAs = SettingsSerializeAs.String;
                SettingsPropertyValue value = new SettingsPropertyValue(property);
                string text;
                // When no entry is found, SerializedValue stays unset and reading the value later
                // yields the property's default.
                if (stored.TryGetValue(property.Name, out text))
                {
                    value.SerializedValue = text;
                }
                value.IsDirty = false;
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            // Reloading first keeps entries for settings that are not in this collection, because
            // the file is rewritten whole below.
            Dictionary<string, string> stored = Load();
            foreach (SettingsPropertyValue value in collection)
            {
                // A null serialized value removes the entry, so the next read gives the property's
                // default.
                string text = value.SerializedValue as string;
                if (text == null)
                    stored.Remove(value.Name);
                else
                    stored[value.Name] = text;
                value.IsDirty = false;
            }

            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.Indent = true;
            // XmlWriter.Create overwrites any existing file.
            using (XmlWriter writer = XmlWriter.Create(path, writerSettings))
            {
                writer.WriteStartElement("settings");
                foreach (KeyValuePair<string, string> entry in stored)
                {
                    writer.WriteStartElement("setting");
                    writer.WriteAttributeString("name", entry.Key);
                    // WriteString escapes markup characters, and Load reads them back unescaped
                    // through InnerText.
                    writer.WriteString(entry.Value);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> stored = new Dictionary<string, string>();
            string path = FilePath;
            // With no file, every property falls back to its default.
            if (!File.Exists(path))
                return stored;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                // Only direct children of the root named setting are read. If a name appears
                // twice, the later element wins.
                foreach (XmlElement element in doc.DocumentElement.SelectNodes("setting"))
                {
                    stored[element.GetAttribute("name")] = element.InnerText;
                }
            }
            catch (XmlException)
            {
                // an unreadable file gives the defaults, and the next save replaces it
            }
            // Only malformed XML is swallowed; other I/O errors reach the caller.
            return stored;
        }
    }
}
