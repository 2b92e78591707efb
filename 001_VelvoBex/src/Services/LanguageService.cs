/*
 * Reads the list of UI languages from a config file beside the program and keeps a local copy of
 * server message texts keyed by numeric code. SaveCodeLanguageJsonFile downloads the texts through
 * ServicesHolder.RESTService and writes them to disk. GetCodeLangMsg reads that file back and
 * picks the text for a code in the current language. Both lock the same path string, so within one
 * instance a read never overlaps a write.
 */
using VelvoBex.Commons;
using VelvoBex.Core.Enitity;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using VelvoBex.Core.Utils;

namespace VelvoBex.Services
{
    public class LanguageService
    {
        string CONFIG_FILE_PATH = string.Format("{0}/Languages/config.json", AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// The same path with "1" appended names the fallback file used when a write fails.
        /// </summary>
        string CODE_LANG_FILE_PATH = string.Format("{0}/language/code_lang.json", ConfigManager.IstLocalDir);
        private bool isSaveCodeFile = false;

        /// <summary>
        /// Each element must be an object with "en_name" and "name" fields. A missing file, an
        /// empty array, a parse error or a malformed element all give null rather than an empty
        /// list.
        /// </summary>
        public List<LanguageItem> GetAvailableLanguages()
        {
            if (System.IO.File.Exists(CONFIG_FILE_PATH))
            {
                try
                {
                    JArray jsonArray = JArray.Parse(System.IO.File.ReadAllText(CONFIG_FILE_PATH, System.Text.Encoding.UTF8));
                    if (jsonArray != null && jsonArray.HasValues)
                    {
                        List<LanguageItem> langs = new List<LanguageItem>();
                        foreach (JObject lang in jsonArray)
                        {
                            langs.Add(new LanguageItem() { LanguageEnglishName = lang["en_name"].ToString(), LanguageName = lang["name"].ToString() });
                        }
                        return langs;
                    }
                }
                catch (Exception e)
                {
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// 异步请求code 对应的lang json格式文件
        /// </summary>
        public async void SaveCodeLanguageJsonFile()
        {
            // Callers cannot await this method: it returns at this await, and the file is written
            // later on the continuation. Nothing is written when the download yields null.
            var json = await ServicesHolder.RESTService.GetMultiLangJson();
            if (json != null)
            {
                lock (CODE_LANG_FILE_PATH)
                {
                    try
                    {
                        // Creating the folder first lets WriteAllText succeed on a first run, when
                        // the language folder does not exist yet.
                        if (!Directory.Exists(String.Format("{0}/language", ConfigManager.IstLocalDir)))
                        {
                            Directory.CreateDirectory(String.Format("{0}/language", ConfigManager.IstLocalDir));
                        }
                        File.WriteAllText(CODE_LANG_FILE_PATH, json);
                        LogOutHelper.ClientLog.Info("成功下载code lang json 文件");
                    }
                    catch (Exception e)
                    {
                        LogOutHelper.ClientLog.Error("写code lang json 文件失败", e);
                        try
                        {
                            if (!Directory.Exists(String.Format("{0}/language", ConfigManager.IstLocalDir)))
                            {
                                Directory.CreateDirectory(String.Format("{0}/language", ConfigManager.IstLocalDir));
                            }
                            // If the first write fails, the text goes to a sibling file whose name
                            // ends in "1" (code_lang.json1), which GetCodeLangMsg reads when the
                            // first file cannot be read.
                            File.WriteAllText(CODE_LANG_FILE_PATH + 1, json);
                        }
                        catch (Exception fallbackError)
                        {
                            LogOutHelper.ClientLog.Error("写code lang json 备用文件失败", fallbackError);
                        }
                    }
                }
            }
            //写完文件设为true
            isSaveCodeFile = true;
        }
        /// <summary>
        /// 获取code 对应lang的临时数据
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public string GetCodeLangMsg(int code)
        {
            try
            {
                // Only "Chinese" maps to "zh"; every other setting, including an unknown name,
                // reads the "en" texts.
                string codeLang = ConvertToServerLang(ConfigManager.Current.Language);//zh,en
                string json = null;
                lock (CODE_LANG_FILE_PATH)
                {
                    try
                    {
                        json = System.IO.File.ReadAllText(CODE_LANG_FILE_PATH);
                    }
                    catch (Exception e)
                    {
                        LogOutHelper.ClientLog.Error("获取code lang读文件", e);
                        // The retry reads the sibling file that a failed write leaves. If it fails
                        // too, json stays null and the method returns null.
                        try { json = System.IO.File.ReadAllText(CODE_LANG_FILE_PATH + 1); } catch (Exception) { }
                    }
                }

                if (json != null)
                {
                    try
                    {
                        // The file is an object keyed first by code text and then by language; for
                        // example, code 1001 with Chinese reads json["1001"]["zh"]. A missing code
                        // or language throws, is logged, and the method returns null.
                        return JToken.Parse(json)[code.ToString()][codeLang].ToString();
                    }
                    catch (Exception e)
                    {
                        LogOutHelper.ClientLog.Error("获取code lang解析json 错误", e);
                    }
                }
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Error("获取code lang 对应值错误", e);
            }
            return null;
        }
        public string ConvertToServerLang(string lang)
        {
            if (lang == "Chinese")
            {
                return "zh";
            } else if (lang == "English"){
                return "en";
            }
            // Fallback for any name other than the two known ones, null included.
            return "en";
        }
    }
}
