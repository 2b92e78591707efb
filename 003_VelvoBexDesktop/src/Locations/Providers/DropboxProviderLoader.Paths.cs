using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using VelvoBex.Core.Utils;

namespace VelvoBex.Desktop.Locations.Providers
{
    /// <summary>
    /// Dropbox: its sync folders from the client's info.json, else the default folder in the user profile.
    /// </summary>
    public partial class DropboxProviderLoader
    {
        public override int ProviderId => 0;

        protected override string Name => "Dropbox";

        public override string Scheme => "dropbox";

        protected override string ConfigIdentifier => Name;

        public override bool SupportsMultipleLocations => true;

        public override bool SyncStatusEnabled => false;

        /// <summary>
        /// Each folder is named by its own path, as the client names them: "Dropbox" and
        /// "Dropbox (Acme)" for a business folder.
        /// </summary>
        public override string GetName(string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        public override List<string> GetPath()
        {
            // The client keeps its folders in info.json: {"personal": {"path": ...}, "business": {...}}.
            foreach (var root in new[] { LocalApplicationDataPath, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) })
            {
                var info = System.IO.Path.Combine(root, "Dropbox", "info.json");
                if (!System.IO.File.Exists(info)) continue;
                try
                {
                    var paths = JObject.Parse(System.IO.File.ReadAllText(info)).Properties()
                        .Select(o => (o.Value as JObject)?.Value<string>("path"))
                        .Where(o => !string.IsNullOrWhiteSpace(o) && System.IO.Directory.Exists(o))
                        .ToList();
                    if (paths.Count > 0) return paths;
                }
                catch (Exception e)
                {
                    LogOutHelper.ClientLog.Warn(e);
                }
            }
            return GetUserProfileFolder("Dropbox");
        }
    }
}
