/*
 * Persists settings as one JSON file per Id inside a per-user folder under a base path. Calls
 * before Init throw, since every path is combined with StorageDirPath, which is still null then.
 * Init also writes a first-use file when the folder does not yet exist. Typed loads deserialize
 * into the requested type, or else create, save and return a new default instance; all file access
 * in this process goes through one lock.
 */
using System;
using System.Text;
using System.Security;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelvoBex.Core.Setting
{
    public static class SettingsStorage
    {
        public static string StorageDirPath { get; private set; }

        public static bool IsFirstUse { get; private set; }

        public static void Init(string savepath, string currentUser)
        {
            StorageDirPath = Path.Combine(savepath, currentUser);

            if (!Directory.Exists(StorageDirPath))
            {
                // SaveContent creates the folder, so on the next Init for this user IsFirstUse is
                // false.
                SaveContent("FirstUseSetting", GenerateFirstTimeSetting());
                IsFirstUse = true;
            }
            else
            {
                IsFirstUse = false;
            }
        }

        public static T Create<T>()
            where T : ISettings, new()
        {
            var t = new T();
            // Overwrites any existing file for T's Id with the default instance.
            Save(t);

            return t;
        }

        private static readonly object lockObj = new object();
        public static string Load(string id)
        {
            lock (lockObj)
            {
                // Throws if the file is absent; TryLoad checks Stored first.
                return File.ReadAllText(Path.Combine(StorageDirPath, id));
            }
        }

		public static T Load<T>()
            where T : ISettings, new()
		{
			T ret;

			if (TryLoad<T>(out ret))
				return ret;
			else
				return Create<T>();
		}
		/// <summary>
		/// Returns false rather than throwing when the Id getter throws, the file is absent or holds
		/// no settings, or deserialization fails.
		/// </summary>
		public static bool TryLoad<T>(out T settings)
            where T : ISettings, new()
		{
			string id = null;

			try
			{ id = new T().Id; }
			catch (Exception)
			{
				settings = default(T);
				return false;
			}

			if (!Stored(id))
			{
				settings = default(T);
				return false;
			}

			try
			{
                var content = Load(id);
                // With TypeNameHandling.None the result type comes from T, not from the $type
                // entries that Save writes.
                T t = JsonConvert.DeserializeObject<T>(content, new JsonSerializerSettings
			    {
                    TypeNameHandling = TypeNameHandling.None,
			        Formatting = Newtonsoft.Json.Formatting.None
			    });
			    settings = t;
				// An empty file or a JSON null gives no settings, so Load creates the default.
				return t != null;
			}
			catch (Exception)
			{
				settings = default(T);
				return false;
			}
		}

		public static void Save<T>(T content)
			where T : ISettings
		{
			Save(content.Id, content);
		}

		public static void Save<T>(string id, T content)
		{
			// Indented output with TypeNameHandling.Objects adds a $type entry to each serialized
			// object.
			string json = JsonConvert.SerializeObject(content, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings
			{
				TypeNameHandling = TypeNameHandling.Objects
			});

			SaveContent(id, json);
		}

        public static bool Stored<T>()
            where T : ISettings, new ()
        {
            return Stored(new T().Id);
        }
        public static bool Stored(string id)
        {
            lock (lockObj)
            {
                return File.Exists(Path.Combine(StorageDirPath, id));
            }
        }

        public static bool AnyStored()
        {
            lock (lockObj)
            {
                // True once the user's folder exists, even if it holds no files.
                return Directory.Exists(StorageDirPath);
            }
        }

        public static void Remove(string id)
        {
            lock (lockObj)
            {
                // File.Delete does nothing when the file is missing, but throws if the folder
                // itself is gone.
                File.Delete(Path.Combine(StorageDirPath, id));
            }
        }

        private static void SaveContent(string id, string content)
        {
            lock (lockObj)
            {
                if (!Directory.Exists(StorageDirPath))
                {
                    Directory.CreateDirectory(StorageDirPath);
                }
                File.WriteAllText(Path.Combine(StorageDirPath, id), content, Encoding.UTF8);
            }
        }

        private static string GenerateFirstTimeSetting()
        {
            // Three provider entries with ids "0" to "2", all enabled, plus an empty
            // customLocations list; this is raw JSON without $type entries, saved as
            // FirstUseSetting.
            var providers = new JArray();
            for (int i = 0 ;i < 3;i++)
            {
                var json = new JObject();
                json.Add("providerId", i.ToString());
                json.Add("enable", true);
                providers.Add(json);
            }

            var firstSetting = new JObject();
            firstSetting.Add("providers", providers);
            firstSetting.Add("customLocations", new JArray());
            return firstSetting.ToString();
        }
	}
}
