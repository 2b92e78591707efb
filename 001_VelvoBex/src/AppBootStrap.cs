/*
 * Runs the program's life cycle. Start sets up logging, the dispatcher, the environment and the
 * services, then shows the login window. Signout tears down the signed-in session and broadcasts
 * the change, leaving the program running for a new sign-in. Exit tears down everything and shuts
 * the application down. The tray icon exists only between InitSystemTray and either teardown, and
 * its menu items call back into these same methods.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using log4net.Core;
using VelvoBex.Commons;
using VelvoBex.Core.Enitity;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.IO;
using VelvoBex.Services;
using VelvoBex.Views;
using Application = System.Windows.Application;

namespace VelvoBex
{
    /// <summary>
    /// Starts the program, and signs out and exits it; the tray icon is shown while signed in.
    /// </summary>
    public class AppBootStrap
    {
        private NotifyIcon notifyIcon;

        public bool IsExiting { get; private set; }

        public bool IsSignOuting { get; private set; }

        /// <summary>
        /// Sets up the log and the services, fetches the server's code texts and shows the login
        /// window.
        /// </summary>
        public void Start()
        {
            // Logging is set up first so that every later step can log its failures.
            LogOutHelper.Setup(Level.Info);
            // The MVVM Light dispatcher helper captures the current thread's dispatcher, so Start
            // must run on the UI thread, as it does from the Startup handler.
            DispatcherHelper.Initialize();
            EnvironmentUtils.Init();
            ServicesHolder.Init();
            ServicesHolder.LanguageService.SaveCodeLanguageJsonFile();
            ViewManager.Current.LoginWin.Show();
        }

        public void Exit()
        {
            // IsExiting is never reset, so a second Exit, whether from the tray or elsewhere, does
            // nothing.
            if (IsExiting) return;
            IsExiting = true;
            RemoveSystemTray();
            ServicesHolder.UnInit();
            // Collection runs after the services are uninitialised and before the environment is
            // torn down and the application shuts down.
            SecFile.Collect();
            EnvironmentUtils.UnInit();
            Application.Current?.Shutdown();
        }

        /// <summary>
        /// Unmounts the drive and releases the key, then tells the login window to show again.
        /// </summary>
        public void Signout()
        {
            // Guards against reentry while a sign-out is in progress. The finally block clears the
            // flag, so a later sign-out can run again.
            if (IsSignOuting) return;
            IsSignOuting = true;
            try
            {
                RemoveSystemTray();
                ServicesHolder.SocketService.Close();
                ServicesHolder.DesktopServices.UnInit();
                ServicesHolder.DongleService.CloseCurrentDev();
                ConfigManager.Current.CurrentUserSetting = null;
                // Sends a null setting with the update token, so listeners clear what they show
                // for the signed-in user.
                Messenger.Default.Send<UserSetting>(null, Commons.Message.Update.UserSetting_Update);
                // Sent last, once the session is torn down, so the receiver can bring the login
                // window back.
                Messenger.Default.Send("App_SignOut", "App_SignOut");
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed; steps after the failing one are skipped for
                // this sign-out.
                LogOutHelper.ClientLog.Error("Signout", e);
            }
            finally
            {
                IsSignOuting = false;
            }
        }

        public void InitSystemTray()
        {
            // Removing any existing icon first keeps repeated calls from leaving two icons in the
            // tray.
            RemoveSystemTray();
            var menu = new ContextMenuStrip();
            menu.Items.Add(Text("TrayOpenDrive"), null, (s, e) => ServicesHolder.DesktopServices.OpenVirtualDisk());
            menu.Items.Add(Text("TrayPreferences"), null, (s, e) => ViewManager.Current.ShowPreferences());
            menu.Items.Add(Text("TraySignOut"), null, (s, e) => Signout());
            menu.Items.Add(Text("TrayExit"), null, (s, e) => Exit());
            notifyIcon = new NotifyIcon
            {
                Icon = new Icon(Path.Combine(RegistryUtils.GetAssemblyFolder(), "tray.ico")),
                Text = "VelvoBex",
                ContextMenuStrip = menu,
                Visible = true
            };
            notifyIcon.DoubleClick += (s, e) => ServicesHolder.DesktopServices.OpenVirtualDisk();
        }

        private void RemoveSystemTray()
        {
            // Returns when there is no icon, so both Exit and Signout can call this safely.
            if (notifyIcon == null) return;
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            notifyIcon = null;
        }

        private static string Text(string key)
        {
            // Falls back to the key itself, so a missing language entry still gives a readable
            // menu item.
            return ConfigManager.Current.GetLanguageXMLValue(key) ?? key;
        }
    }
}
