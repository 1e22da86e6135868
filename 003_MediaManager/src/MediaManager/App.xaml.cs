using System.Windows;
using System.Threading;

namespace MediaManager
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, IMMAppController
    {
        /// <summary>
        /// Attribute indicating that the registry and user values need to be restored to defaults.
        /// </summary>
        private bool restoreAppDefaultSettings;

        /// <summary>
        /// Initializes a new app.
        /// </summary>
        public App()
        {
            this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
        }

        /// <summary>
        /// Attribute indicating that the app defaults need to be restored.
        /// </summary>
        public bool RestoreAppDefaultSettings
        {
            get { return this.restoreAppDefaultSettings; }
            set { this.restoreAppDefaultSettings = value; }
        }

        // application controller
        private MMAppController m_appController = new MMAppController();

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Every exception that reaches the UI dispatcher is marked handled, so the app keeps
            // running in whatever state the failure left. Exceptions on other threads are not
            // covered.
            e.Handled = true;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew = false;
            // The caller takes initial ownership of the named mutex. createdNew is false when
            // another running copy already holds it. The field keeps the mutex alive as long as
            // this copy runs, so the name stays taken.
            myMutex = new Mutex(true, "MediaManager.ControlPointAppMutex", out createdNew);
            if (createdNew == false)
            {
                // A second copy shuts down before base.OnStartup, so it shows no splash screen and
                // opens no main window.
                App.Current.Shutdown();
                return;
            }
            StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);

            // load custom splash screen
            MediaManager.Themes.ApplicationThemes.ShowSplashScreen();

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // only save the settings if we don't need to restore the app defaults
            if (!RestoreAppDefaultSettings)
            {
                MediaManager.Properties.Settings.Default.Save();
            }
            base.OnExit(e);
        }

        public MMAppController Controller
        {
            get { return m_appController; }
        }

        private Mutex myMutex;

    }
}
