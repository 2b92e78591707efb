/*
 * Finds the current user's OneDrive folder and builds display names for locations under it.
 * GetPath tries TryGetNextGenPaths first and otherwise reads the registry through GetOldPath,
 * turning any failure into a logged null. GetName prefixes folder names that do not already start
 * with OneDrive.
 */
using VelvoBex.Core.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using Alphaleonis.Win32.Filesystem;
using System.Text.RegularExpressions;

namespace VelvoBex.Desktop.Locations.Providers
{
    public class OneDriveProviderLoader : AbstractOneDriveProviderLoader
    {
        public override int ProviderId
        {
            get { return 1; }
        }

        public override string Scheme
        {
            get
            {
                return "";
            }
        }

        public override bool SupportsMultipleLocations
        {
            get
            {
                return true;
            }
        }

        public override bool SyncStatusEnabled
        {
            get
            {
                return true;
            }
        }

        protected override string Name
        {
            get { return "OneDrive"; }
        }

        protected override string ConfigIdentifier
        {
            // Identical to Name.
            get { return Name; }
        }

        protected override Regex AccountSubkeyRegex
        {
            get
            {
                return null;
            }
        }

        // 在性能中添加的针对于onedrive 进程检测    
        public override bool IsSyncAppRunning()
        {
            // True when at least one local process is named OneDrive.
            return System.Diagnostics.Process.GetProcessesByName("OneDrive").Length >= 1;
        }

        public override string GetName(string path)
        {
            string name = Path.GetFileName(path);
            if (!name.StartsWith(Name, StringComparison.OrdinalIgnoreCase))
            {
                return $@"{Name}\{name}";
            }
            return name;
        }


        public override List<string> GetPath()
        {
            // we prefer next gen whether it or not existed should depend on information it provided
            List<string> paths;
            if (TryGetNextGenPaths(out paths))
            {
                return paths;
            }

            try
            {
                return GetOldPath();
            }
            catch (Exception e)
            {
                // Registry or I/O errors are logged and reported as null, the same result as
                // finding no folder.
                LogOutHelper.ClientLog.Warn(e);
                return null;
            }
        }

        /// <summary>
        /// Returns the path to the most appropriate OneDrive account (if any).
        /// </summary>
        /// <returns>The most appropriate OneDrive user folder path.</returns>
        public List<string> GetOldPath()
        {
            // OpenSubKey returns null when the Accounts key is missing. TryGetUserFolder then
            // fails inside its try and returns false each time, so the method returns null.
            using (RegistryKey nextPath = Registry.CurrentUser.OpenSubKey(NextGenPath))
            {
                string path;
                // The Personal account subkey takes precedence over the later lookups.
                if (TryGetUserFolder(nextPath, "Personal", out path))
                {
                    return new List<string> { path };
                }
                if (TryGetUserFolder(nextPath, string.Empty, out path))
                {
                    return new List<string> { path };
                }
                if (TryGetUserFolder(nextPath, string.Empty, out path))
                {
                    return new List<string> { path };
                }
            }
            
            return null;
        }
    }
}
