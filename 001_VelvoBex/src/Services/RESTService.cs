/*
 * Gives the app one client for the server API, built over ServerRequest with the address from app
 * settings, and batches log entries for upload. Blocking ServerRequest calls such as sign-in and
 * registration are wrapped in Task.Run so callers can await them off the calling thread. Log
 * upload and the settings download await ServerRequest directly. Log entries go through
 * AddServerLog into a queue, which a task registered with SingleTaskService drains in batches.
 */
using VelvoBex.Core;
using VelvoBex.Core.Connection;
using VelvoBex.Core.Enitity;
using VelvoBex.Core.Service;
using VelvoBex.Core.Utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoBex.Commons;
using System.Linq;

namespace VelvoBex.Services
{
    public class RESTService
    {
        private ServerRequest Request;
        /// <summary>
        /// Created by the first AddServerLog call; null until then.
        /// </summary>
        private ConcurrentQueue<Parameters> ServerLogQueue { get; set; }
        private readonly object serverLogQueueLock = new object();

        public int UserID
        {
            get { return Request.UserID; }
        }
        public int DeviceID
        {
            get { return Request.DeviceID; }
        }


        public RESTService()
        {
            // An app setting named ServerHttpsPrefix overrides the built-in address; the API
            // version is fixed.
            string https = ConfigurationManager.AppSettings["ServerHttpsPrefix"] ?? "https://api.example/wp-dashborad/wp-json";
            string version = "v2";
            LogOutHelper.ClientLog.Info(string.Format("ServerHttpsPrefix= {0}", https));
            LogOutHelper.ClientLog.Info(string.Format("ServerHttpsVersion= {0}", version));
            this.Request = new ServerRequest(https, version, HandleRESTError);
        }

        /// <summary>
        /// Passed to ServerRequest as its error callback. It only logs the "method" and "code"
        /// fields, and any error while doing so is logged instead of thrown.
        /// </summary>
        private void HandleRESTError(JObject obj)
        {
            try
            {
                LogOutHelper.ClientLog.Error(string.Format("{0} {1}", obj["method"], obj["code"]));
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Error("HandleRESTError", e);
            }
        }
        /// <summary>
        /// Runs from the task that AddServerLog registers, so the queue already exists. One call
        /// sends at most 31 entries, because the check after each add stops once the count passes
        /// 30. With 50 queued, 31 go now and 19 wait for the next run. The upload is not awaited,
        /// and the method returns true in every case.
        /// </summary>
        private bool HandleSendServerLog()
        {
            if (ServerLogQueue.Count > 0)
            {
                List<Parameters> infoLogList = new List<Parameters>();
                while (ServerLogQueue.Count > 0)
                {
                    if (ServerLogQueue.TryDequeue(out Parameters entry))
                    {
                        infoLogList.Add(entry);
                        if (infoLogList.Count > 30)
                        {
                            break;
                        }
                    }
                }
                UploadLog(FilterLogList(infoLogList));
            }
            return true;
        }

        public void AddServerLog(Parameters item)
        {
            // The lock makes concurrent first calls create one queue and register the sending task
            // only once. The enqueue after it needs no lock because the queue is a concurrent one.
            lock (serverLogQueueLock)
            {
                if (ServerLogQueue == null)
                {
                    ServerLogQueue = new ConcurrentQueue<Parameters>();
                    SingleTaskService.Add(new SingleTaskKey("RESTAddServerLog", 1, 0), HandleSendServerLog);
                }
            }
            ServerLogQueue.Enqueue(item);
        }

        private List<Parameters> FilterLogList(List<Parameters> list)
        {
            if (list != null && list.Count > 0)
            {
                // Drops repeated entries as the equality of Parameters defines them.
                return list.Distinct().ToList();
            }
            return list;
        }

