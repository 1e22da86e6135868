namespace MediaManager.Locale
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// This is a helper class used to provide localization. It uses Markup Extensions to allow the user to set
    /// localized values in the ResourceManager based on their ID string (RC++ ResourceIDs).  You set the localized
    /// value onto the object in the XAML by setting one of the Dependency Properties on this class, e.g.
    /// &lt;TextBlock util:LocalizationProvider.ContentID="GUID".Content="{x:Static util:LocalizationProvider.ContentIDProperty}" />
    /// This resource ID will be replaced with a localized value in the ResourceManager after the xaml is initialized.
    /// </summary>
    public static class LocalizationProvider
    {
        #region Properties
        /// <summary>
        /// Provides the Content of a TextBlock localized value.
        /// </summary>
        public static readonly DependencyProperty ContentIDProperty =
            DependencyProperty.RegisterAttached("ContentID", typeof(string), typeof(LocalizationProvider),
                                                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsArrange,
                                                                              OnContentIDChanged));

        /// <summary>
        /// This static property is not the attached property. Per-element IDs are read and written
        /// only through GetContentID and SetContentID.
        /// </summary>
        public static string ContentID
        {
            get { return ""; }
            set { }
        }

        /// <summary>
        /// Get the Content of a TextBlock localized value.
        /// </summary>
        /// <param name="obj">The DependencyObject to get the Content of</param>
        public static string GetContentID(DependencyObject obj)
        {
            return (string)obj.GetValue(ContentIDProperty);
        }


        /// <summary>
        /// Set the Content of a TextBlock localized value.
        /// </summary>
        /// <param name="obj">The DependencyObject to set the Content on.</param>
        /// <param name="value">The value to set the property to.  This value should be the RC++ ResourceID of the property.</param>
        public static void SetContentID(DependencyObject obj, string value)
        {
            obj.SetValue(ContentIDProperty, value);
        }

        /// <summary>
        /// Provides the Header of a Header element.
        /// </summary>
        public static readonly DependencyProperty HeaderIDProperty =
            DependencyProperty.RegisterAttached("HeaderID", typeof(string), typeof(LocalizationProvider),
                                                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsArrange,
                                                                              OnHeaderIDChanged));

        public static string HeaderID
        {
            get { return ""; }
            set { }
        }

        /// <summary>
        /// Get the Header of a Header element.
        /// </summary>
        /// <param name="obj">The DependencyObject to get the Header of</param>
        public static string GetHeaderID(DependencyObject obj)
        {
            return (string)obj.GetValue(HeaderIDProperty);
        }


        /// <summary>
        /// Set the Header of a Header element.
        /// </summary>
        /// <param name="obj">The DependencyObject to set the Header on.</param>
        /// <param name="value">The value to set the property to.  This value should be the RC++ ResourceID of the property.</param>
        public static void SetHeaderID(DependencyObject obj, string value)
        {
            obj.SetValue(HeaderIDProperty, value);
        }

        /// <summary>
        /// Provides the ToolTip of a ToolTip element.
        /// </summary>
        public static readonly DependencyProperty ToolTipIDProperty =
            DependencyProperty.RegisterAttached("ToolTipID", typeof(string), typeof(LocalizationProvider),
                                                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsArrange,
                                                                              OnToolTipIDChanged));

        public static string ToolTipID
        {
            get { return ""; }
            set { }
        }

        /// <summary>
        /// Get the ToolTip of a ToolTip element.
        /// </summary>
        /// <param name="obj">The DependencyObject to get the ToolTip of.</param>
        public static string GetToolTipID(DependencyObject obj)
        {
            return (string)obj.GetValue(ToolTipIDProperty);
        }


        /// <summary>
        /// Set the ToolTip of a ToolTip element.
        /// </summary>
        /// <param name="obj">The DependencyObject to set the ToolTip on.</param>
        /// <param name="value">The value to set the property to.  This value should be the RC++ ResourceID of the property.</param>
        public static void SetToolTipID(DependencyObject obj, string value)
        {
            obj.SetValue(ToolTipIDProperty, value);
        }

        /// <summary>
        /// Provides the Title of a Title element.
        /// </summary>
        public static readonly DependencyProperty TitleIDProperty =
            DependencyProperty.RegisterAttached("TitleID", typeof(string), typeof(LocalizationProvider),
                                                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsArrange,
                                                                              OnTitleIDChanged));

        public static string TitleID
        {
            get { return ""; }
            set { }
        }

        /// <summary>
        /// Get the Title of a Title element.
        /// </summary>
        /// <param name="obj">The DependencyObject to get the Title of.</param>
        public static string GetTitleID(DependencyObject obj)
        {
            return (string)obj.GetValue(TitleIDProperty);
        }


        /// <summary>
        /// Set the Title of a Title element.
        /// </summary>
        /// <param name="obj">The DependencyObject to set the Title on.</param>
        /// <param name="value">The value to set the property to.  This value should be the RC++ ResourceID of the property.</param>
        public static void SetTitleID(DependencyObject obj, string value)
        {
            obj.SetValue(TitleIDProperty, value);
        }
        #endregion

        #region Handlers
        private static void OnContentIDChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj == null) 
            {
                throw new ArgumentNullException("obj");
            }

            var resourceManager = UIStrings.ResourceManager;
            string localizedValue = null;

            try
            {
                // GetString throws ArgumentNullException when the new ID is null, for example when
                // the property is cleared. Resource load failures also throw. Both are swallowed
                // here and leave localizedValue null. The lookup uses CurrentCulture, not
                // CurrentUICulture, so a language switch must change CurrentCulture.
                localizedValue = resourceManager.GetString(e.NewValue as string, System.Globalization.CultureInfo.CurrentCulture);
            }
            catch (Exception)
            {
            }

            // A key missing from UIStrings also gives null. The element then keeps whatever text
            // it already had and is not, or no longer, registered for later culture updates.
            if (localizedValue != null)
            {
                if (obj is TextBox)
                {
                    obj.SetValue(TextBox.TextProperty, localizedValue);
                }
                else if (obj is TextBlock)
                {
                    obj.SetValue(TextBlock.TextProperty, localizedValue);
                }
                else if (obj is ContentControl)
                {
                    obj.SetValue(ContentControl.ContentProperty, localizedValue);
                }
                else
                {
                    // Unlike the other handlers, which silently ignore unsupported types, a
                    // ContentID on anything other than TextBox, TextBlock or ContentControl throws
                    // here. The object is then not registered.
                    throw new InvalidCastException(String.Format("Type '{0}' does not derive from type 'ContentControl'.", obj.GetType().FullName));
                }

                // save off so we can update them when culture changes; held weakly, so a closed
                // element can still be collected, and entries of collected ones are dropped here
                if (!_contentObjects.Exists(r => r.Target == obj))
                {
                    _contentObjects.RemoveAll(r => !r.IsAlive);
                    _contentObjects.Add(new WeakReference(obj));
                }
            }
            else
            {
                // A cleared or missing key drops the element, so no refresh looks up a null key.
                _contentObjects.RemoveAll(r => r.Target == obj);
            }
        }

        private static void OnHeaderIDChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            var resourceManager = UIStrings.ResourceManager;
            string localizedValue = null;

            try
            {
                localizedValue = resourceManager.GetString(e.NewValue as string, System.Globalization.CultureInfo.CurrentCulture);
            }
            catch (Exception)
            {
            }


            if (localizedValue != null)
            {
                // GridViewColumn and DataGridColumn are not visual elements but still accept
                // attached properties. Any other type returns before registration, so it is never
                // refreshed.
                if (obj is HeaderedContentControl)
                {
                    obj.SetValue(HeaderedContentControl.HeaderProperty, localizedValue);
                }
                else if (obj is HeaderedItemsControl)
                {
                    obj.SetValue(HeaderedItemsControl.HeaderProperty, localizedValue);    
                }
                else if (obj is GridViewColumn)
                {
                    obj.SetValue(GridViewColumn.HeaderProperty, localizedValue); 
                }
                else if (obj is DataGridColumn)
                {
                    obj.SetValue(DataGridColumn.HeaderProperty, localizedValue);
                }
                else
                {
                    return;
                }

                // save off so we can update them when culture changes; held weakly, so a closed
                // element can still be collected, and entries of collected ones are dropped here
                if (!_headerObjects.Exists(r => r.Target == obj))
                {
                    _headerObjects.RemoveAll(r => !r.IsAlive);
                    _headerObjects.Add(new WeakReference(obj));
                }
            }
        }

        private static void OnToolTipIDChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            var resourceManager = UIStrings.ResourceManager;
            string localizedValue = null;

            try
            {
                localizedValue = resourceManager.GetString(e.NewValue as string, System.Globalization.CultureInfo.CurrentCulture);
            }
            catch (Exception)
            {
            }

            if (localizedValue != null)
            {
                // Only ContentControl gets a localized tooltip. A ToolTipID on a TextBlock or
                // other element is looked up and then silently dropped.
                if (obj is ContentControl)
                {
                    obj.SetValue(FrameworkElement.ToolTipProperty, localizedValue);
                }
                else
                {
                    return;
                }

                // save off so we can update them when culture changes; held weakly, so a closed
                // element can still be collected, and entries of collected ones are dropped here
                if (!_toolTipObjects.Exists(r => r.Target == obj))
                {
                    _toolTipObjects.RemoveAll(r => !r.IsAlive);
                    _toolTipObjects.Add(new WeakReference(obj));
                }
            }
        }

        private static void OnTitleIDChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            var resourceManager = UIStrings.ResourceManager;
            string localizedValue = null;

            try
            {
                localizedValue = resourceManager.GetString(e.NewValue as string, System.Globalization.CultureInfo.CurrentCulture);
            }
            catch (Exception)
            {
            }

            if (localizedValue != null)
            {
                // Only a Window receives a TitleID. Other types are ignored and not registered.
                if (obj is Window)
                {
                    obj.SetValue(Window.TitleProperty, localizedValue);
                }
                else
                {
                    return;
                }

                // save off so we can update them when culture changes; held weakly, so a closed
                // element can still be collected, and entries of collected ones are dropped here
                if (!_titleObjects.Exists(r => r.Target == obj))
                {
                    _titleObjects.RemoveAll(r => !r.IsAlive);
                    _titleObjects.Add(new WeakReference(obj));
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Call this method after you've switched locales in the ResourceManager to update all objects
        /// that have been set to a localized value.
        /// </summary>
        public static void UpdateAllObjects()
        {
            // Every update writes dependency properties, so this must run on the thread that owns
            // the registered elements. An element only reaches these lists after one successful
            // lookup. A collected element gives null, which matches no type test and is skipped.
            foreach (var dObj in _contentObjects)
            {
                UpdateContentObject(dObj.Target as DependencyObject);
            }

            foreach (var dObj in _headerObjects)
            {
                UpdateHeaderObject(dObj.Target as DependencyObject);
            }

            foreach (var dObj in _toolTipObjects)
            {
                UpdateToolTipObject(dObj.Target as DependencyObject);
            }

            foreach (var dObj in _titleObjects)
            {
                UpdateTitleObject(dObj.Target as DependencyObject);
            }
        }

        /// <summary>
        /// Here the lookup is not wrapped in try/catch. Clearing the ID to null unregisters the
        /// element, so no null ID reaches GetString here. A key missing in the new culture sets the
        /// text to null.
        /// </summary>
        private static void UpdateContentObject(DependencyObject obj)
        {
            var resourceManager = UIStrings.ResourceManager;
            var id = "";
            var val = "";

            // TextBlock, TextBox and ContentControl are unrelated types, so the test order here
            // does not have to match the order in OnContentIDChanged.
            if (obj is TextBlock)
            {
                id = obj.GetValue(ContentIDProperty) as string;
                val = resourceManager.GetString(id, System.Globalization.CultureInfo.CurrentCulture);
                obj.SetValue(TextBlock.TextProperty, val);
                return;
            }
            if (obj is TextBox)
            {
                id = obj.GetValue(ContentIDProperty) as string;
                val = resourceManager.GetString(id, System.Globalization.CultureInfo.CurrentCulture);
                obj.SetValue(TextBox.TextProperty, val);
                return;
            }
            if (obj is ContentControl)
            {
                id = obj.GetValue(ContentIDProperty) as string;
                val = resourceManager.GetString(id, System.Globalization.CultureInfo.CurrentCulture);
                obj.SetValue(ContentControl.ContentProperty, val);
                return;
            }
        }

        private static void UpdateHeaderObject(DependencyObject obj)
        {
            var resourceManager = UIStrings.ResourceManager;
            var id = "";
            var val = "";

            if (obj is HeaderedContentControl)
            {
                id = obj.GetValue(HeaderIDProperty) as string;
                val = resourceManager.GetString(id, System.Globalization.CultureInfo.CurrentCulture);
                obj.SetValue(HeaderedContentControl.HeaderProperty, val);
                return;
            }

            if (obj is HeaderedItemsControl)
            {
                id = obj.GetValue(HeaderIDProperty) as string;
                val = resourceManager.GetString(id, System.Globalization.CultureInfo.CurrentCulture);
                obj.SetValue(HeaderedItemsControl.HeaderProperty, val);
                return;
            }

            if (obj is GridViewColumn)
            {
                id = obj.GetValue(HeaderIDProperty) as string;
                val = resourceManager.GetString(id, System.Globalization.CultureInfo.CurrentCulture);
                obj.SetValue(GridViewColumn.HeaderProperty, val);
                return;
            }

            if (obj is DataGridColumn)
            {
                id = obj.GetValue(HeaderIDProperty) as string;
                val = resourceManager.GetString(id, System.Globalization.CultureInfo.CurrentCulture);
                obj.SetValue(DataGridColumn.HeaderProperty, val);
                return;
            }
        }

        private static void UpdateToolTipObject(DependencyObject obj)
        {
            var resourceManager = UIStrings.ResourceManager;
            var id = "";
            var val = "";

            if (obj is ContentControl)
            {
                id = obj.GetValue(ToolTipIDProperty) as string;
                val = resourceManager.GetString(id, System.Globalization.CultureInfo.CurrentCulture);
                obj.SetValue(FrameworkElement.ToolTipProperty, val);
                return;
            }
        }

        private static void UpdateTitleObject(DependencyObject obj)
        {
            var resourceManager = UIStrings.ResourceManager;
            var id = "";
            var val = "";

            if (obj is Window)
            {
                id = obj.GetValue(TitleIDProperty) as string;
                val = resourceManager.GetString(id, System.Globalization.CultureInfo.CurrentCulture);
                obj.SetValue(Window.TitleProperty, val);
                return;
            }
        }

        #endregion

        #region Private Variables
        private static List<WeakReference> _contentObjects = null;
        private static List<WeakReference> _headerObjects = null;
        private static List<WeakReference> _toolTipObjects = null;
        private static List<WeakReference> _titleObjects = null;

        /// <summary>
        /// The lists are created during type initialization, which finishes before any SetValue can
        /// invoke a changed handler. The handlers can therefore rely on them being non-null.
        /// </summary>
        static LocalizationProvider()
        {
            _contentObjects = new List<WeakReference>();
            _headerObjects = new List<WeakReference>();
            _toolTipObjects = new List<WeakReference>();
            _titleObjects = new List<WeakReference>();
        }
        #endregion
    }
}
