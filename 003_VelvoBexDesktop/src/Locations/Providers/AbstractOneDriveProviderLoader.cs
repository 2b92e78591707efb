/*
 * Shared base for the OneDrive loaders. It declares on-demand file support and classifies each
 * file as local, online-only or cached from its reparse tag and Offline attribute, while
 * directories are always reported as local. Subclasses find account folders under the NextGenPath
 * registry key, using TryGetUserFolder to read an account's UserFolder value.
 */
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using Microsoft.Win32;

namespace VelvoBex.Desktop.Locations.Providers
{
    public abstract class AbstractOneDriveProviderLoader : AbstractProviderLoader
    {
        protected const string NextGenPath = @"Software\Microsoft\OneDrive\Accounts";

        private const int ReparseTagCloud = unchecked((int)0x9000001A);
        private const int ReparseTagCloudMask = 0x0000F000;

        public override bool OnDemandFilesSupported { get { return true; } }

        public override bool DownloadOnDemandFilesSupported { get { return true; } }

        #region 在该类定义访问器
        protected abstract Regex AccountSubkeyRegex { get; }
        #endregion
        #region 重写方法
        protected override OnDemandState GetOnDemandStateOfDirectory(string path)
        {
            return OnDemandState.Local;
        }

        public override OnDemandState GetOnDemandStateOfFile(string path, FileSystemEntryInfo info)
        {
            // If path were not allowed to be one drive path this method would not be called
            // If file is a cloud reparse point we assume that this is a stub file
            // We also consider the possibilty of the file having the FILE_ATTRIBUTE_OFFLINE attribute set
            if (EnvironmentUtils.EqualsEightOne)
                return OnDemandState.Local;
            // The test passes when every set bit of the tag lies inside ReparseTagCloud or the
            // mask bits. For example, 0x9000701A clears to zero and counts as cloud, while a tag
            // such as 0xA000000C keeps 0x20000004 and does not.
            var hasCloudTag = ((int)info.ReparsePointTag & ~ReparseTagCloud & ~ReparseTagCloudMask) == 0;
            if (!info.IsReparsePoint || !hasCloudTag)
                return OnDemandState.Local;

            // A cloud reparse point with Offline set is online-only; without that attribute its
            // content is cached locally.
            if ((info.Attributes & FileAttributes.Offline) == FileAttributes.Offline)
                return OnDemandState.Online;
            return OnDemandState.OnlineCached;
        }
        #endregion
        #region 其他方法
        protected bool TryGetNextGenPaths(out List<string> paths)
        {
            try
            {
                paths = new List<string>();

                return paths.Count > 0;
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Warn(e);
                paths = null;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the subkey has a non-blank UserFolder string naming an existing
        /// directory. A missing subkey leaves path null, and any exception, including one from a
        /// null key, yields false with path null.
        /// </summary>
        protected static bool TryGetUserFolder(RegistryKey key, string subKeyName, out string path)
        {
            try
            {
                using (RegistryKey accountKey = key.OpenSubKey(subKeyName))
                {
                    path = accountKey?.GetValue("UserFolder") as string;
                    return !String.IsNullOrWhiteSpace(path) && System.IO.Directory.Exists(path);
                }
            }
            catch (Exception)
            {
                path = null;
                return false;
            }
        }
        #endregion
    }
}
