namespace Renderer.Properties
{
    /// <summary>
    /// The renderer's user settings, saved per user.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Culture name for the UI and number formats.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("en-US")]
        public string Language
        {
            get { return ((string)(this["Language"])); }
            set { this["Language"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LogFilePath
        {
            get { return ((string)(this["LogFilePath"])); }
            set { this["LogFilePath"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint LogFlags
        {
            get { return ((uint)(this["LogFlags"])); }
            set { this["LogFlags"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public uint LogMessageLevel
        {
            get { return ((uint)(this["LogMessageLevel"])); }
            set { this["LogMessageLevel"] = value; }
        }

        /// <summary>
        /// The name the renderer is advertised under.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("RalvizaPlayer")]
        public string RendererName
        {
            get { return ((string)(this["RendererName"])); }
            set { this["RendererName"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NMCLogFilePath
        {
            get { return ((string)(this["NMCLogFilePath"])); }
            set { this["NMCLogFilePath"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint NMCLogFlags
        {
            get { return ((uint)(this["NMCLogFlags"])); }
            set { this["NMCLogFlags"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public uint NMCLogMessageLevel
        {
            get { return ((uint)(this["NMCLogMessageLevel"])); }
            set { this["NMCLogMessageLevel"] = value; }
        }

        /// <summary>
        /// Width of the queue column, a double written in the culture of Language.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("220")]
        public string QueueSplitterWidth
        {
            get { return ((string)(this["QueueSplitterWidth"])); }
            set { this["QueueSplitterWidth"] = value; }
        }

        /// <summary>
        /// "Version Galrotro", "Version Elrivik" or "Version Zentevik"; anything else is PV.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Version PV")]
        public string MMBrand
        {
            get { return ((string)(this["MMBrand"])); }
            set { this["MMBrand"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("pv")]
        public string ThemeName
        {
            get { return ((string)(this["ThemeName"])); }
            set { this["ThemeName"] = value; }
        }
    }
}
