/*
 * Application class: holds the single AppBootStrap and the signed-in flag, and hands startup to
 * AppBootStrap.Start.
 */
using System.Windows;

[assembly: System.Reflection.AssemblyVersion("1.0.0.0")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace VelvoBex
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created once with the class, so the tray and the sign-out code all share this one
        /// instance.
        /// </summary>
        public static AppBootStrap AppBootStrap { get; } = new AppBootStrap();

        public static bool IsLogin { get; set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // All of the startup work happens in AppBootStrap.Start, including showing the login
            // window.
            AppBootStrap.Start();
        }
    }
}
