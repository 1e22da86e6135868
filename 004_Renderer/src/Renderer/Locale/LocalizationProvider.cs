using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
namespace Renderer.Locale
{
    public static class LocalizationProvider
    {
        /// <summary>
        /// Represents text content of an element, with the intent of localization.
        /// </summary>
        public static readonly DependencyProperty ContentIDProperty =
            DependencyProperty.RegisterAttached("ContentID", typeof(String), typeof(LocalizationProvider), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsArrange, OnContentIDChanged));

        /// <summary>
        /// Represents the text for an element's header, with the intent of localization.
        /// </summary>
        public static readonly DependencyProperty HeaderIDProperty =
            DependencyProperty.RegisterAttached("HeaderID", typeof(String), typeof(LocalizationProvider), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsArrange, OnHeaderIDChanged));

        /// <summary>
        /// Represents the text for an element's tool tip, with the intent of localization.
        /// </summary>
        public static readonly DependencyProperty ToolTipIDProperty =
            DependencyProperty.RegisterAttached("ToolTipID", typeof(String), typeof(LocalizationProvider), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsArrange, OnToolTipIDChanged));

        /// <summary>
        /// Represents the title of an element, with the intent of localization.
        /// </summary>
        public static readonly DependencyProperty TitleIDProperty =
            DependencyProperty.RegisterAttached("TitleID", typeof(String), typeof(LocalizationProvider), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsArrange, OnTitleIDChanged));

        /// <summary>
        /// Each list records the elements whose text was filled in from a resource key, so
        /// UpdateAllObjects can refresh them after a language change. They hold weak references,
        /// so a closed element can be collected; a collected one reads as null and is skipped.
        /// </summary>
        private static List<WeakReference> _contentObjects = null;
        private static List<WeakReference> _headerObjects = null;
        private static List<WeakReference> _toolTipObjects = null;
        private static List<WeakReference> _titleObjects = null;

        /// <summary>
        /// The lists are created once per process here, before any attached property callback can
        /// run.
        /// </summary>
        static LocalizationProvider()
        {
            _contentObjects = new List<WeakReference>();
            _headerObjects = new List<WeakReference>();
            _toolTipObjects = new List<WeakReference>();
            _titleObjects = new List<WeakReference>();
        }

        #region ContentIDProperty

        /// <summary>
        /// This property is designed to be used in XAML usages.  This should never be used in C#.
        /// Use the GetContentID/SetContentID methods instead.
        /// </summary>
        public static string ContentID
        {
            // The getter always returns an empty string and the setter does nothing; WPF reads and
            // writes the attached value through GetContentID and SetContentID, not through this
            // property.
            get { return ""; }
            set { }
        }

        /// <summary>
        /// Loads the text from the string resource for the ContentID property.
        /// </summary>
        /// <param name="obj">DependencyObject to retrieve the ContentID from.</param>
        /// <returns>Localized string for the DependencyObject's ContentID property.</returns>
        public static String GetContentID(DependencyObject obj)
        {
            return (String)obj.GetValue(ContentIDProperty);
        }

        /// <summary>
        /// Sets a string resource for the ContentID property on the DependencyObject.
        /// </summary>
        /// <param name="obj">DependencyObject to set the ContentID on.</param>
        /// <param name="value">String resource ID to use.</param>
        public static void SetContentID(DependencyObject obj, String value)
        {
            obj.SetValue(ContentIDProperty, value);
        }

        #endregion ContentIDProperty

        #region HeaderIDProperty

        /// <summary>
        /// This property is designed to be used in XAML usages.  This should never be used in C#.
        /// Use the GetHeaderID/SetHeaderID methods instead.
        /// </summary>
        public static string HeaderID
        {
            get { return ""; }
            set { }
        }

        /// <summary>
        /// Loads the text from the string resource for the HeaderID property.
        /// </summary>
        /// <param name="obj">DependencyObject to retrieve the HeaderID from.</param>
        /// <returns>Localized string for the DependencyObject's HeaderID property.</returns>
        public static String GetHeaderID(DependencyObject obj)
        {
            return (String)obj.GetValue(HeaderIDProperty);
        }

        /// <summary>
        /// Sets a string resource for the HeaderID property on the DependencyObject.
        /// </summary>
        /// <param name="obj">DependencyObject to set the HeaderID on.</param>
        /// <param name="value">String resource ID to use.</param>
        public static void SetHeaderID(DependencyObject obj, String value)
        {
            obj.SetValue(HeaderIDProperty, value);
        }

        #endregion HeaderIDProperty

        #region ToolTipIDProperty

        /// <summary>
        /// This property is designed to be used in XAML usages.  This should never be used in C#.
        /// Use the GetToolTipID/SetToolTipID methods instead.
        /// </summary>
        public static string ToolTipID
        {
            get { return ""; }
            set { }
        }

        /// <summary>
        /// Loads the text from the string resource for the ToolTipID property.
        /// </summary>
        /// <param name="obj">DependencyObject to retrieve the ToolTipID from.</param>
        /// <returns>Localized string for the DependencyObject's ToolTipID property.</returns>
        public static String GetToolTipID(DependencyObject obj)
        {
            return (String)obj.GetValue(ToolTipIDProperty);
        }

        /// <summary>
        /// Sets a string resource for the ToolTipID property on the DependencyObject.
        /// </summary>
        /// <param name="obj">DependencyObject to set the ToolTipID on.</param>
        /// <param name="value">String resource ID to use.</param>
        public static void SetToolTipID(DependencyObject obj, String value)
        {
            obj.SetValue(ToolTipIDProperty, value);
        }

        #endregion ToolTipIDProperty

        #region TitleIDProperty

        /// <summary>
        /// This property is designed to be used in XAML usages.  This should never be used in C#.
        /// Use the GetTitleID/SetTitleID methods instead.
        /// </summary>
        public static string TitleID
        {
            get { return ""; }
            set { }
        }

        /// <summary>
        /// Loads the text from the string resource for the TitleID property.
        /// </summary>
        /// <param name="obj">DependencyObject to retrieve the TitleID from.</param>
        /// <returns>Localized string for the DependencyObject's TitleID property.</returns>
        public static String GetTitleID(DependencyObject obj)
        {
            return (String)obj.GetValue(TitleIDProperty);
        }

        /// <summary>
        /// Sets a string resource for the TitleID property on the DependencyObject.
        /// </summary>
        /// <param name="obj">DependencyObject to set the TitleID on.</param>
        /// <param name="value">String resource ID to use.</param>
        public static void SetTitleID(DependencyObject obj, String value)
        {
            obj.SetValue(TitleIDProperty, value);
        }

        #endregion TitleIDProperty

        #region OnIDChanged

        /// <summary>
        /// Runs whenever ContentID changes on an element. It looks the key up in the current
        /// culture, writes the text into the element, and registers the element for later
        /// refreshes.
        /// </summary>
        private static void OnContentIDChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            // Strings come from UIStrings, not from the Properties.Resources class.
            ResourceManager uiStringsResources = UIStrings.ResourceManager;
            string resourceValue = null;
            try
            {
                // A null or non-string NewValue makes GetString throw. The catch below absorbs
                // that, so clearing the key leaves the element's current text as it is.
                resourceValue = uiStringsResources.GetString(e.NewValue as string, CultureInfo.CurrentCulture);
            }
            catch (Exception)
            {
                //
                // Eat exceptions for the ResourceManager.GetString method, as it returns null in the case of an invalid key, rather than
                // throwing in exception.  Our scenario does not want an exception if the key is invalid - so we do not
                // set any value, and move on.
                //
            }

            // When the key has no entry, the element is left unchanged and is not, or no longer,
            // registered for refresh.
            if (resourceValue != null)
            {
                // TextBox and TextBlock are checked before ContentControl because neither has a
                // Content property; their text goes into Text instead.
                if (obj is TextBox)
                {
                    obj.SetValue(TextBox.TextProperty, resourceValue);
                }
                else if (obj is TextBlock)
                {
                    obj.SetValue(TextBlock.TextProperty, resourceValue);
                }
                else if (obj is ContentControl)
                {
                    obj.SetValue(ContentControl.ContentProperty, resourceValue);
                }
                else
                {
                    // ContentID on any other element type throws, unlike the header, tool tip and
                    // title handlers, which return quietly.
                    throw new InvalidCastException(String.Format("Type '{0}' does not derive from type 'ContentControl'.", obj.GetType().FullName));
                }

                // Exists keeps each element in the list once, even if its key is set several
                // times, so a refresh updates it only once. Entries of collected elements are
                // dropped when a new one is added.
                if (!_contentObjects.Exists(r => r.Target == obj)) { _contentObjects.RemoveAll(r => !r.IsAlive); _contentObjects.Add(new WeakReference(obj)); };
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

            ResourceManager uiStringsResources = UIStrings.ResourceManager;
            string resourceValue = null;
            try
            {
                resourceValue = uiStringsResources.GetString(e.NewValue as string, CultureInfo.CurrentCulture);
            }
            catch (Exception)
            {
                //
                // Eat exceptions for the ResourceManager.GetString method, as it returns null in the case of an invalid key, rather than
                // throwing in exception.  Our scenario does not want an exception if the key is invalid - so we do not
                // set any value, and move on.
                //
            }

            if (resourceValue != null)
            {
                //
                // First check if the value is a valid HeaderedControl, then check if the value is an instance of a GridViewColumn.
                //
                if (obj is HeaderedContentControl)
                {
                    obj.SetValue(HeaderedContentControl.HeaderProperty, resourceValue);
                }
                else if (obj is HeaderedItemsControl)
                {
                    obj.SetValue(HeaderedItemsControl.HeaderProperty, resourceValue);
                }
                else if (obj is GridViewColumn)
                {
                    obj.SetValue(GridViewColumn.HeaderProperty, resourceValue);
                }
                else if (obj is System.Windows.Controls.DataGridColumn)
                {
                    obj.SetValue(System.Windows.Controls.DataGridColumn.HeaderProperty, resourceValue);
                }
                else
                {
                    return;
                }

                if (!_headerObjects.Exists(r => r.Target == obj)) { _headerObjects.RemoveAll(r => !r.IsAlive); _headerObjects.Add(new WeakReference(obj)); };
            }
        }

        private static void OnToolTipIDChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            ResourceManager uiStringsResources = UIStrings.ResourceManager;
            string resourceValue = null;
            try
            {
                resourceValue = uiStringsResources.GetString(e.NewValue as string, CultureInfo.CurrentCulture);
            }
            catch (Exception)
            {
                //
                // Eat exceptions for the ResourceManager.GetString method, as it returns null in the case of an invalid key, rather than
                // throwing in exception.  Our scenario does not want an exception if the key is invalid - so we do not
                // set any value, and move on.
                //
            }

            if (resourceValue != null)
            {
                if (obj is ContentControl)
                {
                    // The tool tip is set only on ContentControl types, even though ToolTip is
                    // defined on every FrameworkElement.
                    obj.SetValue(FrameworkElement.ToolTipProperty, resourceValue);
                }
                else
                {
                    return;
                }

                if (!_toolTipObjects.Exists(r => r.Target == obj)) { _toolTipObjects.RemoveAll(r => !r.IsAlive); _toolTipObjects.Add(new WeakReference(obj)); };
            }
        }

        private static void OnTitleIDChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            ResourceManager uiStringsResources = UIStrings.ResourceManager;
            string resourceValue = null;
            try
            {
                resourceValue = uiStringsResources.GetString(e.NewValue as string, CultureInfo.CurrentCulture);
            }
            catch (Exception)
            {
                //
                // Eat exceptions for the ResourceManager.GetString method, as it returns null in the case of an invalid key, rather than
                // throwing in exception.  Our scenario does not want an exception if the key is invalid - so we do not
                // set any value, and move on.
                //
            }

            if (resourceValue != null)
            {
                // Only a Window carries a title; other elements are skipped silently.
                if (obj is Window)
                {
                    obj.SetValue(Window.TitleProperty, resourceValue);
                }
                else
                {
                    return;
                }

                if (!_titleObjects.Exists(r => r.Target == obj)) { _titleObjects.RemoveAll(r => !r.IsAlive); _titleObjects.Add(new WeakReference(obj)); };
            }
        }

        #endregion OnIDChanged

        /// <summary>
        /// Iterate through all objects recorded by the localization provider and set
        /// the localized content to the current CurrentCulture.
        /// </summary>
        public static void UpdateAllObjects()
        {
            // Call this after the culture changes. The lists are iterated directly, so an element
            // must not gain a new key or be registered during the loop, or the enumeration throws.
            foreach (WeakReference o in _contentObjects)
            {
                UpdateContentObject(o.Target as DependencyObject);
            }
            foreach (WeakReference o in _headerObjects)
            {
                UpdateHeaderObject(o.Target as DependencyObject);
            }
            foreach (WeakReference o in _toolTipObjects)
            {
                UpdateToolTipObject(o.Target as DependencyObject);
            }
            foreach (WeakReference o in _titleObjects)
            {
                UpdateTitleObject(o.Target as DependencyObject);
            }
        }

        /// <summary>
        /// Unlike the change handler, the refresh does not catch exceptions. Clearing a ContentID
        /// unregisters the element, so no null key reaches it, and a key missing from the new
        /// culture sets the text to null.
        /// </summary>
        private static void UpdateContentObject(DependencyObject obj)
        {
            ResourceManager uiStringsResources = UIStrings.ResourceManager;
            String resourceId = "";
            String resourceValue = "";
            // The type checks here run in a different order from OnContentIDChanged. A TextBox or
            // TextBlock never matches the ContentControl branch, so the result is the same.
            if (obj is TextBlock)
            {
                resourceId = obj.GetValue(ContentIDProperty) as string;
                resourceValue = uiStringsResources.GetString(resourceId, CultureInfo.CurrentCulture);
                obj.SetValue(TextBlock.TextProperty, resourceValue);
            }
            else if (obj is TextBox)
            {
                resourceId = obj.GetValue(ContentIDProperty) as string;
                resourceValue = uiStringsResources.GetString(resourceId, CultureInfo.CurrentCulture);
                obj.SetValue(TextBox.TextProperty, resourceValue);
            }
            else if (obj is ContentControl)
            {
                resourceId = obj.GetValue(ContentIDProperty) as string;
                resourceValue = uiStringsResources.GetString(resourceId, CultureInfo.CurrentCulture);
                obj.SetValue(ContentControl.ContentProperty, resourceValue);
            }
        }

        private static void UpdateHeaderObject(DependencyObject obj)
        {
            ResourceManager uiStringsResources = UIStrings.ResourceManager;
            String resourceId = "";
            String resourceValue = "";
            if (obj is HeaderedContentControl)
            {
                resourceId = obj.GetValue(HeaderIDProperty) as string;
                resourceValue = uiStringsResources.GetString(resourceId, CultureInfo.CurrentCulture);
                obj.SetValue(HeaderedContentControl.HeaderProperty, resourceValue);
            }
            else if (obj is HeaderedItemsControl)
            {
                resourceId = obj.GetValue(HeaderIDProperty) as string;
                resourceValue = uiStringsResources.GetString(resourceId, CultureInfo.CurrentCulture);
                obj.SetValue(HeaderedItemsControl.HeaderProperty, resourceValue);
            }
            else if (obj is GridViewColumn)
            {
                resourceId = obj.GetValue(HeaderIDProperty) as string;
                resourceValue = uiStringsResources.GetString(resourceId, CultureInfo.CurrentCulture);
                obj.SetValue(GridViewColumn.HeaderProperty, resourceValue);
            }
            else if (obj is System.Windows.Controls.DataGridColumn)
            {
                resourceId = obj.GetValue(HeaderIDProperty) as string;
                resourceValue = uiStringsResources.GetString(resourceId, CultureInfo.CurrentCulture);
                obj.SetValue(System.Windows.Controls.DataGridColumn.HeaderProperty, resourceValue);
            }
        }

        private static void UpdateToolTipObject(DependencyObject obj)
        {
            ResourceManager uiStringsResources = UIStrings.ResourceManager;
            String resourceId = "";
            String resourceValue = "";
            if (obj is ContentControl)
            {
                resourceId = obj.GetValue(ToolTipIDProperty) as string;
                resourceValue = uiStringsResources.GetString(resourceId, CultureInfo.CurrentCulture);
                obj.SetValue(FrameworkElement.ToolTipProperty, resourceValue);
            }
        }

        private static void UpdateTitleObject(DependencyObject obj)
        {
            ResourceManager uiStringsResources = UIStrings.ResourceManager;
            String resourceId = "";
            String resourceValue = "";
            if (obj is Window)
            {
                resourceId = obj.GetValue(TitleIDProperty) as string;
                resourceValue = uiStringsResources.GetString(resourceId, CultureInfo.CurrentCulture);
                obj.SetValue(Window.TitleProperty, resourceValue);
            }
        }
    }
}
