/*
 * Backs the login form and runs the login sequence. Login requires exactly one attached dongle
 * whose default password has been changed. It signs in to the server with the form fields, the
 * dongle serial number and a location from the IP. On success it initialises desktop services,
 * stores the user setting, opens the socket and broadcasts the setting to listeners. Every
 * outcome, including any exception, ends as a JObject holding serverCode and message. After login,
 * removing the dongle signs the user out on the UI thread.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using VelvoBex.Commons;
using VelvoBex.Core;
using VelvoBex.Core.Encryption;
using VelvoBex.Core.Enitity;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.Locations;
using VelvoBex.Services;
using VelvoBex.UserControls;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace VelvoBex.ViewModel
{
    public class LoginViewModel : ViewModelBase
    {
        private bool _isLogining = false;

        private string _loginName = string.Empty;
        public string LoginName
        {
            get
            {
                return _loginName;
            }

            set
            {
                Set(ref _loginName, value);
            }
        }
        private string _password = string.Empty;
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                Set(ref _password, value);
            }
        }

        public bool IsLogining
        {
            get
            {
                return _isLogining;
            }

            set
            {
                Set(ref _isLogining, value);
            }
        }
        private bool _isLoginBtnEable = true;
        public bool IsLoginBtnEable
        {
            get
            {
                return _isLoginBtnEable;
            }

            set
            {
                Set(ref _isLoginBtnEable, value);
            }
        }


        private bool _isRemmember = false;

        /// <summary>
        /// Initializes a new instance of the LoginViewModel class.
        /// </summary>
        public LoginViewModel()
        {
        }
        public bool IsRemmember
        {
            get
            {
                return _isRemmember;
            }

            set
            {
                Set(ref _isRemmember, value);
            }
        }

        /// <summary>
        /// IsLogining and IsLoginBtnEable are set before the first await, so the form shows as busy
        /// at once; the button is enabled again only when the final code is not OK.
        /// </summary>
        public async Task<JObject> Login()
        {
            LogOutHelper.ClientLog.Info("开始登陆");
            IsLogining = true;
            IsLoginBtnEable = false;
            // Starts as BadRequest, so a path that sets no other code still reports a failure; msg
            // keeps "Login Error" unless the server answered.
            int serverCode = (int)HttpStatusCode.BadRequest;
            string msg = "Login Error";
            try
            {
                uint count = await ServicesHolder.DongleService.GetDevNumAsync();
                LogOutHelper.ClientLog.Info("登陆枚举设备数" + count);
                if (count == 1)
                {
                    var sn = ServicesHolder.DongleService.GetDeviceSN();
                    var encMode = ServicesHolder.DongleService.GetEncMode();
                    // The sector size is set from the dongle's mode before any server call, so it
                    // is already in place when desktop services start.
                    EncryptionService.SetSECTOR_SIZE(encMode);
                    LogOutHelper.ClientLog.Info("获取设备枚举设备sn=" + sn);
                    LogOutHelper.ClientLog.Info("获取设备枚举设备加密模式：" + encMode);
                    // A dongle still on its default password stops the login here, before any
                    // contact with the server.
                    if (!ServicesHolder.DongleService.GetRegisterFlag())
                    {
                        LogOutHelper.ClientLog.Info("检测设备默认密码没有修改");
                        serverCode = (int)ErrorCode.DEF_PASSWORD;
                    }
                    else
                    {
                        LogOutHelper.ClientLog.Info("开始登录服务器");
                        JObject result = await ServicesHolder.RESTService.LoginAsync(LoginName, Password, sn, await EnvironmentUtils.GetGeoLocationFromIpAsync());
                        serverCode = result.Value<int>("serverCode");
                        msg = result.Value<string>("message");
                        LogOutHelper.ClientLog.Info("返回登录值" + serverCode);
                        // A server OK can still end as a failure. A setting that does not parse,
                        // or services that fail to start, replace the code while the server's
                        // message is kept.
                        if (serverCode == (int)HttpStatusCode.OK)
                        {
                            UserSetting userSetting = UserSetting.ToUserSetting(result.Value<JObject>("data"));
                            if (userSetting == null)
                            {
                                serverCode = (int)ServerProgressErrorCode.PARSE_USER_EXCEPTION;
                            }
                            else if (!await Task.Factory.StartNew(() =>
                            {
                                // Init runs on a task rather than on the caller's thread, and its
                                // boolean result decides success.
                                return ServicesHolder.DesktopServices.Init(userSetting);
                            }))
                            {
                                serverCode = (int)ServerProgressErrorCode.INIT_SERVICE_EXCEPTION;
                            }
                            else
                            {
                                await ServicesHolder.RESTService.UploadLogAsync(new Parameters("ULG", null)).WithTimeout(TimeSpan.FromSeconds(1));
                                LogOutHelper.ClientLog.Info("发送日志");
                                // Assigned only when no handler is set, so a later login keeps the
                                // handler already there.
                                if (ServicesHolder.DongleService.OnDongleOuted == null)
                                    ServicesHolder.DongleService.OnDongleOuted = HandleOnDongleOuted;
                                ServicesHolder.DongleService.OpenCurrentDev();
                                // Stored before the message is sent, so receivers that read
                                // ConfigManager see the new user, and before the sync starts
                                // from it.
                                ConfigManager.Current.CurrentUserSetting = userSetting;
                                ServicesHolder.SocketService.Open();
                                MessengerInstance.Send(userSetting, Message.Update.UserSetting_Update);
                            }
                        }
                    }
                }
                else if (count == 0)
                {
                    serverCode = (int)ErrorCode.USB_NOT_FOUND1;
                }
                else if (count >= 1)
                {
                    // Reached only when count is 2 or more, since 1 and 0 are handled above.
                    serverCode = (int)ErrorCode.USB_GT2;
                }
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Error("登陆超时", e);
                // An exception from any step, not only a timeout, is reported with the timeout
                // code.
                serverCode = (int)ServerError.HW_LOGIN_TimeOut;
            }

            IsLogining = false;
            if (serverCode != (int)HttpStatusCode.OK)
            {
                IsLoginBtnEable = true;
            }
            JObject reply = new JObject();
            reply.Add("serverCode", serverCode);
            reply.Add("message", msg);
            return reply;
        }

        private void HandleOnDongleOuted(object sender, DateTime e)
        {
            LogOutHelper.ClientLog.Info("加密硬件被拔出");
            // The event may arrive off the UI thread, so the sign-out is posted to the dispatcher.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Skipped while the app is exiting or already signing out, so a removal during
                // those shows no tip and starts no second sign-out.
                if (App.AppBootStrap.IsExiting || App.AppBootStrap.IsSignOuting)
                {
                    return;
                }
                NotifyBox.ShowTips("USBExitedTips", true);
                App.AppBootStrap.Signout();
            });
        }

    }
}
