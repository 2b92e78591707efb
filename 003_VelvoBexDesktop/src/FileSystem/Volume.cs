using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using callback.CBFSConnect;
using VelvoBex.Core;
using VelvoBex.Core.Encryption;
using VelvoBex.Core.Setting;
using VelvoBex.Core.Utils;
using VelvoBex.Core.Volume;
using VelvoBex.Desktop.Common;
using VelvoBex.Desktop.FileSystem.Delegate;
using VelvoBex.Desktop.FileSystem.Exceptions;
using VelvoBex.Desktop.Locations;

namespace VelvoBex.Desktop.FileSystem
{
    public class Volume : AbstractVolume
    {
        private readonly EvvoLinCore _core;
        private readonly IFileSystemDelegate _delegate;
        private readonly VolumeSettings _volumeSettings;
        private readonly EncryptionService _enService;

        private ISCallbackFileSystem fileSystem;
        private readonly ManualResetEvent resetEvent = new ManualResetEvent(false);
        private readonly object lockObj = new object();
        private readonly object lockDeniedListObj = new object();
        private string driveName;
        private uint mountFlags;
        private MountState _mountState = MountState.Unmounted;
        private readonly string guid;

        public override MountState MountState
        {
            set { _mountState = value; }
            get { return _mountState; }
        }

        public Volume(string guid, EvvoLinCore core, IFileSystemDelegate sysDelegate)
        {
            this.guid = guid;
            _core = core;
            _delegate = sysDelegate;
            _volumeSettings = _core.CoreSetting.VolumeSettings;
            _enService = new EncryptionService();
        }

