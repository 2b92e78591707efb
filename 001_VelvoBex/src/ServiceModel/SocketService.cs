using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using VelvoBex.Commons;
using VelvoBex.Core.Service;
using VelvoBex.Services;

namespace VelvoBex.ServiceModel
{
    /// <summary>
    /// Keeps the signed-in user's settings in step with the server: a periodic job downloads them
    /// and, when they changed on the server, stores them, applies them to the drive and announces
    /// them.
    /// </summary>
    public class SocketService
    {
        private const string TaskName = "SocketServiceSettingSync";
        private const int IntervalSeconds = 5;

        /// <summary>
        /// The server's copy as last seen, in JSON; local changes to the current settings don't
        /// count as the server's.
        /// </summary>
        private string serverSetting;

        /// <summary>
        /// Starts from the signed-in user's settings, which the server gave at sign-in.
        /// </summary>
        public void Open()
        {
            serverSetting = JsonConvert.SerializeObject(ConfigManager.Current.CurrentUserSetting);
            SingleTaskService.Add(new SingleTaskKey(TaskName, IntervalSeconds, 0), SyncSetting);
        }

        public void Close()
        {
            SingleTaskService.Remove(TaskName);
        }

        private bool SyncSetting()
        {
            var setting = ServicesHolder.RESTService.DownloadSettingAsync().Result;
            var json = JsonConvert.SerializeObject(setting);
            if (setting != null && json != serverSetting)
            {
                serverSetting = json;
                ConfigManager.Current.CurrentUserSetting = setting;
                ServicesHolder.DesktopServices.UpdateUserSetting(setting);
                Messenger.Default.Send(setting, Message.Update.UserSetting_Update);
            }
            return true;
        }
    }
}
