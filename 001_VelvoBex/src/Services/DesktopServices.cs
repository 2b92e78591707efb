/*
 * Mounts the encrypted virtual drive and keeps it in step with the user's settings. Init must run
 * first: it loads or builds the volume settings, picks a free drive letter, creates Core and
 * LocationService, and mounts the volume. The other methods then work through those two
 * properties. UnInit stops location refreshing and unmounts. OpenVirtualDisk shows the drive, or a
 * file in it, in Explorer. UpdateUserSetting applies changed server settings to the running drive,
 * and IsDeniedFileExtension checks an extension against the stored deny list.
 */
using VelvoBex.Core;
using VelvoBex.Core.Enitity;
using VelvoBex.Core.Setting;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop;
using VelvoBex.Desktop.Locations;
using VelvoBex.ViewModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace VelvoBex.Services
{
    public class DesktopServices
    {
        /// <summary>
        /// The list order is the search order used by FindDriveLetter.
        /// </summary>
        private static readonly List<string> ALL_DRIVE_LETTER =
            new List<string>() {
                "A:", "B:", "C:", "D:", "E:", "F:", "G:", "H:", "I:", "J:", "K:", "L:", "M:",
                "N:", "O:", "P:", "Q:", "R:", "S:", "T:", "U:", "V:", "W:", "X:", "Y:", "Z:"};
        /// <summary>
        /// Init sets this once a drive letter is found, before the mount is tried. While it is
        /// null, OpenVirtualDisk throws and UnInit does nothing.
        /// </summary>
        public EvvoLinCore Core { get; set; }
        public DesktopApp LocationService { get; private set; }

        /// <summary>
        /// Returns false when every drive letter is taken or when mounting or starting the refresh
        /// throws. Returns true once the volume is mounted and refreshing has started.
        /// </summary>
        public bool Init(UserSetting userSetting)
        {
            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvoLin\\IstCrypto");
            string settingDir = Path.Combine(appDataDir, "setting");
            if (!Directory.Exists(settingDir))
            {
                Directory.CreateDirectory(settingDir);
            }
            SettingsStorage.Init(Path.Combine(appDataDir, "cache"), userSetting.Username);
            var coreSetting = new CoreSetting();
            if (SettingsStorage.IsFirstUse)
            {
                coreSetting.VolumeSettings = new VolumeSettings()
                {
                    DriveLetter = "M:",
                    Label = "cloudAshur",
                    DriverIconPath = Path.Combine(RegistryUtils.GetAssemblyFolder(), "driveIcon.ico"),
                    SpecailFolderPath = settingDir,
                    MountAsFixedEnabled = true,
                    MountInMountManagerEnabled = true,
                    MountForAllUsersEnabled = true
                };
            }
            else
            {
                coreSetting.VolumeSettings = SettingsStorage.Load<VolumeSettings>();
                // A saved setting with a blank drive letter is discarded whole and replaced by the
                // same defaults as a first run.
                if (string.IsNullOrWhiteSpace(coreSetting.VolumeSettings.DriveLetter))
                {
                    coreSetting.VolumeSettings = new VolumeSettings()
                    {
                        DriveLetter = "M:",
                        Label = "cloudAshur",
                        DriverIconPath = Path.Combine(RegistryUtils.GetAssemblyFolder(), "driveIcon.ico"),
                        SpecailFolderPath = settingDir,
                        MountAsFixedEnabled = true,
                        MountInMountManagerEnabled = true,
                        MountForAllUsersEnabled = true
                    };
                }
            }
            // The saved or default letter is only a first choice; if it is taken, another free
            // letter is used, and the result is not written back to storage here.
            coreSetting.VolumeSettings.DriveLetter = FindDriveLetter(coreSetting.VolumeSettings.DriveLetter);
            if (coreSetting.VolumeSettings.DriveLetter == null)
            {
                return false;
            }
            // The user's switches from the server override the loaded values on every Init, and
            // long paths are always turned on.
            coreSetting.VolumeSettings.IsShowEncFileOnly = userSetting.CBEncryptionFileOnly;
            coreSetting.VolumeSettings.IsEncFileName = userSetting.CBFileNameEncryption;
            coreSetting.VolumeSettings.LongPathsEnabled = true;
            coreSetting.VolumeSettings.DeniedProcessList = userSetting.ForbiddenAppName;
            coreSetting.VolumeSettings.DeniedFileExtensionList = userSetting.ForbiddenFileExtension;
            Core = new EvvoLinCore(coreSetting, null);
            LocationService = new DesktopApp(Core, new DeskAppViewModel());
            try
            {
                LocationService.MountVolume();
                DesktopLocationManager.Instance.StartRefreshLocations();
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public void UnInit()
        {
            if (Core != null)
            {
                DesktopLocationManager.Instance.StopRefreshLocations();
                LocationService.UnMountVolume();
                // Reset runs only after unmounting, and only when Init got far enough to create
                // Core.
                Core.CoreSetting.Reset();
            }
        }
        public void OpenVirtualDisk(string physicalPath = null)
        {
            if (Core == null)
            {
                throw new InvalidOperationException("不可以没有初始化操作");
            }
            if (LocationService != null)
            {
                string path = null;
                // With no path, Explorer opens the drive root, e.g. "M:\". Otherwise
                // GetVirtualPath's result is appended straight after the letter, so a result such
                // as "\docs\a.txt" gives "/select, M:\docs\a.txt", which opens the folder with
                // that file selected. A FileNotFoundException falls back to the root.
                if (string.IsNullOrWhiteSpace(physicalPath))
                {
                    path = Core.CoreSetting.VolumeSettings.DriveLetter + "\\";
                }
                else
                {
                    try
                    {
                        path = LocationService.FileSystemService.GetVirtualPath(physicalPath);
                        path = "/select, " + Core.CoreSetting.VolumeSettings.DriveLetter + path;
                    }
                    catch (FileNotFoundException fe)
                    {
                        path = Core.CoreSetting.VolumeSettings.DriveLetter + "\\";
                    }
                }
                Process.Start("explorer", path);
            }
        }

        public void UpdateEncConfig(bool isShowEncFileOnly, bool isEncFileName)
        {
            LocationService.FileSystemService.UpdateEncConfig(isShowEncFileOnly, isEncFileName);
        }

        /// <summary>
        /// Brings the mounted drive to settings changed on the server: the denied processes and
        /// file types that it no longer lists are removed, the new ones added, and both switches
        /// set.
        /// </summary>
        public void UpdateUserSetting(UserSetting userSetting)
        {
            var fileSystem = LocationService.FileSystemService;
            var volumeSettings = Core.CoreSetting.VolumeSettings;
            // Except yields the old entries that are absent from the new list, and ToList fixes
            // that set before any delete is made.
            foreach (var name in volumeSettings.DeniedProcessList.Except(userSetting.ForbiddenAppName).ToList())
                fileSystem.DeleteDeniedProcess(name);
            foreach (var name in userSetting.ForbiddenAppName)
                fileSystem.AddDeniedProcess(name);
            foreach (var extension in volumeSettings.DeniedFileExtensionList.Except(userSetting.ForbiddenFileExtension).ToList())
                fileSystem.DeleteDeniedFileExtension(extension);
            foreach (var extension in userSetting.ForbiddenFileExtension)
                fileSystem.AddDeniedFileExtension(extension);
            UpdateEncConfig(userSetting.CBEncryptionFileOnly, userSetting.CBFileNameEncryption);
        }

        public bool IsDeniedFileExtension(string fileExtension)
        {
            if(string.IsNullOrWhiteSpace(fileExtension))
            {
                return false;
            }
            if(Core?.CoreSetting?.VolumeSettings?.DeniedFileExtensionList == null)
            {
                return false;
            }
            // Stored entries are compared without a leading dot. An entry "EXE" matches ".exe" or
            // ".EXE" because case is ignored, but an argument written "exe" never matches.
            return Core.CoreSetting.VolumeSettings.DeniedFileExtensionList.Any(o => string.Format(".{0}",o).ToLower() == fileExtension.ToLower());
        }

        /// <summary>
        /// Returns the first free letter at or after firstChoice, wrapping around to A: if needed,
        /// or null when all 26 are in use. A choice not found in the list, such as lowercase "m:",
        /// starts the search at A:.
        /// </summary>
        private string FindDriveLetter(string firstChoice)
        {
            int start = ALL_DRIVE_LETTER.IndexOf(firstChoice);
            if (start < 0)
            {
                start = 0;
            }
            // Each drive name's first character, lowercased (e.g. "c" from "C:\"), marks that
            // letter as used.
            List<char> usedLetters = System.IO.DriveInfo.GetDrives().Select(d => d.Name.ToLower().First()).ToList();
            // Example: firstChoice "M:" with M and N in use returns "O:". If M through Z are all
            // in use, the second loop scans A: to L:.
            for (int i = start; i < ALL_DRIVE_LETTER.Count; i++)
            {
                String letter = ALL_DRIVE_LETTER[i];
                char l = letter.ToLower().First();
                if (!usedLetters.Any(o => o == l))
                {
                    return letter;
                }
            }
            for (int i = 0; i < start; i++)
            {
                String letter = ALL_DRIVE_LETTER[i];
                char l = letter.ToLower().First();
                if (!usedLetters.Any(o => o == l))
                {
                    return letter;
                }
            }
            return null;
        }
    }
}
