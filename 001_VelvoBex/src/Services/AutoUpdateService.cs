using AutoUpdaterDotNET;
using VelvoBex.Core.Utils;
using System;
using System.Configuration;
using System.Windows.Threading;

namespace VelvoBex.Services
{
    /// <summary>
    /// Checks for updates once on Open and then every 30 seconds, until Close is called or the
    /// updater raises its exit event.
    /// </summary>
    public class AutoUpdateService
    {
        private DispatcherTimer timer;
        public String UpdateXMLPath
        {
            get { return ConfigurationManager.AppSettings["UpdateXMLPath"] ?? "https://updates.example/windows_update/windows_update.xml"; }
        }
        public AutoUpdateService()
        {
            AutoUpdater.AppTitle = "evvoLin cloudAshur";
            AutoUpdater.ApplicationExitEvent += AutoUpdater_ApplicationExitEvent;
        }

        /// <summary>
        /// 开始提醒
        /// </summary>
        public void Open()
        {
            AutoUpdater.Start(UpdateXMLPath);
            // The timer is created only once, so a repeated Open runs one more check but never
            // adds a second timer; an Open after Close starts the stopped timer again.
            if (timer == null)
            {
                timer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(30) };
                timer.Tick += (d, e) =>
                {
                    AutoUpdater.Start(UpdateXMLPath);
                };
            }
            timer.Start();
        }

        /// <summary>
        /// 关闭提醒
        /// </summary>
        public void Close()
        {
            if (timer != null)
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// 退出事件响应
        /// </summary>
        private void AutoUpdater_ApplicationExitEvent()
        {
            if (timer != null)
            {
                timer.Stop();
            }
            LogOutHelper.ClientLog.Info("升级自动程序退出");
            // The updater asked to exit, so the whole application shuts down here.
            App.AppBootStrap.Exit();
        }
    }
}
