using System.Windows;

namespace Renderer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The first use of ApplicationThemes merges the theme of the MMBrand setting into the
            // application's resources, before the StartupUri window is created.
            Renderer.Themes.ApplicationThemes.ApplicationVersion version = Renderer.Themes.ApplicationThemes.Version;

            base.OnStartup(e);
        }
    }
}
