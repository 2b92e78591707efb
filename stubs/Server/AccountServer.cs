// Stand-in for the account server (a sign-in service) that ServerRequest and RESTService talk to.
// It serves the six routes of ServerRequest under http://127.0.0.1:<port>/wp-json with JSON,
// decrypts the AES fields with the project's own DataEncryption and keeps its accounts in a JSON
// file: every answer is computed from the request and that file. Passwords are stored only as
// their SHA256. Registration that carries a licence (reg_lic_type 1) is always refused.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using VelvoBex.Core.Utils;

namespace VelvoBex.StandInServer
{
    public class AccountServer
    {
        private const int BadCredentials = 1001, BadToken = 1002, BadOldPassword = 1003, Taken = 1004,
            NoSuchEmail = 1005, LicenceRefused = 1006, Incomplete = 1007, UnknownRoute = 1008,
            DeviceMissing = 1012, DeviceChanged = 1013, Done = 2000;

        private static readonly string[] PrivateFields = { "password", "token", "first_name", "last_name", "phone" };

        private readonly HttpListener listener = new HttpListener();
        private readonly string usersFile;
        private readonly object fileLock = new object();

        public AccountServer(int port, string usersFile)
        {
            this.usersFile = Path.GetFullPath(usersFile);
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public string LogFile => Path.ChangeExtension(usersFile, ".log");

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            JObject reply;
            int status = 200;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var request = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                var auth = context.Request.Headers["Authorization"];
                var token = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
                lock (fileLock)
                {
                    reply = Route(context.Request.Url.AbsolutePath, request, token);
                }
            }
            catch (Exception ex)
            {
                reply = Refusal(Incomplete, ex.Message, 400);
            }
            if (reply["data"]?["status"] is JValue s && s.Type == JTokenType.Integer)
            {
                status = s.Value<int>();
            }
            var bytes = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private JObject Route(string path, JObject request, string token)
        {
            switch (path.TrimEnd('/'))
            {
                case "/wp-json/jwt-auth/v2/token": return SignIn(request);
                case "/wp-json/istAPI/v2/user/get/settings": return WithUser(token, (db, user) => Success(Settings(db, user)));
                case "/wp-json/istAPI/v2/user/upload/log": return WithUser(token, (db, user) => UploadLog(user, request));
                case "/wp-json/istAPI/v2/user/update/password": return WithUser(token, (db, user) => ChangePassword(db, user, request));
                case "/wp-json/istAPI/v2/user/device/register": return Register(request);
                case "/wp-json/istAPI/v2/user/get/multi-lang": return Success(new JObject { { "lang", Texts() } });
                default: return Refusal(UnknownRoute, "unknown route " + path, 404);
            }
        }

        private JObject SignIn(JObject request)
        {
            var db = Load();
            var user = FindUser(db, "username", request.Value<string>("username"));
            if (user == null || user.Value<string>("password") != Decrypt(request, "password"))
            {
                return Refusal(BadCredentials, "invalid username or password", 403);
            }
            var serial = Decrypt(request, "device_SN");
            if (string.IsNullOrEmpty(serial))
            {
                return Refusal(DeviceMissing, "no device serial", 403);
            }
            if (serial != user.Value<string>("device_sn"))
            {
                return Refusal(DeviceChanged, "the device is not the account's", 403);
            }
            user["token"] = Guid.NewGuid().ToString("N");
            Save(db);
            var data = Settings(db, user);
            data["token"] = user["token"];
            return Success(data);
        }

        private JObject UploadLog(JObject user, JObject request)
        {
            var messages = request["message"] as JArray ?? new JArray();
            File.AppendAllLines(LogFile, messages.Select(m => user.Value<string>("username") + " " + m.ToString(Newtonsoft.Json.Formatting.None)));
            return new JObject { { "result", "success" } };
        }

        private JObject ChangePassword(JObject db, JObject user, JObject request)
        {
            if (user.Value<string>("password") != Decrypt(request, "old_password"))
            {
                return Refusal(BadOldPassword, "the old password is wrong", 403);
            }
            user["password"] = Decrypt(request, "new_password");
            Save(db);
            return Success(new JObject(), "password changed");
        }

