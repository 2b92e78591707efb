/*
 * Builds a UserSetting from a server JSON object, copying each snake_case key into the matching
 * property. Comma-separated fields become lists with blank entries dropped. Any exception during
 * the copy is logged, and the method then yields null instead of a partly filled object, so
 * callers must check the result for null before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using VelvoBex.Core.Utils;

namespace VelvoBex.Core.Enitity
{
    /// <summary>
    /// 用户的设置，一些远程配置的设置放在这里，请看文档
    /// </summary>
    public class UserSetting
    {
        /// <summary>
        /// 用户名
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// 用户邮箱
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// 用户角色
        /// </summary>
        public string UserRole { get; set; }
        /// <summary>
        /// 公司id
        /// </summary>
        public string CompanyId { get; set; }
        /// <summary>
        /// 公司名称
        /// </summary>
        public string CompanyName { get; set; }
        /// <summary>
        /// 最新版本号
        /// </summary>
        public string AppLatestVersion { get; set; }
        /// <summary>
        /// 认证类型
        /// </summary>
        public string LicenseType { get; set; }
        /// <summary>
        /// dongle的序列号
        /// </summary>
        public string DeviceSN { get; set; }
        /// <summary>
        /// dongle的id，与服务器的id
        /// </summary>
        public int DeviceId { get; set; }
        /// <summary>
        /// dongle的状态
        /// </summary>
        public string DeviceStatus { get; set; }
        /// <summary>
        /// dongle的自动锁定时间
        /// </summary>
        public int DeviceAutolockMins { get; set; }
        /// <summary>
        /// dongle输入尝试密码次数的限制
        /// </summary>
        public int MaxAllowedAttempt { get; set; }
        /// <summary>
        /// dongle限制的ip
        /// </summary>
        public string ForbiddenIp { get; set; }
        /// <summary>
        /// dongle限制使用的file扩展名
        /// </summary>
        public List<string> ForbiddenFileExtension { get; set; }
        /// <summary>
        /// dongle限制的进程名称，整个路径中带有此字段，都是限制加解密的
        /// </summary>
        public List<string> ForbiddenAppName { get; set; }
        /// <summary>
        /// 文件名加密
        /// </summary>
        public bool CBFileNameEncryption { get; set; }
        /// <summary>
        /// 只加密文件
        /// </summary>
        public bool CBEncryptionFileOnly { get; set; }
        /// <summary>
        /// 客户可自定义加密设置
        /// </summary>
        public bool CBUserCustomiseEncryption { get; set; }
        /// <summary>
        /// 用户的显示名称
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// 用户在服务器端的id
        /// </summary>
        public int UserID { get; set; }

        /// <summary>
        /// 将触发这个事件的jo转换为UserSetting的变量，触发事件的变量决定了这个函数输出的UserSetting不需要所有server端的设置
        /// </summary>
        /// <param name="jo"></param>
        /// <returns></returns>
        public static UserSetting ToUserSetting(JObject jo)
        {
            // Keys that are simply absent give the type's default through Value<T>: null for
            // strings, 0 for ints, false for bools.
            try
            {
                var us = new UserSetting();
                us.Username = jo.Value<string>("username");
                us.Email = jo.Value<string>("email");
                us.UserRole = jo.Value<string>("user_role");
                us.CompanyId = jo.Value<string>("company_id");
                us.CompanyName = jo.Value<string>("company_name");
                // app_latest_version must be an object: if it is absent, the null result makes the
                // Win lookup throw, and the whole method returns null.
                us.AppLatestVersion = jo.Value<JObject>("app_latest_version").Value<string>("Win");
                us.LicenseType = jo.Value<string>("license_type");
                us.DeviceStatus = jo.Value<string>("device_status");
                us.DeviceSN = jo.Value<string>("device_sn");
                us.DeviceId = jo.Value<int>("device_id");
                us.DeviceAutolockMins = jo.Value<int>("device_autolock_mins");
                us.MaxAllowedAttempt = jo.Value<int>("max_allowed_attempt");
                us.ForbiddenIp = jo.Value<string>("forbidden_ip");
                // The key must be present, since Split on a null string throws and the method
                // returns null. Example: "a.exe, ,b.exe," gives ["a.exe", "b.exe"]; entries are
                // not trimmed, so "a, b" keeps " b" with its space.
                us.ForbiddenAppName = jo.Value<string>("forbidden_app_name").Split(',').ToList().FindAll(o => !string.IsNullOrWhiteSpace(o));
                // Same parsing and null rule as the process names above.
                us.ForbiddenFileExtension = jo.Value<string>("forbidden_file_extension").Split(',').ToList().FindAll(o => !string.IsNullOrWhiteSpace(o));
                us.CBFileNameEncryption = jo.Value<bool>("cb_file_name_encryption");
                us.CBEncryptionFileOnly = jo.Value<bool>("cb_encryption_file_only");
                us.CBUserCustomiseEncryption = jo.Value<bool>("cb_user_customise_encryption");
                us.DisplayName = jo.Value<string>("display_name");
                us.UserID = jo.Value<int>("user_id");
                return us;
            }
            catch (Exception ex)
            {
                // Logging and then falling through to return null turns any parsing failure,
                // including a wrong type such as "abc" in device_id, into a null result.
                LogOutHelper.ClientLog.Error("生成Usersetting 报错", ex);
            }
            return null;
        }
    }
}
