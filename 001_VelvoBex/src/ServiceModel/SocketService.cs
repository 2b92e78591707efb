using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using VelvoBex.Commons;
using VelvoBex.Core.Service;
using VelvoBex.Services;

namespace VelvoBex.ServiceModel
{
    /// <summary>
    /// Keeps the signed-in user's settings in step with the server: a periodic job downloads them
    /// and, when they changed, stores and announces them.
    /// </summary>
    public class SocketService
    {
        private const string TaskName = "SocketServiceSettingSync";
        private const int IntervalSeconds = 5;

        public void Open()
        {
            SingleTaskService.Add(new SingleTaskKey(TaskName, IntervalSeconds, 0), SyncSetting);
        }

        public void Close()
        {
            SingleTaskService.Remove(TaskName);
        }

        private bool SyncSetting()
        {
            var setting = ServicesHolder.RESTService.DownloadSettingAsync().Result;
            if (setting != null && JsonConvert.SerializeObject(setting) != JsonConvert.SerializeObject(ConfigManager.Current.CurrentUserSetting))
            {
                ConfigManager.Current.CurrentUserSetting = setting;
                Messenger.Default.Send(setting, Message.Update.UserSetting_Update);
            }
            return true;
        }
    }
}
