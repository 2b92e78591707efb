/*
 * Writes per-user registry entries that change how Explorer shows a drive: a custom icon per drive
 * letter, and a shell namespace entry under one fixed CLSID whose pinned flag, label, icon and
 * target folder show it in or hide it from the navigation pane. ShowNavigationPaneIcon builds that
 * CLSID key tree on first use through CreateNavigationPaneIconRegistryKey, then overwrites the
 * label, icon and target, while HideNavigationPaneIcon only clears the pinned flag and leaves the
 * keys in place. The set, unset, show and hide methods catch and log exceptions instead of
 * rethrowing them.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VelvoBex.Core.Utils
{
    public class RegistryUtils
    {
        /// <summary>
        /// Relative to the HKCU base key; shared by the show, hide and key-creation methods so they
        /// all address the same namespace entry.
        /// </summary>
        private const string DriveRegPath = @"SOFTWARE\Classes\CLSID\{3d0f0062-a735-45ac-a1d0-0035b877fafb}";

        /// <summary>
        /// 设置指定盘符的默认Icon
        /// </summary>
        public static void SetDefaultDriveIcon(string driveletter, string path)
        {
            try
            {
                var curkey = Registry.CurrentUser;
                // Only the first character is used, upper-cased, so "d" and "d:\" both write under
                // Drives\D; an empty string makes First throw, which the catch logs.
                using (var subkey = curkey.CreateSubKey($@"SOFTWARE\Classes\Applications\Explorer.exe\Drives\{driveletter.ToUpper().First()}\DefaultIcon"))
                {
                    // string.Empty names the key's default value, which holds the icon path.
                    subkey.SetValue(string.Empty, path);
                }

                //通知windows系统刷新图标缓存
                ShellInteropUtils.RefreshIconCache();
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Error("设置驱动器的Icon失败", e);
            }
        }

        public static void UnsetDefaultDriveIcon(string path)
        {
            try
            {
                // Matching letters are gathered first and deleted only after driveKey is closed,
                // so nothing is removed while its parent's subkey names are being enumerated.
                List<string> driveletters = new List<string>();
                var curKey = Registry.CurrentUser;
                var driveKey = curKey.OpenSubKey(@"SOFTWARE\Classes\Applications\Explorer.exe\Drives");
                var drives = driveKey.GetSubKeyNames();
                foreach (var drive in drives)
                {
                    using (var iconKey = driveKey.OpenSubKey($@"{drive}\DefaultIcon"))
                    {
                        if (iconKey is null)
                            continue;

                        // Exact string comparison with the path given to SetDefaultDriveIcon; a
                        // non-string default value makes the cast throw, which ends the whole
                        // method through the catch.
                        if ((string)iconKey.GetValue(string.Empty) == path)
                        {
                            driveletters.Add(drive);
                        }
                    }
                }
                driveKey.Close();

                foreach (var driveletter in driveletters)
                {
                    // The DefaultIcon child is deleted before its parent, because DeleteSubKey
                    // throws on a key that still has subkeys; the same happens if a drive key
                    // holds other subkeys, and the remaining letters are then skipped.
                    Registry.CurrentUser.DeleteSubKey($@"SOFTWARE\Classes\Applications\Explorer.exe\Drives\{driveletter}\DefaultIcon");
                    Registry.CurrentUser.DeleteSubKey($@"SOFTWARE\Classes\Applications\Explorer.exe\Drives\{driveletter}");
                }
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Warn(e);
            }
        }

        /// <summary>
        /// 设置加密盘的Icon在Navigation的目录树状菜单显示
        /// </summary>
        public static void ShowNavigationPaneIcon(string drivePath, string label)
        {
            try
            {
                // Keeps only the first character and appends ":\", so "e:\data" becomes "e:\"; a
                // null drivePath yields just ":\".
                drivePath = drivePath?.FirstOrDefault() + @":\";
                using (var currentKey = GetCurrentRegistryKey(RegistryHive.CurrentUser))
                {
                    // Only the main key is checked, so if it exists but DefaultIcon or
                    // InitPropertyBag is missing, a later step throws after earlier values are
                    // already written.
                    if (!CheckSubKey(currentKey, DriveRegPath))
                    {
                        //create the keys if they are missing, to avoid editing the registry manually.
                        CreateNavigationPaneIconRegistryKey(currentKey);
                    }

                    using (var driveKey = currentKey.OpenSubKey(DriveRegPath, true))
                    {
                        if (driveKey is null)
                        {
                            throw new NullReferenceException();
                        }
                        driveKey.SetValue("System.IsPinnedToNameSpaceTree", 1);
                        // A null value name writes the default value, which serves as the
                        // displayed label.
                        driveKey.SetValue(null, label);
                    }

                    using (var iconKey = currentKey.OpenSubKey($@"{DriveRegPath}\DefaultIcon", true))
                    {
                        if (iconKey is null)
                        {
                            throw new NullReferenceException();
                        }

                        iconKey.SetValue(null, Path.Combine(GetAssemblyFolder(), "driveIcon.ico"));
                    }

                    using (var instancePropKey = currentKey.OpenSubKey($@"{DriveRegPath}\Instance\InitPropertyBag", true))
                    {
                        if (instancePropKey is null)
                        {
                            throw new NullReferenceException();
                        }

                        // Points the namespace entry at the drive root computed above.
                        instancePropKey.SetValue("TargetFolderPath", drivePath);
                    }
                }
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Warn(e);
            }
        }

        public static void HideNavigationPaneIcon()
        {
            try
            {
                using (var currentKey = GetCurrentRegistryKey(RegistryHive.CurrentUser))
                {
                    using (var driveKey = currentKey.OpenSubKey(DriveRegPath, true))
                    {
                        if (driveKey is null && !EnvironmentUtils.BelowEight)
                        {
                            throw new NullReferenceException();
                        }
                        // Only the pinned flag is cleared, so a later ShowNavigationPaneIcon finds
                        // the key tree already present and skips creating it.
                        driveKey.SetValue("System.IsPinnedToNameSpaceTree", 0);
                    }
                }
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Warn(e);
            }
        }

        /// <summary>
        /// Tries the 64-bit registry view and opens the 32-bit view only if that attempt throws.
        /// </summary>
        private static RegistryKey GetCurrentRegistryKey(RegistryHive hive)
        {
            RegistryKey curKey = null;
            try
            {
                curKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            }
            catch (Exception)
            {
            }
            return curKey ?? RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
        }

        /// <summary>
        /// Writes the full key tree with fixed values; the pinned flag starts at 0, and
        /// ShowNavigationPaneIcon sets it to 1 right after this call.
        /// </summary>
        private static void CreateNavigationPaneIconRegistryKey(RegistryKey curKey)
        {
            //main key
            CreateSetSubKey(curKey, DriveRegPath, null, "EvvoLin", RegistryValueKind.String);
            CreateSetSubKey(curKey, DriveRegPath, "SortOrderIndex", 66, RegistryValueKind.DWord);
            CreateSetSubKey(curKey, DriveRegPath, "System.IsPinnedToNameSpaceTree", 0, RegistryValueKind.DWord);
            CreateSetSubKey(curKey, $@"{DriveRegPath}\DefaultIcon", null, Path.Combine(GetAssemblyFolder(), "driveIcon.ico"), RegistryValueKind.String);
            CreateSetSubKey(curKey, $@"{DriveRegPath}\InProcServer32", null, @"%systemroot%\system32\shell32.dll", RegistryValueKind.String);
            CreateSetSubKey(curKey, $@"{DriveRegPath}\ShellFolder", @"Attributes", -260046771, RegistryValueKind.DWord);
            CreateSetSubKey(curKey, $@"{DriveRegPath}\ShellFolder", @"FolderValueFlags", 40, RegistryValueKind.DWord);

            //instance
            CreateSetSubKey(curKey, $@"{DriveRegPath}\Instance", "CLSID", "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}", RegistryValueKind.String);
            CreateSetSubKey(curKey, $@"{DriveRegPath}\Instance\InitPropertyBag", "Attributes", 17, RegistryValueKind.DWord);
        }

        private static bool CheckSubKey(RegistryKey curkey, string subkeyName)
        {
            // Opens read-only and disposes the key at once; only its existence matters.
            using (var tempKey = curkey.OpenSubKey(subkeyName))
            {
                return tempKey != null;
            }
        }

        private static void CreateSetSubKey(RegistryKey curkey, string subkeyName, string valueName, object value, RegistryValueKind valuekind)
        {
            // CreateSubKey opens the key writable if it already exists, so repeated calls on one
            // path just add values to it.
            using (var tempKey = curkey.CreateSubKey(subkeyName))
            {
                if (tempKey is null)
                {
                    throw new NullReferenceException();
                }
                tempKey.SetValue(valueName, value, valuekind);
            }
        }

        public static string GetAssemblyFolder()
        {
            var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            return Path.GetDirectoryName(path);
        }
    }
}
