using System.Windows;

namespace Renderer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Initializes a new app.
        /// </summary>
        public App()
        {
            this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Every exception that reaches the UI dispatcher is marked handled, so the app keeps
            // running in whatever state the failure left. Exceptions on other threads are not
            // covered.
            e.Handled = true;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The first use of ApplicationThemes merges the theme of the MMBrand setting into the
            // application's resources, before the StartupUri window is created.
            Renderer.Themes.ApplicationThemes.ApplicationVersion version = Renderer.Themes.ApplicationThemes.Version;

            base.OnStartup(e);
        }
    }
}
