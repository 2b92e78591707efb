/*
 * Wraps the client's JSON POST calls to the account server: sign-in, settings download, log
 * upload, password change, device registration and language resources. Each method builds a
 * JObject body, AES-encrypting most fields through DataEncryption, sends it with
 * ServerConnect.RequestPostData and tags the reply with a numeric serverCode. A successful SignIn
 * has to come first. It stores the access token on ServerConnect and fills the user and device
 * properties that the settings, upload and password calls read. Log upload reports failures
 * through the callback given to the constructor instead of through a serverCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using VelvoBex.Core.Enitity;
using VelvoBex.Core.Utils;
using System.Net;

namespace VelvoBex.Core.Connection
{
    /// <summary>
    /// The serverCode values are 200 on success and 600 when no user is signed in locally. A
    /// sign-in reply without data gets 610, and 611 means the reply's code could not be converted
    /// to an integer. Otherwise serverCode is the server's own code. A missing code key gives 0,
    /// because Value&lt;int&gt; returns the default for an absent key.
    /// </summary>
    public class ServerRequest
    {
        /// <summary>
        /// Base URL that every route property puts first, joined with the version segment each time
        /// a route is read.
        /// </summary>
        private readonly string serverHttpsPrefix;
        private readonly string version;

        /// <summary>
        /// Sign-in sits under jwt-auth, while every other route sits under istAPI/{version}/user.
        /// For example, prefix P and version v1 give P/jwt-auth/v1/token.
        /// </summary>
        public string RoutePath_SignIn
        {
            get
            {
                return string.Format("{0}/jwt-auth/{1}/token", serverHttpsPrefix, version);
            }
        }
        public string RoutePath_UpLoad
        {
            get
            {
                return string.Format("{0}/istAPI/{1}/user/upload/log", serverHttpsPrefix, version);
            }
        }
        public string RoutePath_GetSetting
        {
            get
            {
                return string.Format("{0}/istAPI/{1}/user/get/settings", serverHttpsPrefix, version);
            }
        }
        public string RoutePath_ChangePassword
        {
            get
            {
                return string.Format("{0}/istAPI/{1}/user/update/password", serverHttpsPrefix, version);
            }
        }
        public string RoutePath_RegisterUser
        {
            get
            {
                return string.Format("{0}/istAPI/{1}/user/device/register", serverHttpsPrefix, version);
            }
        }
        public string RoutePath_MultiLang
        {
            get
            {
                return string.Format("{0}/istAPI/{1}/user/get/multi-lang", serverHttpsPrefix, version);
            }
        }

        /// <summary>
        /// UserID, DeviceID and UserName are copied from a successful sign-in reply. DeviceSN and
        /// GeoLocation keep the values the caller passed to SignIn.
        /// </summary>
        public int UserID { get; set; }

        public int DeviceID { get; set; }

        /// <summary>
        /// A null UserName marks the signed-out state: while it is null, DownloadSetting, UpLoadLog
        /// and ChangePassword return serverCode 600 without sending anything.
        /// </summary>
        public string UserName { get; set; }

        public string DeviceSN { get; set; }

        public string GeoLocation { get; set; }

        /// <summary>
        /// Read once in the constructor from the local DNS host name and stamped onto each uploaded
        /// log entry.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Receives error objects from CheckError. It may be null, in which case errors raise
        /// nothing.
        /// </summary>
        private Action<JObject> TryCatchErrorAction;
        public ServerRequest(string _serverPrefix, string _version, Action<JObject> _tryCatchError)
        {
            this.serverHttpsPrefix=_serverPrefix;
            this.version = _version;
            TryCatchErrorAction = _tryCatchError;
            HostName=Dns.GetHostName();
        }

        /// <summary>
        /// Calls the callback only on failure. A null reply becomes a new object holding a code and
        /// the method name. A reply whose result is "error" is passed on after the method name is
        /// added. Any other reply, including one with no result key, raises nothing.
        /// </summary>
        private void CheckError(string method,JObject jo)
        {
            if (jo == null)
            {
                TryCatchErrorAction?.Invoke(new JObject
                    {
                        { "code", "unknow error" },
                        { "method", method }
                    });
                return;
            }
            if (jo.ContainsKey("result") && jo.Value<string>("result") == "error")
            {
                // This writes into the same object the caller gets back, so the returned reply
                // also carries method. JObject.Add throws if that key already exists.
                jo.Add("method", method);
                TryCatchErrorAction?.Invoke(jo);
            }
        }

        /// <summary>
        /// 向服务器发送登陆请求
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <returns></returns>
        public async Task<JObject> SignIn(string username,string password,string device_sn,string geo_loc)
        {
            // Only username travels in plain text. The password is SHA256-hashed and then
            // AES-encrypted, so this body holds no raw password.
            var o = new JObject
            {
                { "username", username },
                { "password", DataEncryption.AESEncryptString(DataEncryption.SHA256(password)) },
                { "device_SN", DataEncryption.AESEncryptString(device_sn) },
                { "geo_loc", DataEncryption.AESEncryptString(geo_loc) }
            };

            var jo = await ServerConnect.RequestPostData(RoutePath_SignIn, o.ToString(), false);

            // A "data" without "status" is not a success, so it takes the error branch.
            if (jo != null
                    && jo.ContainsKey("data")
                    && jo.Value<JToken>("data")["status"]?.ToString() == "success")
            {
                var data = jo["data"];
                // AccessToken is a static member of ServerConnect, so the token is shared by every
                // ServerRequest instance.
                ServerConnect.AccessToken = data.Value<string>("token");

                this.UserID = data.Value<int>("user_id");
                this.DeviceID = data.Value<int>("device_id");
                // UserName is taken from the reply rather than from the username argument, and the
                // later calls send this value.
                this.UserName = data.Value<string>("username");
                this.GeoLocation = geo_loc;
                this.DeviceSN = device_sn;
                jo.Add("serverCode", 200);
            }
            else
            {
                // A null reply is replaced by an empty object, which has no data and therefore
                // gets serverCode 610.
                jo = jo ?? new JObject();
                try
                {
                    // For example, {"code":401,"data":{"status":"fail"}} gives 401 and
                    // {"message":"x"} gives 610. A code of "abc" fails the int conversion and
                    // lands on 611.
                    if (jo?.Value<JToken>("data") == null) jo.Add("serverCode", 610);
                    else jo.Add("serverCode", jo?.Value<int>("code"));
                }
                catch (Exception)
                {
                    jo.Add("serverCode", 611);
                }
               
            }

            return jo;
        }

        /// <summary>
        /// 下载设置
        /// </summary>
        /// <returns></returns>
        public async Task<JObject> DownloadSetting()
        {
            // Needs a prior successful SignIn, or a UserName set directly.
            if (UserName == null) return new JObject { { "serverCode", 600 } };

            var o = new JObject
            {
                { "username", this.UserName },
                { "device_SN", DataEncryption.AESEncryptString(this.DeviceSN) },
            };

            var jo = await ServerConnect.RequestPostData(RoutePath_GetSetting, o.ToString(), true);

            if (jo != null
                  && jo.ContainsKey("data")
                  && jo.Value<JToken>("data")["status"]?.ToString() == "success")
            {
                jo.Add("serverCode", 200);
            }
            else
            { 
                jo =jo ?? new JObject();
                try
                {
                    // Unlike SignIn, there is no 610 case here. A reply with neither data nor code
                    // gets serverCode 0, because the missing code reads as the default int.
                    jo.Add("serverCode", jo?.Value<int>("code"));
                }
                catch (Exception)
                {
                    jo.Add("serverCode", 611);
                }
                
            }
            return jo;
        }

        /// <summary>
        /// 上传操作日志
        /// </summary>
        /// <param name="paramInfos"></param>
        /// <returns></returns>
        public async Task<JObject> UpLoadLog(List<Parameters> paramInfos)
        {
            // Returns 600 without a request when signed out, or when the list is null or empty.
            if (UserName == null || paramInfos == null || paramInfos.Count <= 0) return new JObject { { "serverCode", 600 } };
            
            // Stamps GeoLocation and HostName onto each entry as G and H, then wraps it with the
            // user name and device SN. ToList runs this once, before serialization.
            var msgs = paramInfos.Select(o => { o.G = this.GeoLocation; o.H = this.HostName; 
                return new LogMessage { ULN = this.UserName,DSN=this.DeviceSN, Parameters = o }; }
                ).ToList();

            // The list is serialized with JsonConvert and parsed back, so it nests in the body as
            // a JSON array rather than as a quoted string.
            var body = new JObject
            {
                { "username", this.UserName },
                { "message", JToken.Parse(JsonConvert.SerializeObject(msgs)) }
            };

            var jo = await ServerConnect.RequestPostData(RoutePath_UpLoad, body.ToString(), true);

            // No serverCode is added on this route. Failures show up only through the error
            // callback, and a null reply is returned as null.
            this.CheckError("upload log", jo);

            return jo;

        }

        /// <summary>
        /// 更改密码
        /// </summary>
        /// <param name="password"></param>
        /// <param name="newpassword"></param>
        /// <returns></returns>
        public async Task<JObject> ChangePassword(string password, string newpassword)
        {
            if (UserName == null) return new JObject { { "serverCode", 600 } };

            // Both passwords go through the same SHA256-then-AES transform that SignIn uses.
            var o = new JObject
            {
                { "username", this.UserName },
                { "old_password", DataEncryption.AESEncryptString(DataEncryption.SHA256(password)) },
                { "device_SN", DataEncryption.AESEncryptString(this.DeviceSN) },
                { "new_password", DataEncryption.AESEncryptString(DataEncryption.SHA256(newpassword)) }
            };

            var jo = await ServerConnect.RequestPostData(RoutePath_ChangePassword, o.ToString(), true);
            // A null reply is replaced first, so that the message can be added to it.
            jo = jo ?? new JObject();
            // From here on the result always has a message. A message sent by the server is kept
            // as it is.
            if (!jo.ContainsKey("message")) jo.Add("message", "Server or Network Error ");
            if (jo != null
                  && jo.ContainsKey("data")
                  && jo.Value<JToken>("data")["status"]?.ToString() == "success")
            {
                jo.Add("serverCode", 200);
            }
            else
            {
                try
                {
                    // Failure code and message are written to the client log before being
                    // returned. A missing code is logged and returned as 0.
                    var code = jo.Value<int>("code");
                    LogOutHelper.ClientLog.Error("修改密码错误，错误码:" + code);
                    LogOutHelper.ClientLog.Error("修改密码错误，错误信息:" + jo.Value<string>("message"));
                    jo.Add("serverCode", code);
                }
                catch (Exception)
                {
                    jo.Add("serverCode", 611);
                }

            }
            return jo;
        }

        /// <summary>
        /// 设备终端用户注册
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
        /// <returns></returns>
        public async Task<JObject> RegisterUser(string reg_name, string reg_email, string reg_password, string reg_fname, string reg_lname, string reg_pin, string reg_sn, string reg_lic,string phone,int reg_lic_type)
        {
            // Every field is AES-encrypted, including the license type turned into a decimal
            // string. Only the password is SHA256-hashed first.
            var o = new JObject
            {
                { "reg_name", DataEncryption.AESEncryptString(reg_name) },
                { "reg_email", DataEncryption.AESEncryptString(reg_email) },
                { "reg_password", DataEncryption.AESEncryptString(DataEncryption.SHA256(reg_password)) },
                { "reg_fname", DataEncryption.AESEncryptString(reg_fname) },
                { "reg_lname", DataEncryption.AESEncryptString(reg_lname) },
                { "reg_pin", DataEncryption.AESEncryptString(reg_pin) },
                { "reg_sn", DataEncryption.AESEncryptString(reg_sn) },
                { "reg_lic", DataEncryption.AESEncryptString(reg_lic) },
                { "reg_lic_type", DataEncryption.AESEncryptString(reg_lic_type+"") },
            };
            // Phone is optional: a null, empty or whitespace value leaves reg_phone out of the
            // body.
            if(!string.IsNullOrWhiteSpace(phone))o.Add("reg_phone", DataEncryption.AESEncryptString(phone));

            var jo = await ServerConnect.RequestPostData(RoutePath_RegisterUser, o.ToString(), false);

            if (jo != null
               && jo.ContainsKey("data")
               && jo.Value<JToken>("data")["status"]?.ToString() == "success")
            {
                jo.Add("serverCode", 200);
            }
            else
            {
                jo = jo ?? new JObject();
                try
                {
                    var code = jo.Value<int>("code");
                    LogOutHelper.ClientLog.Error("注册失败错误，错误码:" + code);
                    LogOutHelper.ClientLog.Error("注册失败错误，错误信息:" + jo.Value<string>("message"));
                    jo.Add("serverCode", code);
                }
                catch (Exception)
                {
                    jo.Add("serverCode", 611);
                }

            }
            return jo;
        }

        /// <summary>
        /// Shorter registration that posts to the same route with the same result handling. Its
        /// body simply lacks the name, password and phone keys.
        /// </summary>
        public async Task<JObject> RegisterUser(string reg_email, string reg_pin, string reg_sn, string reg_lic, int reg_lic_type)
        {
            var o = new JObject
            {
                
                { "reg_email", DataEncryption.AESEncryptString(reg_email) },
                { "reg_pin", DataEncryption.AESEncryptString(reg_pin) },
                { "reg_sn", DataEncryption.AESEncryptString(reg_sn) },
                { "reg_lic", DataEncryption.AESEncryptString(reg_lic) },
                { "reg_lic_type", DataEncryption.AESEncryptString(reg_lic_type + "") },
            };

            var jo = await ServerConnect.RequestPostData(RoutePath_RegisterUser, o.ToString(), false);

            if (jo != null
               && jo.ContainsKey("data")
               && jo.Value<JToken>("data")["status"]?.ToString() == "success")
            {
                jo.Add("serverCode", 200);
            }
            else
            {
                jo = jo ?? new JObject();
                try
                {
                    var code = jo.Value<int>("code");
                    LogOutHelper.ClientLog.Error("注册失败错误，错误码:" + code);
                    LogOutHelper.ClientLog.Error("注册失败错误，错误信息:" + jo.Value<string>("message"));
                    jo.Add("serverCode", code);
                }
                catch (Exception)
                {
                    jo.Add("serverCode", 611);
                }

            }
            return jo;
        }

        /// <summary>
        /// 获取多语言资源
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetMultiLangJson()
        {
            // Sends no body. The result is data.lang rendered as a JSON string, not the wrapped
            // reply.
            var jo = await ServerConnect.RequestPostData(RoutePath_MultiLang, null, false);

            if (jo != null
                && jo.ContainsKey("data")
                && jo.Value<JToken>("data")["status"]?.ToString() == "success")
            {
                return jo.Value<JObject>("data").Value<JObject>("lang").ToString();
            }
            else
            {
                // A null reply is replaced, as on the other routes, so that it is logged and null
                // is returned.
                jo = jo ?? new JObject();
                // Logs code and message and returns null, so callers must handle a null string. A
                // missing code is logged as 0.
                LogOutHelper.ClientLog.Error("获取语言文件失败，错误码:" + jo.Value<int>("code"));
                LogOutHelper.ClientLog.Error("获取语言文件失败，错误信息:" + jo.Value<string>("message"));
                return null;
            }
        }
    }
}