        /// <summary>
        /// 异步调用 登录接口
        /// </summary>
        /// <param name="loginName"></param>
        /// <param name="password"></param>
        /// <param name="deviceSN"></param>
        /// <param name="geoLoc"></param>
        /// <returns></returns>
        public async Task<JObject> LoginAsync(string loginName, string password, string deviceSN, string geoLoc)
        {
            // Runs the blocking sign-in on a thread-pool thread. ChangePasswordAsync, both
            // RegisterUserAsync overloads and GetMultiLangJson use the same pattern.
            return await Task.Run(() =>
            {
                return Request.SignIn(loginName, password, deviceSN, geoLoc);
            });
        }
        /// <summary>
        /// 多个日志上传
        /// </summary>
        /// <param name="list"></param>
        public async void UploadLog(List<Parameters> list)
        {
            // Callers cannot await this method or see the server's reply.
            await UploadLogAsync(list);
        }

        /// <summary>
        /// 多个日志上传
        /// </summary>
        /// <param name="mesList"></param>
        public async Task<JObject> UploadLogAsync(List<Parameters> mesList)
        {
            return await Request.UpLoadLog(mesList);
        }
        /// <summary>
        /// 单个日志上传
        /// </summary>
        /// <param name="infoLog"></param>
        public async Task<JObject> UploadLogAsync(Parameters infoLog)
        {
            // Wraps the single entry in a one-item list for the same upload call.
            return await Request.UpLoadLog(new List<Parameters>() { infoLog });
        }

        /// <summary>
        /// 从服务器下载用户设置
        /// </summary>
        /// <returns></returns>
        public async Task<UserSetting> DownloadSettingAsync()
        {
            UserSetting set = null;
            JObject json = await Request.DownloadSetting();
            // Only serverCode 200 leads to a parsed setting; any other code, or a failed
            // conversion of "data", returns null.
            if (json.Value<int>("serverCode") == 200)
            {
                try
                {
                    set = UserSetting.ToUserSetting(json.Value<JObject>("data"));
                }
                catch (Exception e)
                {
                    LogOutHelper.ClientLog.Error(e);
                }
            }

            return set;
        }

        /// <summary>
        /// 修改用户密码
        /// </summary>
        /// <param name="oldpassword"></param>
        /// <param name="newpassword"></param>
        /// <returns></returns>
        public async Task<JObject> ChangePasswordAsync(string oldpassword, string newpassword)
        {
            return await Task.Run(() =>
            {
                return Request.ChangePassword(oldpassword, newpassword);
            });
        }

        /// <summary>
        /// 异步请求用户注册
        /// </summary>
        /// <param name="reg_name"></param>
        /// <param name="reg_email"></param>
        /// <param name="reg_password"></param>
        /// <param name="reg_fname"></param>
        /// <param name="reg_lname"></param>
        /// <param name="reg_pin"></param>
        /// <param name="reg_sn"></param>
        /// <param name="reg_lic"></param>
        /// <param name="phone"></param>
        /// <param name="reg_lic_type"></param>
        /// <returns></returns>
        public async Task<JObject> RegisterUserAsync(string reg_name, string reg_email, string reg_password, string reg_fname, string reg_lname, string reg_pin, string reg_sn, string reg_lic, string phone, int reg_lic_type)
        {
            return await Task.Run(() =>
            {
                return Request.RegisterUser(reg_name, reg_email, reg_password, reg_fname, reg_lname, reg_pin, reg_sn, reg_lic, phone, reg_lic_type);
            });
        }
        /// <summary>
        /// 设备购买，购买，升级和续租
        /// </summary>
        /// <param name="reg_email"></param>
        /// <param name="reg_pin"></param>
        /// <param name="reg_sn"></param>
        /// <param name="reg_lic"></param>
        /// <param name="reg_lic_type"></param>
        /// <returns></returns>
        public async Task<JObject> RegisterUserAsync(string reg_email, string reg_pin, string reg_sn, string reg_lic, int reg_lic_type)
        {
            return await Task.Run(() =>
            {
                return Request.RegisterUser(reg_email, reg_pin, reg_sn, reg_lic, reg_lic_type);
            });
        }

        /// <summary>
        /// 请求code对应的多语言json ，只下载中英文json
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetMultiLangJson()
        {
            return await Task.Run(() =>
            {
                return Request.GetMultiLangJson();
            });
        }
    }
}