        private void MountInThread()
        {
            Thread mountingThread = new Thread(
                delegate()
                {
                    lock (lockObj)
                    {
                        try
                        {
                            fileSystem.CreateStorage();
                            fileSystem.MountMedia(0);
                            //Granted and Denied Process From this 
                            fileSystem.AddGrantedProcess(string.Empty, -1, true, 3);
                            if (_volumeSettings.DeniedProcessList != null)
                            {
                                foreach (string processName in _volumeSettings.DeniedProcessList)
                                {
                                    if (!string.IsNullOrWhiteSpace(processName))
                                    {
                                        fileSystem.AddDeniedProcess(processName, 0, true, 3);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LogOutHelper.ClientLog.Error("Volume mount 线程错误", e);
                            // On any failure during creation, mounting or process setup the
                            // half-made storage is removed so the next attempt starts fresh;
                            // errors from the removal are ignored.
                            if (fileSystem.StoragePresent)
                            {
                                try
                                {
                                    fileSystem.DeleteStorage(true);
                                }
                                catch (Exception)
                                {
                                    // swallow
                                }
                            }
                        }
                    }
                }
                );
            mountingThread.Start();
            var startMountTime = DateTime.Now;
            // The mount itself runs on a worker thread while this thread polls it once a second;
            // after 300000 ms (5 minutes) of no finish it throws, leaving the worker running.
            while (mountingThread.IsAlive)
            {
                if (startMountTime.AddMilliseconds(300000) < DateTime.Now)
                {
                    LogOutHelper.ClientLog.Error("mount over time");
                    throw new VolumeMountTimedOutExcpetion();
                }
                Thread.Sleep(1000);
            }
            /*
             * Add mounting point
             */
            if (fileSystem.StoragePresent)
            {
                // The mounting point is added only after the worker thread has ended, and only if
                // it left the storage in place; a failed mount deletes the storage, so this step
                // is skipped.
                fileSystem.AddMountingPoint(driveName, 131072, 0L);
            }
        }

        public override void Mount()
        {
            try
            {
                LogOutHelper.ClientLog.Info("Volumnn 开始 Mount");
                _mountState = MountState.Mounting;
                // When the configured letter fails this check the volume falls back to "M:" and
                // writes that back into the settings.
                if (DriveUtils.IsDriverLetterValid(_volumeSettings.DriveLetter))
                {
                    LogOutHelper.ClientLog.Error("该卷的驱动器符号已经存在");
                    _volumeSettings.DriveLetter = "M:";
                }
                var storageType = _volumeSettings.MountAsFixedEnabled
                    ? CombinedDriveType.Fixed
                    : DesktopLocationManager.Instance.StorageType;

                // Setup runs only while no file system object exists; calling Mount again while
                // one is present does nothing.
                if (fileSystem == null)
                {
                    // Create a new ISCallbackFileSystem class instance and assign event handlers.
                    fileSystem = new ISCallbackFileSystem(this, _core, _delegate);

                    fileSystem.Initialize(guid);

                    // set the event handlers
                    fileSystem.OnMount += delegate(object sender, CbfsMountEventArgs e)
                    {
                        // The event only moves Mounting to Mounted, so a late event after Unmount
                        // has begun does not flip the state back.
                        if (_mountState == MountState.Mounting)
                        {
                            _mountState = MountState.Mounted;
                            if (_delegate != null) _delegate.OnVolumeMounted();
                        }
                    };
                    fileSystem.OnUnmount += delegate
                    {
                        // Only an unmount started through Unmount moves the state to Unmounted and
                        // tells the delegate.
                        if (_mountState == MountState.Unmounting)
                        {
                            _mountState = MountState.Unmounted;
                            if (_delegate != null) _delegate.OnVolumeUnmounted();
                        }
                    };

                    fileSystem.Config("FastRenameMove=" + true);

                    fileSystem.Config("SectorSize=512");

                    #region Fine Tuning

                    // set file system name
                    fileSystem.FileSystemName = "NTFS";

                    // Extended named streams (Alternate Data Streams)
                    fileSystem.SetNamedStreamSupport(DesktopLocationManager.Instance.SupportsNamedStreams);

                    // Set FireAllOpenCloseEvents = true
                    // to process open/close events for directories as well as files.
                    fileSystem.FireAllOpenCloseEvents = true;

                    // Set Case Sensitive = true
                    // to enable case-sensitive file names in the virtual drive.
                    // Otherwise the virtual disk will be case-insensitive,
                    // i.e. similar to NTFS.
                    fileSystem.UseCaseSensitiveFileNames = true;

                    // Avoid simultaneous OnQueryInfo events firing
                    // for any particular file from different threads
                    fileSystem.SerializeEvents = true;
                    fileSystem.SerializeAccess = false;

                    fileSystem.ProcessRestrictionsEnabled = true;
                    fileSystem.UseShortFileNames = false;
                    #endregion

                    #region File Caching

                    bool cacheMetadata = true;
                    fileSystem.FileCache = CbfsFileCaches.fcNone;

                    fileSystem.MetadataCacheEnabled = cacheMetadata;
                    fileSystem.NonExistentFilesCacheEnabled = cacheMetadata;
                    #endregion

                    /*
                         * Set media type as required
                         */
                    fileSystem.StorageCharacteristics = Utils.StorageTypeCharacteristics[storageType];

                    if (!EnvironmentUtils.BelowEight
                        && _volumeSettings.MountForAllUsersEnabled
                        && _volumeSettings.MountInMountManagerEnabled)
                    {
                        // On Windows 8 or later, mounting for all users through the mount manager
                        // clears the media characteristics chosen above.
                        fileSystem.StorageCharacteristics = 0;
                    }

                    // calculate mount flags for unmount operation
                    driveName = Utils.GetMountPoint(_volumeSettings.DriveLetter, storageType, _volumeSettings.Label);
                    mountFlags = Utils.CalcValidMountPointFlags(storageType, _volumeSettings.MountForAllUsersEnabled,
                        _volumeSettings.MountInMountManagerEnabled);

                    MountInThread();
                    RegistryUtils.SetDefaultDriveIcon(_volumeSettings.DriveLetter,_volumeSettings.DriverIconPath);
                }
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error(ex);
                // A failed mount undoes what it can, drops the file system object so a later Mount
                // builds it again, and rethrows the exception.
                if (MountState == MountState.Mounted)
                {
                    Unmount();
                }
                RegistryUtils.UnsetDefaultDriveIcon(_volumeSettings.DriverIconPath);
                fileSystem = null;
                throw ex;
            }
            
        }
        public override void Unmount()
        {
            // Does nothing when the volume is already unmounted or unmounting, so repeated calls
            // are harmless.
            if (_mountState!= MountState.Unmounted && _mountState != MountState.Unmounting)
            {
                LogOutHelper.ClientLog.Info("starting umount volume");

                _mountState = MountState.Unmounting;

                /*
                 * unmount if active 
                 */
                if (fileSystem.Active)
                {
                    /*
                      * Remove virtual disk mount point
                      */
                    LogOutHelper.ClientLog.Info(" RemoveMountingPoint begin");
                    // Mounting points are removed from the last index down, so removing one does
                    // not shift the indexes still to be removed.
                    for (int i = fileSystem.MountingPoints.Count - 1; i >= 0; i--)
                    {
                        fileSystem.RemoveMountingPoint(i, string.Empty, 0, 0);
                    }
                    LogOutHelper.ClientLog.Info(" RemoveMountingPoint end");

                    LogOutHelper.ClientLog.Info(" UnmountMedia begin");
                    /*
                     * unmounting the media
                    */
                    if (fileSystem.Active)
                        fileSystem.UnmountMedia(true);
                    LogOutHelper.ClientLog.Info(" UnmountMedia end");
                    LogOutHelper.ClientLog.Info(" DeleteStorage begin");
                    /*
                     * delete storage if present
                     */
                    if (fileSystem.StoragePresent)
                        fileSystem.DeleteStorage(true);
                    LogOutHelper.ClientLog.Info(" DeleteStorage end");
                }
                RegistryUtils.UnsetDefaultDriveIcon(_volumeSettings.DriverIconPath);
                // The object is dropped even when the storage was not active, so the next Mount
                // starts from scratch.
                fileSystem = null;
            }
        }

        /// <summary>
        /// Returns 1 when added, 2 when the name is already listed, 0 when the driver call or
        /// saving fails. The driver is updated before the list, so a failure leaves the saved list
        /// unchanged.
        /// </summary>
        public override int AddDeniedProcess(string processName)
        {
            lock (lockDeniedListObj)
            {
                if (_volumeSettings.DeniedProcessList == null)
                {
                    _volumeSettings.DeniedProcessList = new List<string>();
                }
                if (!_volumeSettings.DeniedProcessList.Contains(processName))
                {
                    try
                    {
                        // Needs a mounted file system; before Mount or after Unmount this returns
                        // 0.
                        if (fileSystem == null)
                        {
                            throw new InvalidOperationException("fileSystem 必须先初始化");
                        }
                        fileSystem.AddDeniedProcess(processName, 0, true, 3);
                        _volumeSettings.DeniedProcessList.Add(processName);
                        SettingsStorage.Save(_volumeSettings);
                        return 1;
                    }
                    catch (Exception ex)
                    {
                        LogOutHelper.ClientLog.Error(ex);
                        return 0;
                    }
                }
                return 2;
            }
        }

        /// <summary>
        /// Returns 1 when removed, 2 when the name is not listed, 0 on failure; same order as
        /// AddDeniedProcess.
        /// </summary>
        public override int DeleteDeniedProcess(string processName)
        {
            lock (lockDeniedListObj)
            {
                if (_volumeSettings.DeniedProcessList == null)
                {
                    _volumeSettings.DeniedProcessList = new List<string>();
                }
                if (_volumeSettings.DeniedProcessList.Contains(processName))
                {
                    try
                    {
                        if (fileSystem == null)
                        {
                            throw new InvalidOperationException("fileSystem 必须先初始化");
                        }
                        fileSystem.RemoveDeniedProcess(processName, 0);
                        _volumeSettings.DeniedProcessList.Remove(processName);
                        SettingsStorage.Save(_volumeSettings);
                        return 1;
                    }
                    catch (Exception ex)
                    {
                        LogOutHelper.ClientLog.Error(ex);
                        return 0;
                    }
                }
                return 2;
            }
        }

        /// <summary>
        /// Extensions are kept lower case, so "TXT" and "txt" count as one entry. Returns 0 for
        /// blank input, 1 when added, 2 when already present.
        /// </summary>
        public override int AddDeniedFileExtension(string fileExtension)
        {
            lock (lockDeniedListObj)
            {
                if (string.IsNullOrWhiteSpace(fileExtension))
                {
                    return 0;
                }
                fileExtension = fileExtension.ToLower();
                if (_volumeSettings.DeniedFileExtensionList == null)
                {
                    _volumeSettings.DeniedFileExtensionList = new List<string>();
                }
                if (!_volumeSettings.DeniedFileExtensionList.Contains(fileExtension))
                {
                    _volumeSettings.DeniedFileExtensionList.Add(fileExtension);
                    SettingsStorage.Save(_volumeSettings);
                    return 1;
                }
                return 2;
            }
        }

        /// <summary>
        /// Same return codes as AddDeniedFileExtension, matched in lower case.
        /// </summary>
        public override int DeleteDeniedFileExtension(string fileExtension)
        {
            lock (lockDeniedListObj)
            {
                if (string.IsNullOrWhiteSpace(fileExtension))
                {
                    return 0;
                }
                fileExtension = fileExtension.ToLower();
                if (_volumeSettings.DeniedFileExtensionList == null)
                {
                    _volumeSettings.DeniedFileExtensionList = new List<string>();
                }
                if (_volumeSettings.DeniedFileExtensionList.Contains(fileExtension))
                {
                    _volumeSettings.DeniedFileExtensionList.Remove(fileExtension);
                    SettingsStorage.Save(_volumeSettings);
                    return 1;
                }
                return 2;
            }
        }

        /// <summary>
        /// Stored entries have no leading dot while the argument must include one: the entry "txt"
        /// matches ".TXT" but not "txt".
        /// </summary>
        public override bool IsDeniedFileExtension(string fileExtension)
        {
            lock (lockDeniedListObj)
            {
                if (string.IsNullOrWhiteSpace(fileExtension))
                {
                    return false;
                }
                if (_volumeSettings.DeniedFileExtensionList == null)
                {
                    return false;
                }
                return
                    _volumeSettings.DeniedFileExtensionList.Any(
                        o => string.Format(".{0}", o).ToLower() == fileExtension.ToLower());
            }
        }

        /// <summary>
        /// Saves the settings even when neither value changed.
        /// </summary>
        public override void UpdateEncConfig(bool isShowEncFileOnly, bool isEncFileName)
        {
            if (_volumeSettings.IsShowEncFileOnly != isShowEncFileOnly)
            {
                _volumeSettings.IsShowEncFileOnly = isShowEncFileOnly;
            }

            if (_volumeSettings.IsEncFileName != isEncFileName)
            {
                _volumeSettings.IsEncFileName = isEncFileName;
            }
            SettingsStorage.Save(_volumeSettings);
        }

        /// <summary>
        /// Maps a real path under a stored location to a path on the drive, led by the location's
        /// folder name. Throws FileNotFoundException when no stored location holds the path. The
        /// first matching location wins.
        /// </summary>
        public override string GetVirtualPath(string physicalPath)
        {
            DesktopLocation desktopLocation = null;
            foreach (DesktopLocation desktopLocationLocal in DesktopLocationManager.Instance.StoredDesktopLocations)
            {
                if (PathUtil.IsParentOrEqual(desktopLocationLocal.Path, physicalPath))
                {
                    desktopLocation = desktopLocationLocal;
                    break;
                }
            }
            if (desktopLocation == null)
            {
                throw new System.IO.FileNotFoundException();
            }
            // Every occurrence of the location path is removed, not just the leading one.
            var relativePath = physicalPath.Replace(desktopLocation.Path, string.Empty);

            // For a file with the encryptor extension, the extension is dropped and, when the
            // remaining name is an encrypted string, it is swapped for its decrypted form.
            if (FilenameHelper.HasIScryptorExtension(relativePath))
            {
                relativePath = FilenameHelper.RemoveIScryptorExtensionIfRequired(relativePath);
                string decryptedName;
                if (EncryptionService.IsEncryptedString(Path.GetFileName(relativePath), out decryptedName))
                {
                    relativePath = Path.Combine(Path.GetDirectoryName(relativePath), decryptedName);
                }
            }
            return Path.DirectorySeparatorChar + desktopLocation.FolderName + relativePath;
        }
        /// <summary>
        /// Closes open handles on the path so it can be deleted; needs a mounted file system.
        /// </summary>
        public override void PrepareForDeletion(string phyiscalPathToDelete)
        {
            fileSystem.CloseHandles(phyiscalPathToDelete);
        }
    }
}
