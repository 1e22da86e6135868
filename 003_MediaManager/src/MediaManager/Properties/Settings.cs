/*
 * Declares each stored user setting as a typed property over ApplicationSettingsBase's
 * string-keyed store. Every property is user scoped; it reads by casting the boxed value from
 * this["Name"] and writes by assigning it back. When no value is stored, the
 * DefaultSettingValueAttribute text is converted to the property type. One synchronized instance
 * is reached through Default, and changes reach disk only when Save is called on it. The
 * class-level provider attribute routes loading and saving of every property through
 * SettingsFileProvider.
 */
namespace MediaManager.Properties {
    
    
    /// <summary>
    ///   The user settings of Media Manager. They are kept in
    ///   %AppData%\RalvizaMedia\TalmeDor\&lt;assembly name&gt;.settings (SettingsFileProvider), the file that
    ///   restoring the default settings deletes.
    /// </summary>
    [global::System.Configuration.SettingsProvider(typeof(global::MediaManager.Properties.SettingsFileProvider))]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized returns a wrapper whose members lock on each access, so several threads can
        /// share the one instance. It is created once, when the type is first used.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// Every caller reaches this same instance, so a value set in one place is seen everywhere,
        /// and one Save writes all of them.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Each string key must equal its property name, because ApplicationSettingsBase registers
        /// settings under the names of these attributed properties; an unknown key makes the
        /// indexer throw SettingsPropertyNotFoundException. The default here is the culture name
        /// en-US.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("en-US")]
        public string Language {
            get {
                // The stored value comes back as object and is cast to the declared type; values
                // are kept as that type, so the cast matches.
                return ((string)(this["Language"]));
            }
            set {
                // Assigning through the indexer raises SettingChanging and then PropertyChanged
                // and changes only the in-memory value; the file changes only on Save.
                this["Language"] = value;
            }
        }
        
