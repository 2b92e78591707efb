/*
 * Runs one virtual drive through CBFS Connect and maps its paths to files on disk. Mount builds
 * and configures an ISCallbackFileSystem, mounts it on a worker thread and then adds the mount
 * point. Unmount takes these down again in reverse order: mount points, media, then storage. The
 * state moves from Unmounted through Mounting to Mounted and back through Unmounting, and the
 * driver's mount and unmount events finish each change. The denied process and file extension
 * lists live in VolumeSettings; they change under one lock and are saved after every change.
 * Virtual paths of the form "\Folder\rest" map to and from physical paths under desktop locations,
 * and PathCache keeps resolved pairs, cleared again after renames and deletes.
 */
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
using VelvoBex.Desktop.FileSystem.CPath;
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

        /// <summary>
        /// Null while no drive exists. Mount sets it, and Unmount or a failed Mount clears it.
        /// AddDeniedProcess, DeleteDeniedProcess and DeleteItem check it before they use the
        /// driver.
        /// </summary>
        private ISCallbackFileSystem fileSystem;
        private readonly ManualResetEvent resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Held by the mount worker thread for the whole storage-creation and media-mount sequence.
        /// </summary>
        private readonly object lockObj = new object();
        /// <summary>
        /// Guards both denied lists and the settings saves that follow their changes. Process and
        /// extension changes therefore never interleave.
        /// </summary>
        private readonly object lockDeniedListObj = new object();
        /// <summary>
        /// Mount point text built in Mount from the drive letter, storage type and label. It is
        /// used once the media has been mounted on the worker thread.
        /// </summary>
        private string driveName;
        private uint mountFlags;
        /// <summary>
        /// Written directly by Mount, by Unmount and by the driver's OnMount/OnUnmount handlers.
        /// The public setter skips every transition check.
        /// </summary>
        private MountState _mountState = MountState.Unmounted;
        private readonly string guid;

        public override MountState MountState
        {
            set { _mountState = value; }
            get { return _mountState; }
        }

        /// <summary>
        /// Only stores its dependencies. No driver object exists until Mount, so calls that need
        /// the driver fail or do nothing before it.
        /// </summary>
        public Volume(string guid, EvvoLinCore core, IFileSystemDelegate sysDelegate)
        {
            this.guid = guid;
            _core = core;
            _delegate = sysDelegate;
            _volumeSettings = _core.CoreSetting.VolumeSettings;
            _enService = new EncryptionService();
        }

        /// <summary>
        /// Runs the blocking driver calls on a separate thread while the caller polls. A failure
        /// inside the worker is caught there and handed back to the caller through mountError.
        /// </summary>
        private void MountInThread()
        {
            Exception mountError = null;
            Thread mountingThread = new Thread(
                delegate()
                {
                    lock (lockObj)
                    {
                        try
                        {
                            // Storage must exist before media can be mounted. Process rules are
                            // added only after both steps succeed.
                            fileSystem.CreateStorage();
                            fileSystem.MountMedia(0);
                            //Granted and Denied Process From this 
                            fileSystem.AddGrantedProcess(string.Empty, -1, true, 3);
                            // A null list means no denied processes, and blank entries are
                            // skipped. The same flags are used here and in AddDeniedProcess, so
                            // saved entries and newly added ones get the same rule.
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
                            // Captured instead of rethrown, because an exception escaping a worker
                            // thread would not reach the caller of Mount.
                            mountError = e;
                            // Rolls back a half-created storage so that a later Mount can start
                            // again from scratch. Any error from the cleanup itself is dropped so
                            // the original error is the one that gets reported.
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
            // Polls once a second against a limit of 300000 ms, which is 5 minutes. A hang is
            // therefore noticed within about a second of that limit. After the timeout exception
            // the worker thread is left running.
            while (mountingThread.IsAlive)
            {
                if (startMountTime.AddMilliseconds(300000) < DateTime.Now)
                {
                    LogOutHelper.ClientLog.Error("mount over time");
                    throw new VolumeMountTimedOutException();
                }
                Thread.Sleep(1000);
            }
            // A failure on the worker thread fails the mount here, on the caller's thread.
            if (mountError != null)
            {
                throw mountError;
            }
            /*
             * Add mounting point
             */
            if (fileSystem.StoragePresent)
            {
                fileSystem.AddMountingPoint(driveName, (int)MountFlags.CBFS_SYMLINK_MOUNT_MANAGER, 0L);
            }
        }

        /// <summary>
        /// Does its real work only when no fileSystem exists yet. If one already exists, the call
        /// just sets the state to Mounting and checks the drive letter. Any failure rolls the
        /// volume back to Unmounted and is rethrown to the caller.
        /// </summary>
        public override void Mount()
        {
            try
            {
                LogOutHelper.ClientLog.Info("Volumnn 开始 Mount");
                // Set before the driver can raise OnMount, because that handler only completes a
                // transition that starts from Mounting.
                _mountState = MountState.Mounting;
                // When the configured letter is already in use the volume falls back to "M:" and
                // writes that back into the settings.
                if (DriveUtils.IsDriveLetterInUse(_volumeSettings.DriveLetter))
                {
                    LogOutHelper.ClientLog.Error("该卷的驱动器符号已经存在");
                    _volumeSettings.DriveLetter = "M:";
                }
                // The fixed-drive setting overrides the storage type that the location manager
                // reports.
                var storageType = _volumeSettings.MountAsFixedEnabled
                    ? CombinedDriveType.Fixed
                    : DesktopLocationManager.Instance.StorageType;

                if (fileSystem == null)
                {
                    // Create a new ISCallbackFileSystem class instance and assign event handlers.
                    fileSystem = new ISCallbackFileSystem(this, _core, _delegate);

                    fileSystem.Initialize(guid);

                    // set the event handlers
                    fileSystem.OnMount += delegate(object sender, CbfsMountEventArgs e)
                    {
                        if (_mountState == MountState.Mounting)
                        {
                            _mountState = MountState.Mounted;
                            if (_delegate != null) _delegate.OnVolumeMounted();
                        }
                    };
                    // Mirrors OnMount. Only an unmount begun by Unmount, which first sets
                    // Unmounting, reaches Unmounted and notifies the delegate.
                    fileSystem.OnUnmount += delegate
                    {
                        if (_mountState == MountState.Unmounting)
                        {
                            _mountState = MountState.Unmounted;
                            if (_delegate != null) _delegate.OnVolumeUnmounted();
                        }
                    };

                    // Concatenation produces the text "FastRenameMove=True".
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
                    // Events for one file stay serialized by SerializeEvents above, while this
                    // setting is left off.
                    fileSystem.SerializeAccess = false;

                    fileSystem.ProcessRestrictionsEnabled = true;
                    fileSystem.UseShortFileNames = false;
                    #endregion

                    #region File Caching

                    bool cacheMetadata = true;
                    // File data is not cached, but metadata and lookups of missing files are, both
                    // controlled by the one cacheMetadata flag.
                    fileSystem.FileCache = CbfsFileCaches.fcNone;

                    fileSystem.MetadataCacheEnabled = cacheMetadata;
                    fileSystem.NonExistentFilesCacheEnabled = cacheMetadata;
                    #endregion

                    /*
                         * Set media type as required
                         */
                    fileSystem.StorageCharacteristics = Utils.StorageTypeCharacteristics[storageType];

                    // Cleared only when BelowEight is false and both for-all-users and
                    // mount-manager mounting are enabled. In every other case the table value
                    // stays.
                    if (!EnvironmentUtils.BelowEight
                        && _volumeSettings.MountForAllUsersEnabled
                        && _volumeSettings.MountInMountManagerEnabled)
                    {
                        fileSystem.StorageCharacteristics = 0;
                    }

                    // calculate mount flags for unmount operation
                    driveName = Utils.GetMountPoint(_volumeSettings.DriveLetter, storageType, _volumeSettings.Label);
                    mountFlags = Utils.CalcValidMountPointFlags(storageType, _volumeSettings.MountForAllUsersEnabled,
                        _volumeSettings.MountInMountManagerEnabled);

                    // Blocks for up to 5 minutes. A timeout, or an error from the worker thread,
                    // lands in the catch below.
                    MountInThread();
                    // Reached only after a successful mount, so the drive icon is registered only
                    // for a mounted drive.
                    RegistryUtils.SetDefaultDriveIcon(_volumeSettings.DriveLetter,_volumeSettings.DriverIconPath);
                }
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error(ex);
                // Unmount runs only if the OnMount event already arrived. In every case the icon
                // is removed, the driver object dropped and the state forced to Unmounted before
                // rethrowing.
                if (MountState == MountState.Mounted)
                {
                    Unmount();
                }
                RegistryUtils.UnsetDefaultDriveIcon(_volumeSettings.DriverIconPath);
                fileSystem = null;
                _mountState = MountState.Unmounted;
                throw ex;
            }
            
        }
        public override void Unmount()
        {
            // Makes repeated calls, or a call while an unmount is already in progress, do nothing.
            if (_mountState!= MountState.Unmounted && _mountState != MountState.Unmounting)
            {
                LogOutHelper.ClientLog.Info("starting umount volume");

                // Set before the driver is torn down so that the OnUnmount handler sees Unmounting
                // and finishes the change to Unmounted.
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
                    // Walks from the last index down to 0. Each removal shortens the list, and
                    // counting down keeps the remaining indices valid; with 3 points it removes 2,
                    // then 1, then 0.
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
                // Runs whether or not the driver was active, so the icon and the driver object are
                // always released here.
                RegistryUtils.UnsetDefaultDriveIcon(_volumeSettings.DriverIconPath);
                fileSystem = null;
            }
        }

        /// <summary>
        /// Returns 1 when the process was added, 0 when the driver call failed (logged, nothing
        /// saved), and 2 when it is already listed. The driver is told first, so the settings list
        /// and the file are changed only after the driver accepted the process.
        /// </summary>
        public override int AddDeniedProcess(string processName)
        {
            lock (lockDeniedListObj)
            {
                if (_volumeSettings.DeniedProcessList == null)
                {
                    // Created lazily so that Contains below never sees null.
                    _volumeSettings.DeniedProcessList = new List<string>();
                }
                if (!_volumeSettings.DeniedProcessList.Contains(processName))
                {
                    try
                    {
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
        /// Same codes as AddDeniedProcess: 1 removed, 0 failed with the list left unchanged, 2 not
        /// listed. The match is on the exact string, with no case folding.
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
        /// Extensions are stored lower-case, so "DOCX" is saved as "docx" and a later "docx"
        /// returns 2. A blank argument returns 0 and touches nothing.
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
        /// Lower-cases the argument the same way AddDeniedFileExtension does, so "DOCX" removes a
        /// stored "docx". A blank argument returns 0.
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
        /// Stored entries have no dot, while the argument is expected to carry one. A stored "docx"
        /// becomes ".docx" and matches ".DOCX", but it does not match "docx".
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
        /// Uses the first stored location whose path contains the physical path. The location path
        /// text is removed, and what remains keeps its leading separator. For a location at C:\Data
        /// with folder name Docs, C:\Data\a\b.txt becomes "\a\b.txt" and then "\Docs\a\b.txt".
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
            var relativePath = physicalPath.Replace(desktopLocation.Path, string.Empty);

            // For a file with the FilenameHelper extension, the extension is dropped and, if the
            // file name is encoded, it is replaced by its decoded form. The virtual path therefore
            // shows the plain name.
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
        /// Maps a path on the drive to the physical item: "\Folder\rest" is rest under the valid
        /// location named Folder. The last name is found as the plain item, "name.ist" or the
        /// encoded "name.ist"; a name that is none of them maps to the plain path. Null for the
        /// root, FileNotFoundException when no valid location has the folder name.
        /// </summary>
        public override string GetPath(string virtualPath)
        {
            // A cached mapping is used only while its physical path still exists. A stale entry
            // falls through to a fresh lookup.
            if (PathCache.Current.TryGetPhysicalPath(virtualPath, out var cached) && PathUtil.Exists(cached))
            {
                return cached;
            }
            // Both separators split the path and empty parts are dropped. "\\Docs\\" and "/Docs"
            // both give one part, "Docs".
            var parts = virtualPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return null;
            }
            var location = DesktopLocationManager.Instance.ValidDesktopLocations
                .FirstOrDefault(o => o.FolderName.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
            if (location == null)
            {
                throw new System.IO.FileNotFoundException(virtualPath);
            }
            var physicalPath = location.Path;
            // Each part is looked up inside the physical path already resolved for its parent.
            // Encoded names are therefore handled at every level of the path.
            for (int i = 1; i < parts.Length; i++)
            {
                physicalPath = FindPhysicalItem(physicalPath, parts[i]);
            }
            // Paths to items that do not exist yet, such as a folder about to be created, are
            // returned but not cached.
            if (PathUtil.Exists(physicalPath))
            {
                PathCache.Current.Add(virtualPath, physicalPath);
            }
            return physicalPath;
        }

        /// <summary>
        /// Order of preference: the plain path first, then plain name plus extension, then encoded
        /// name plus extension, and finally the plain path when none of them exists. The two
        /// encrypted forms are checked with File.Exists, so only files match them; directories
        /// match only by their plain name.
        /// </summary>
        private static string FindPhysicalItem(string directory, string name)
        {
            var plain = Path.Combine(directory, name);
            if (PathUtil.Exists(plain))
            {
                return plain;
            }
            var encrypted = FilenameHelper.AddIScryptorExtension(plain);
            if (File.Exists(encrypted))
            {
                return encrypted;
            }
            var encoded = Path.Combine(directory, FilenameHelper.AddIScryptorExtension(EncryptionService.EncodeName(name)));
            return File.Exists(encoded) ? encoded : plain;
        }

        /// <summary>
        /// True when the physical name, less ".ist", is an encoded name.
        /// </summary>
        public override bool IsFileNameEncrypted(string path)
        {
            // Relies on GetPath to pick the physical form first. A plain file gives its plain
            // name, which is then tested as an encoded string.
            var name = FilenameHelper.RemoveIScryptorExtensionIfRequired(Path.GetFileName(GetPath(path)));
            return EncryptionService.IsEncryptedString(name, out _);
        }

        public override void EncryptFilename(string absoluteVirtualPath)
        {
            RenameEncryptedFiles(absoluteVirtualPath, true);
        }

        public override void DecryptFilename(string absoluteVirtualPath)
        {
            RenameEncryptedFiles(absoluteVirtualPath, false);
        }

        /// <summary>
        /// Gives each ".ist" file at or under the path its encoded or its plain name.
        /// </summary>
        private void RenameEncryptedFiles(string absoluteVirtualPath, bool encode)
        {
            var physicalPath = GetPath(absoluteVirtualPath);
            var isDirectory = Directory.Exists(physicalPath);
            // The search pattern finds candidate files recursively. The HasIScryptorExtension
            // filter below also covers the single-file case, where no pattern is applied.
            var files = isDirectory
                ? System.IO.Directory.GetFiles(physicalPath, "*" + FilenameHelper.FileExtension, System.IO.SearchOption.AllDirectories)
                : new[] { physicalPath };
            foreach (var file in files.Where(FilenameHelper.HasIScryptorExtension))
            {
                var name = FilenameHelper.RemoveIScryptorExtensionIfRequired(Path.GetFileName(file));
                var isEncoded = EncryptionService.IsEncryptedString(name, out var plainName);
                // Files already in the requested form are skipped, so running it twice changes
                // nothing.
                if (isEncoded == encode)
                {
                    continue;
                }
                var newName = encode ? EncryptionService.EncodeName(name) : plainName;
                // Renames within the same directory and keeps the extension; only the part before
                // it changes.
                System.IO.File.Move(file, Path.Combine(Path.GetDirectoryName(file), FilenameHelper.AddIScryptorExtension(newName)));
            }
            // Cached pairs at or under the path now point to old physical names, so they are
            // dropped.
            PathCache.Current.InvalidatePaths(absoluteVirtualPath, physicalPath, isDirectory);
        }

        /// <summary>
        /// Writes the folder key: the ids allowed in the folder, here the serial of the key in use.
        /// </summary>
        public void CreateFolderKey(string absoluteVirtualPath)
        {
            // Overwrites any existing key with a single line holding the serial of the dongle in
            // use. GetPath must resolve to an existing folder first.
            var headerFile = FilenameHelper.AddIScryptorHeaderFilename(GetPath(absoluteVirtualPath));
            System.IO.File.WriteAllLines(headerFile, new[] { DongleService.Current.GetDeviceSN() });
        }

        public override void CreateEncryptedDirectory(string absoluteVirtualPath)
        {
            CreatePlaintextDirectory(absoluteVirtualPath);
            // The folder must exist before its key file can be written inside it.
            CreateFolderKey(absoluteVirtualPath);
        }

        public override void CreatePlaintextDirectory(string absoluteVirtualPath)
        {
            Directory.CreateDirectory(GetPath(absoluteVirtualPath));
        }

        /// <summary>
        /// The ids in the folder key of the folder that holds the path (a directory holds itself).
        /// With verifyAccess, a folder key without the serial of the key in use is refused.
        /// </summary>
        public override List<string> GetPermissionIds(string virtualPath, bool verifyAccess)
        {
            var physicalPath = GetPath(virtualPath);
            // A file is checked against the key of the folder holding it. A path to a directory is
            // checked against that directory's own key.
            var folder = Directory.Exists(physicalPath) ? physicalPath : Path.GetDirectoryName(physicalPath);
            var headerFile = FilenameHelper.AddIScryptorHeaderFilename(folder);
            if (!File.Exists(headerFile))
            {
                // A folder without a key gives an empty list and no access check, even with
                // verifyAccess set.
                return new List<string>();
            }
            // Blank lines are ignored, so a trailing newline in the key file adds no empty id.
            var ids = System.IO.File.ReadAllLines(headerFile).Where(o => !string.IsNullOrWhiteSpace(o)).ToList();
            if (verifyAccess && !ids.Contains(DongleService.Current.GetDeviceSN()))
            {
                throw new AccessDeniedException(virtualPath);
            }
            return ids;
        }

        /// <summary>
        /// An ".ist" file, or a folder with a folder key.
        /// </summary>
        public bool IsEncryptedItem(string absoluteVirtualPath)
        {
            var physicalPath = GetPath(absoluteVirtualPath);
            return Directory.Exists(physicalPath)
                ? EncryptionService.IsEncryptedFolder(physicalPath)
                : FilenameHelper.HasIScryptorExtension(physicalPath);
        }

        /// <summary>
        /// The physical path that the item has when plain: ".ist" dropped and the name decoded.
        /// </summary>
        public string GetPlainPath(string absoluteVirtualPath)
        {
            // Works on the resolved physical path. A path without the extension is returned as it
            // is.
            var physicalPath = GetPath(absoluteVirtualPath);
            if (!FilenameHelper.HasIScryptorExtension(physicalPath))
            {
                return physicalPath;
            }
            return Path.Combine(Path.GetDirectoryName(physicalPath), GetPlainFilename(Path.GetFileName(physicalPath)));
        }

        /// <summary>
        /// The name that a physical file shows on the drive: ".ist" dropped and the name decoded.
        /// </summary>
        internal static string GetPlainFilename(string physicalName)
        {
            if (!FilenameHelper.HasIScryptorExtension(physicalName))
            {
                return physicalName;
            }
            // The return value is ignored and the out value is returned as the name. For an
            // encoded name that is the decoded name.
            EncryptionService.IsEncryptedString(FilenameHelper.RemoveIScryptorExtensionIfRequired(physicalName), out var plainName);
            return plainName;
        }

        public override void DeleteItem(string absoluteVirtualPath)
        {
            var physicalPath = GetPath(absoluteVirtualPath);
            var isDirectory = Directory.Exists(physicalPath);
            // Open handles are closed through the driver only while a drive exists. Otherwise the
            // delete goes ahead directly.
            if (fileSystem != null)
            {
                PrepareForDeletion(physicalPath);
            }
            if (isDirectory)
            {
                // Recursive, so a directory is removed together with everything inside it.
                Directory.Delete(physicalPath, true);
            }
            else
            {
                File.Delete(physicalPath);
            }
            // Cleared after deleting so that no cached pair points to the removed item.
            PathCache.Current.InvalidatePaths(absoluteVirtualPath, physicalPath, isDirectory);
        }

        /// <summary>
        /// Attributes and times of the source directory go to the destination.
        /// </summary>
        public override void CopyDirectoryProperties(string absoluteVirtualSourcePath, string absoluteVirtualDestinationPath)
        {
            var source = new System.IO.DirectoryInfo(GetPath(absoluteVirtualSourcePath));
            var destination = GetPath(absoluteVirtualDestinationPath);
            // Attributes are set through File on the directory path and times through Directory.
            // The destination must already exist.
            File.SetAttributes(destination, source.Attributes);
            Directory.SetCreationTimeUtc(destination, source.CreationTimeUtc);
            Directory.SetLastAccessTimeUtc(destination, source.LastAccessTimeUtc);
            Directory.SetLastWriteTimeUtc(destination, source.LastWriteTimeUtc);
        }

        public override void PrepareForDeletion(string physicalPathToDelete)
        {
            // Needs a mounted driver. DeleteItem checks fileSystem for null before calling this,
            // and other callers must do the same.
            fileSystem.CloseHandles(physicalPathToDelete);
        }
    }
}
