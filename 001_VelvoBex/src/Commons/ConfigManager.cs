using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using VelvoBex.Core.Enitity;
using VelvoBex.Core.Utils;

namespace VelvoBex.Commons
{
    /// <summary>
    /// The program's own settings: where it keeps its files, the language, the signed-in user's
    /// settings and the remembered sign-in.
    /// </summary>
    public class ConfigManager
    {
        public static readonly string IstLocalDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvoLin", "IstCrypto");

        private static readonly string LoginInfoFile = Path.Combine(IstLocalDir, "setting", "login.json");
        private static readonly string LanguageFile = Path.Combine(IstLocalDir, "setting", "language");

        public static ConfigManager Current { get; } = new ConfigManager();

        public string LinkForgotPasswordAddress => "https://www.example/forgot-password";
        public string LinkTermsAddress => "https://www.example/terms";
        public string LinkPrivacyAddress => "https://www.example/privacy";
        public string LinkContactAddress => "https://www.example/contact";

        /// <summary>
        /// "English" unless another language was saved.
        /// </summary>
        public string Language => File.Exists(LanguageFile) ? File.ReadAllText(LanguageFile).Trim() : "English";

        public UserSetting CurrentUserSetting { get; set; }

        /// <summary>
        /// True when a sign-in was remembered; the password is kept only in its encrypted form.
        /// </summary>
        public bool GetSaveLoginInfo(out string userName, out string password)
        {
            userName = password = null;
            try
            {
                if (!File.Exists(LoginInfoFile)) return false;
                var info = JObject.Parse(File.ReadAllText(LoginInfoFile));
                userName = info.Value<string>("userName");
                password = DataEncryption.AESDecryptString(info.Value<string>("password"));
                return true;
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Warn("GetSaveLoginInfo", e);
                return false;
            }
        }

        /// <summary>
        /// Remembers the sign-in, or forgets the one remembered before.
        /// </summary>
        public Task SaveLoginInfoAsync(bool remember, string loginName, string password)
        {
            return Task.Run(() =>
            {
                if (!remember)
                {
                    File.Delete(LoginInfoFile);
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(LoginInfoFile));
                File.WriteAllText(LoginInfoFile, new JObject
                {
                    { "userName", loginName },
                    { "password", DataEncryption.AESEncryptString(password ?? "") }
                }.ToString());
            });
        }

        /// <summary>
        /// The text for the key in Languages/&lt;Language&gt;.xml beside the program; null when
        /// there is none.
        /// </summary>
        public string GetLanguageXMLValue(string key)
        {
            try
            {
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", Language + ".xml");
                return XDocument.Load(file).Root.Elements("Item").FirstOrDefault(o => (string)o.Attribute("Key") == key)?.Value;
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Warn("GetLanguageXMLValue " + key, e);
                return null;
            }
        }
    }
}