        private JObject Register(JObject request)
        {
            if (Decrypt(request, "reg_lic_type") == "1")
            {
                return Refusal(LicenceRefused, "licence registration is not available", 403);
            }
            var db = Load();
            var email = Decrypt(request, "reg_email");
            var serial = Decrypt(request, "reg_sn");
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(serial))
            {
                return Refusal(Incomplete, "e-mail and device serial are needed", 400);
            }
            if (request["reg_name"] == null)
            {
                var owner = FindUser(db, "email", email);
                if (owner == null)
                {
                    return Refusal(NoSuchEmail, "no account has this e-mail", 404);
                }
                owner["device_sn"] = serial;
                owner["device_id"] = NextId(db, "next_device_id");
                Save(db);
                return Success(new JObject(), "device registered");
            }
            var name = Decrypt(request, "reg_name");
            var password = Decrypt(request, "reg_password");
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
            {
                return Refusal(Incomplete, "user name and password are needed", 400);
            }
            if (FindUser(db, "username", name) != null || FindUser(db, "email", email) != null)
            {
                return Refusal(Taken, "the user name or e-mail is taken", 409);
            }
            ((JArray)db["users"]).Add(new JObject
            {
                { "user_id", NextId(db, "next_user_id") },
                { "device_id", NextId(db, "next_device_id") },
                { "username", name },
                { "email", email },
                { "password", password },
                { "first_name", Decrypt(request, "reg_fname") },
                { "last_name", Decrypt(request, "reg_lname") },
                { "phone", Decrypt(request, "reg_phone") },
                { "device_sn", serial },
                { "user_role", "user" },
                { "company_id", "" },
                { "company_name", "" },
                { "license_type", "none" },
                { "device_status", "active" },
                { "device_autolock_mins", 0 },
                { "max_allowed_attempt", 5 },
                { "forbidden_ip", "" },
                { "forbidden_app_name", "" },
                { "forbidden_file_extension", "" },
                { "cb_file_name_encryption", true },
                { "cb_encryption_file_only", false },
                { "cb_user_customise_encryption", true }
            });
            Save(db);
            return Success(new JObject(), "account created");
        }

        private JObject WithUser(string token, Func<JObject, JObject, JObject> action)
        {
            var db = Load();
            var user = string.IsNullOrEmpty(token) ? null : FindUser(db, "token", token);
            return user == null ? Refusal(BadToken, "missing or invalid token", 401) : action(db, user);
        }

        private static JObject Settings(JObject db, JObject user)
        {
            var data = (JObject)user.DeepClone();
            foreach (var field in PrivateFields)
            {
                data.Remove(field);
            }
            data["display_name"] = (user.Value<string>("first_name") + " " + user.Value<string>("last_name")).Trim();
            data["app_latest_version"] = new JObject { { "Win", db.Value<string>("app_latest_version") ?? "1.0.0.0" } };
            return data;
        }

        private static JObject Success(JObject data, string message = null)
        {
            data["status"] = "success";
            var reply = new JObject { { "data", data } };
            if (message != null)
            {
                reply["code"] = Done;
                reply["message"] = message;
            }
            return reply;
        }

        private static JObject Refusal(int code, string message, int httpStatus)
        {
            return new JObject
            {
                { "code", code },
                { "message", message },
                { "data", new JObject { { "status", httpStatus } } }
            };
        }

        private static string Decrypt(JObject request, string field)
        {
            var value = request.Value<string>(field);
            return value == null ? null : DataEncryption.AESDecryptString(value);
        }

        private static JObject FindUser(JObject db, string field, string value)
        {
            return value == null ? null : db["users"].OfType<JObject>().FirstOrDefault(u => u.Value<string>(field) == value);
        }

        private static int NextId(JObject db, string counter)
        {
            var id = (db.Value<int?>(counter) ?? 1);
            db[counter] = id + 1;
            return id;
        }

        private static JObject Texts()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang.json")));
        }

        private JObject Load()
        {
            var db = File.Exists(usersFile) ? JObject.Parse(File.ReadAllText(usersFile)) : new JObject();
            if (!(db["users"] is JArray))
            {
                db["users"] = new JArray();
            }
            return db;
        }

        private void Save(JObject db)
        {
            File.WriteAllText(usersFile, db.ToString());
        }
    }
}
