/*
 * Creates one shared instance of each app service, holds them in static properties, and shuts them
 * down in a set order.
 */
using VelvoBex.Core;
using VelvoBex.Core.Encryption;
using VelvoBex.Core.Setting;
using VelvoBex.ServiceModel;
using VelvoBex.ViewModel;

namespace VelvoBex.Services
{
    public class ServicesHolder
    {
        public static DongleService DongleService { get; set; }
        public static DesktopServices DesktopServices { get; set; }
        public static RESTService RESTService { get; set; }
        public static SocketService SocketService { get; set; }
        public static LanguageService LanguageService { get; set; }
        public static AutoUpdateService AutoUpdateService { get; set; }

        /// <summary>
        /// The dongle service is taken from its own shared instance and initialised before the
        /// other services are created.
        /// </summary>
        public static void Init()
        {
            DongleService = DongleService.Current;
            DongleService.Init();
            DesktopServices = new DesktopServices();
            RESTService = new RESTService();
            LanguageService = new LanguageService();
            SocketService = new SocketService();
            AutoUpdateService = new AutoUpdateService();
        }

        /// <summary>
        /// Expects Init to have run, since AutoUpdateService and SocketService are called without a
        /// null check, unlike the services after them.
        /// </summary>
        public static void UnInit()
        {
            AutoUpdateService.Close();
            SocketService.Close();
            Core.Service.SingleTaskService.Stop();
            DongleService?.CloseCurrentDev();
            DongleService?.UnInit();
            DesktopServices?.UnInit();
            Desktop.IO.DirectoryWatcher.UnInit();
        }
    }
}