        /// <summary>
        /// The empty default means a new user profile reads "" rather than null.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastLanguageInstalled {
            get {
                return ((string)(this["LastLanguageInstalled"]));
            }
            set {
                this["LastLanguageInstalled"] = value;
            }
        }
        
        /// <summary>
        /// A single free-form string; its layout is set by the code that reads and writes it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string GridColumnInfo {
            get {
                return ((string)(this["GridColumnInfo"]));
            }
            set {
                this["GridColumnInfo"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LogFilePath {
            get {
                return ((string)(this["LogFilePath"]));
            }
            set {
                this["LogFilePath"] = value;
            }
        }
        
        /// <summary>
        /// Flags and levels are uint, so the boxed values unbox only as uint; (int)this["LogFlags"]
        /// would throw InvalidCastException. Both default to 0.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint LogFlags {
            get {
                return ((uint)(this["LogFlags"]));
            }
            set {
                this["LogFlags"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint LogMessageLevel {
            get {
                return ((uint)(this["LogMessageLevel"]));
            }
            set {
                this["LogMessageLevel"] = value;
            }
        }
        
        /// <summary>
        /// The NMC settings repeat the path, flags and level trio, with the same types and
        /// defaults, under their own keys.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NMCLogFilePath {
            get {
                return ((string)(this["NMCLogFilePath"]));
            }
            set {
                this["NMCLogFilePath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint NMCLogFlags {
            get {
                return ((uint)(this["NMCLogFlags"]));
            }
            set {
                this["NMCLogFlags"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint NMCLogMessageLevel {
            get {
                return ((uint)(this["NMCLogMessageLevel"]));
            }
            set {
                this["NMCLogMessageLevel"] = value;
            }
        }
        
        /// <summary>
        /// Splitter positions are stored as strings with the default "0", so callers do the numeric
        /// conversion themselves.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string RendererViewSplitter {
            get {
                return ((string)(this["RendererViewSplitter"]));
            }
            set {
                this["RendererViewSplitter"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string FolderViewSplitterHeight {
            get {
                return ((string)(this["FolderViewSplitterHeight"]));
            }
            set {
                this["FolderViewSplitterHeight"] = value;
            }
        }
        
        /// <summary>
        /// The default text "Infinity" converts to double.PositiveInfinity, which no real window
        /// coordinate or size equals, so a value that was never saved can be told apart from a
        /// saved one. Top, left, height and width all share this default.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Infinity")]
        public double ApplicationTop {
            get {
                return ((double)(this["ApplicationTop"]));
            }
            set {
                this["ApplicationTop"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Infinity")]
        public double ApplicationLeft {
            get {
                return ((double)(this["ApplicationLeft"]));
            }
            set {
                this["ApplicationLeft"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Infinity")]
        public double ApplicationHeight {
            get {
                return ((double)(this["ApplicationHeight"]));
            }
            set {
                this["ApplicationHeight"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Infinity")]
        public double ApplicationWidth {
            get {
                return ((double)(this["ApplicationWidth"]));
            }
            set {
                this["ApplicationWidth"] = value;
            }
        }
        
        /// <summary>
        /// The text "False" is parsed into the bool default false.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ApplicationMaximized {
            get {
                return ((bool)(this["ApplicationMaximized"]));
            }
            set {
                this["ApplicationMaximized"] = value;
            }
        }
        
        /// <summary>
        /// The last-selected IDs all default to an empty string, never null, on a fresh profile.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastSelectedRendererId {
            get {
                return ((string)(this["LastSelectedRendererId"]));
            }
            set {
                this["LastSelectedRendererId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastSelectedServerId {
            get {
                return ((string)(this["LastSelectedServerId"]));
            }
            set {
                this["LastSelectedServerId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastSelectedBookmarkId {
            get {
                return ((string)(this["LastSelectedBookmarkId"]));
            }
            set {
                this["LastSelectedBookmarkId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastSelectedMediaTypeContainerId {
            get {
                return ((string)(this["LastSelectedMediaTypeContainerId"]));
            }
            set {
                this["LastSelectedMediaTypeContainerId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastSelectedContainerForFolderView {
            get {
                return ((string)(this["LastSelectedContainerForFolderView"]));
            }
            set {
                this["LastSelectedContainerForFolderView"] = value;
            }
        }
        
        /// <summary>
        /// The default "MUSIC" is converted by name into MEDIA_ITEM_M_TYPE, so the enum must keep a
        /// member with exactly that name for the default to load.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("MUSIC")]
        public global::PVControlPointManagedLibrary.MEDIA_ITEM_M_TYPE LastSelectedMediaType {
            get {
                return ((global::PVControlPointManagedLibrary.MEDIA_ITEM_M_TYPE)(this["LastSelectedMediaType"]));
            }
            set {
                this["LastSelectedMediaType"] = value;
            }
        }
        
        /// <summary>
        /// Stored as int with the default 0, the first index.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int LastSelectedViewIndex {
            get {
                return ((int)(this["LastSelectedViewIndex"]));
            }
            set {
                this["LastSelectedViewIndex"] = value;
            }
        }
        
        /// <summary>
        /// Renderer and server lists are single strings with empty defaults; their separators and
        /// format are set by the code that fills them.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string HiddenRenderers {
            get {
                return ((string)(this["HiddenRenderers"]));
            }
            set {
                this["HiddenRenderers"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RendererDisplayNames {
            get {
                return ((string)(this["RendererDisplayNames"]));
            }
            set {
                this["RendererDisplayNames"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RendererIconNames {
            get {
                return ((string)(this["RendererIconNames"]));
            }
            set {
                this["RendererIconNames"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string HiddenServers {
            get {
                return ((string)(this["HiddenServers"]));
            }
            set {
                this["HiddenServers"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string HiddenServerItems {
            get {
                return ((string)(this["HiddenServerItems"]));
            }
            set {
                this["HiddenServerItems"] = value;
            }
        }
        
        /// <summary>
        /// Hidden columns are kept separately for each media type, so hiding a column in the music
        /// grid leaves the photo and video grids unchanged.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string HiddenGridColumnsMusic {
            get {
                return ((string)(this["HiddenGridColumnsMusic"]));
            }
            set {
                this["HiddenGridColumnsMusic"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string HiddenGridColumnsPhoto {
            get {
                return ((string)(this["HiddenGridColumnsPhoto"]));
            }
            set {
                this["HiddenGridColumnsPhoto"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string HiddenGridColumnsVideo {
            get {
                return ((string)(this["HiddenGridColumnsVideo"]));
            }
            set {
                this["HiddenGridColumnsVideo"] = value;
            }
        }
        
        /// <summary>
        /// Column order is kept per view, one string each for the flow, folder and playlist editor
        /// grids.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FlowViewGridColumnOrder {
            get {
                return ((string)(this["FlowViewGridColumnOrder"]));
            }
            set {
                this["FlowViewGridColumnOrder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FolderViewGridColumnOrder {
            get {
                return ((string)(this["FolderViewGridColumnOrder"]));
            }
            set {
                this["FolderViewGridColumnOrder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PlaylistEditorViewGridColumnOrder {
            get {
                return ((string)(this["PlaylistEditorViewGridColumnOrder"]));
            }
            set {
                this["PlaylistEditorViewGridColumnOrder"] = value;
            }
        }
        
        /// <summary>
        /// Empty by default.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MMBrand {
            get {
                return ((string)(this["MMBrand"]));
            }
            set {
                this["MMBrand"] = value;
            }
        }
        
        /// <summary>
        /// The theme name defaults to pv.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("pv")]
        public string ThemeName {
            get {
                return ((string)(this["ThemeName"]));
            }
            set {
                this["ThemeName"] = value;
            }
        }
        
        /// <summary>
        /// PreviewOnDoubleClick, ClearQueueOnDragAndDrop and DisableSharedQueues default to false;
        /// ExpandPlaylists below is the only bool here that defaults to true.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PreviewOnDoubleClick {
            get {
                return ((bool)(this["PreviewOnDoubleClick"]));
            }
            set {
                this["PreviewOnDoubleClick"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ClearQueueOnDragAndDrop {
            get {
                return ((bool)(this["ClearQueueOnDragAndDrop"]));
            }
            set {
                this["ClearQueueOnDragAndDrop"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DisableSharedQueues {
            get {
                return ((bool)(this["DisableSharedQueues"]));
            }
            set {
                this["DisableSharedQueues"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ExpandPlaylists {
            get {
                return ((bool)(this["ExpandPlaylists"]));
            }
            set {
                this["ExpandPlaylists"] = value;
            }
        }
        
        /// <summary>
        /// uint, so the count cannot be negative; the default is 100.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public uint NumItemsToAutoAddToQueue {
            get {
                return ((uint)(this["NumItemsToAutoAddToQueue"]));
            }
            set {
                this["NumItemsToAutoAddToQueue"] = value;
            }
        }
        
        /// <summary>
        /// int with the default 5; the unit is set by the code that reads it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int SlideshowInterval {
            get {
                return ((int)(this["SlideshowInterval"]));
            }
            set {
                this["SlideshowInterval"] = value;
            }
        }
        
        /// <summary>
        /// int with the default 1000; unlike the uint count above, a negative value can be stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int MaxCopySize {
            get {
                return ((int)(this["MaxCopySize"]));
            }
            set {
                this["MaxCopySize"] = value;
            }
        }
    }
}
