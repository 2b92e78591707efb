/*
 * Answers the driver's callbacks for an encrypted virtual drive by mapping each virtual path to a
 * physical one through volume.GetPath, with PathCache.Current holding mappings already found.
 * Create and open wrap a SecFile in a SecFileContext, record it in openFiles and give the driver a
 * GCHandle pointer to it. Read, write, flush, size and attribute calls recover the SecFile from
 * that pointer, and close frees the pointer when the handle count reaches zero. Listing a folder
 * adds its entries to the path cache, while delete and rename drop entries from it. Unmount and
 * CloseHandles remove contexts from openFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading.Tasks;
using callback.CBFSConnect;
using VelvoBex.Core;
using VelvoBex.Core.Common;
using VelvoBex.Core.Encryption;
using VelvoBex.Core.Encryption.Header;
using VelvoBex.Core.Exceptions;
using VelvoBex.Core.Setting;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.Common;
using VelvoBex.Desktop.FileSystem.Context;
using VelvoBex.Desktop.FileSystem.CPath;
using VelvoBex.Desktop.FileSystem.Delegate;
using VelvoBex.Desktop.FileSystem.Exceptions;
using VelvoBex.Desktop.IO;
using VelvoBex.Desktop.Locations;

namespace VelvoBex.Desktop.FileSystem.Operations
{
    /// <summary>
    /// The drive itself. Its root "\" lists the valid locations as folders named by FolderName,
    /// and "\Folder\rest" is rest under that location. Files created on the drive are stored
    /// encrypted: ".ist" added to the name, which is encoded while IsEncFileName is on. An open
    /// file is a SecFile kept in the driver's FileContext.
    /// </summary>
    public abstract class FileOperations
    {
        /// <summary>
        /// Read and write move at most 1 MiB per SecFile call, and their buffers are sized
        /// Min(this, request), so a 10-byte read allocates only 10 bytes.
        /// </summary>
        protected const int BUFFER_SIZE = 1024 * 1024;
        /// <summary>
        /// Sent to the driver through CBFSConnectCustomException when a rename target is taken.
        /// </summary>
        private const int ERROR_ALREADY_EXISTS = 183;
        /// <summary>
        /// This code and ERROR_DISK_FULL are the two that IsDiskFull treats as a full disk.
        /// </summary>
        private const int ERROR_HANDLE_DISK_FULL = 39;
        private const int ERROR_DISK_FULL = 112;
        /// <summary>
        /// A new item whose physical path reaches 260 characters is refused unless LongPathsEnabled
        /// is set.
        /// </summary>
        private const int MAX_PATH = 260;
        /// <summary>
        /// Volume sizes are reported in these units, with the remainder dropped: 1,000,000,000
        /// bytes give 1,953,125 sectors.
        /// </summary>
        private const int SECTOR_SIZE = 512;

        protected readonly Volume volume;
        protected readonly EvvoLinCore core;
        protected readonly IFileSystemDelegate systemDelegate;
        /// <summary>
        /// Every SecFileContext made by Track stays here until its last close, CloseHandles or
        /// unmount. Every access locks the list itself.
        /// </summary>
        private readonly List<SecFileContext> openFiles = new List<SecFileContext>();

        protected FileOperations(Volume volume, EvvoLinCore core, IFileSystemDelegate systemDelegate)
        {
            this.volume = volume;
            this.core = core;
            this.systemDelegate = systemDelegate;
        }

        /// <summary>
        /// Read anew on each use, so a change to the label, name encoding, encrypted-only listing
        /// or long-path setting applies from the next callback.
        /// </summary>
        private VolumeSettings Settings => core.CoreSetting.VolumeSettings;

        /// <summary>
        /// Callers deal with both a null result (DoOpenFile) and a FileNotFoundException
        /// (DoGetFileInfo).
        /// </summary>
        protected string GetPath(string virtualPath)
        {
            return volume.GetPath(virtualPath);
        }

        #region file operation

        /// <summary>
        /// Nothing is created in the root, no file is given the ".ist" extension by the user and
        /// no file has a denied extension: each is refused with access denied and reported.
        /// </summary>
        public virtual void DoCreateFile(Cbfs sender, string fileName, FileSystemRights desiredAccess, FileAttributes attributes,
            FileShare shareMode, CbfsCreateFileEventArgs args)
        {
            // The directory bit decides both whether the name checks run and whether the physical
            // name gets the encrypted form.
            var isDirectory = (attributes & FileAttributes.Directory) == FileAttributes.Directory;
            var parts = SplitPath(fileName);
            // "\Docs" splits into one part, so it would sit directly in the root, where only
            // location folders appear. "\Docs\a.txt" splits into two parts and may be created.
            if (parts.Length <= 1)
            {
                systemDelegate?.OnItemFailedToCreateInRoot(fileName, ISCallbackFileSystem.GetOriginatorShortProcessName(sender), isDirectory);
                throw new AccessDeniedException(fileName);
            }
            var name = parts[parts.Length - 1];
            if (!isDirectory)
            {
                // Only files are checked, so a directory may carry any name.
                CheckFilename(fileName, name);
            }

            // The parent's virtual path is mapped, so "\Docs\sub\a.txt" resolves "\Docs\sub" to
            // its physical folder.
            var directory = GetPath(GetParent(fileName));
            var physicalPath = Path.Combine(directory, isDirectory ? name : GetPhysicalFilename(name));
            // The test uses the physical path, which includes ".ist" and perhaps an encoded name,
            // so it can exceed the limit while the virtual path does not.
            if (physicalPath.Length >= MAX_PATH && !Settings.LongPathsEnabled)
            {
                systemDelegate?.OnPathTooLong(physicalPath);
                throw new PathTooLongException(physicalPath);
            }
            try
            {
                if (isDirectory)
                {
                    // A created directory is disposed at once and gets no FileContext, so later
                    // calls find it by path.
                    new SecDirectory(physicalPath, FileMode.CreateNew, desiredAccess, shareMode, attributes, core).Dispose();
                }
                else
                {
                    // CreateNew fails if the physical name already exists. Track turns a missing
                    // stream into an IOException and returns the pointer that the driver keeps for
                    // later calls.
                    args.FileContext = Track(new SecFile(physicalPath, FileMode.CreateNew, desiredAccess, shareMode, attributes, core));
                }
            }
            catch (IOException e) when (IsDiskFull(e))
            {
                // Only disk-full errors are reported. The required size is 0 because nothing has
                // been written yet, and the rethrow lets the driver see the failure.
                ReportOutOfSpace(fileName, directory, 0);
                throw;
            }
            // The mapping is cached only after a successful create, so later lookups go straight
            // to the physical name.
            PathCache.Current.Add(fileName, physicalPath);
        }

        /// <summary>
        /// A file named by the user gets neither the ".ist" extension nor a denied one.
        /// </summary>
        private void CheckFilename(string fileName, string name)
        {
            if (FilenameHelper.HasIScryptorExtension(name))
            {
                systemDelegate?.OnFileExtensionNotAllowed(fileName);
                throw new AccessDeniedException(fileName);
            }
            // Path.GetExtension includes the dot, for example ".exe" for "a.exe", and gives an
            // empty string for a name without an extension.
            if (volume.IsDeniedFileExtension(Path.GetExtension(name)))
            {
                systemDelegate?.OnDeniedFileExtension(fileName);
                throw new AccessDeniedException(fileName);
            }
        }

        public virtual void DoOpenFile(Cbfs sender, string fileName, FileSystemRights desiredAccess, FileAttributes attributes,
            FileShare shareMode, CbfsOpenFileEventArgs args)
        {
            // A context already set means the driver is reusing an open file. Counter counts its
            // handles, and each one is matched by a DoCloseFile.
            if (CbfsContext.GetContextFromIntPtr(args.FileContext) is SecFileContext context)
            {
                context.Counter++;
                return;
            }
            var physicalPath = GetPath(fileName);
            // Directories and unmapped paths get no context, so DoCloseFile and DoFlushFile pass
            // them over.
            if (physicalPath == null || Directory.Exists(physicalPath))
            {
                return;
            }
            if (!File.Exists(physicalPath))
            {
                throw new FileNotFoundException(fileName);
            }
            // A first open starts with Counter 1.
            args.FileContext = Track(new SecFile(physicalPath, FileMode.Open, desiredAccess, shareMode, attributes, core));
        }

        /// <summary>
        /// The file is closed when its last handle is; directories keep no context.
        /// </summary>
        public virtual void DoCloseFile(Cbfs sender, CbfsCloseFileEventArgs args)
        {
            if (!(CbfsContext.GetContextFromIntPtr(args.FileContext) is SecFileContext context))
            {
                return;
            }
            // For example, two opens take Counter to 2. The first close brings it to 1 and the
            // second to 0, which closes the SecFile, removes it from openFiles and frees the
            // GCHandle from Track.
            context.Counter--;
            if (context.Counter <= 0)
            {
                context.File.CloseFile(false);
                lock (openFiles)
                {
                    openFiles.Remove(context);
                }
                // After this the driver's pointer is invalid and must not be resolved again.
                GCHandle.FromIntPtr(args.FileContext).Free();
            }
        }

        /// <summary>
        /// The file stays open until the driver closes it.
        /// </summary>
        public virtual void DoCleanupFile(Cbfs sender, CbfsCleanupFileEventArgs args)
        {
        }

        public virtual void DoCanFileBeDeleted(Cbfs sender, CbfsCanFileBeDeletedEventArgs args)
        {
            // Any path with one part or none, the root or a location folder, is marked as not
            // deletable and reported.
            args.CanBeDeleted = !IsLocationFolder(args.FileName);
            if (!args.CanBeDeleted)
            {
                systemDelegate?.OnDeletingLocationIsRestricted(args.FileName);
            }
        }

        public virtual void DoDeleteFile(Cbfs sender, CbfsDeleteFileEventArgs args)
        {
            // The same rule is applied here, but by throwing rather than by setting a flag.
            if (IsLocationFolder(args.FileName))
            {
                systemDelegate?.OnDeletingLocationIsRestricted(args.FileName);
                throw new AccessDeniedException(args.FileName);
            }
            var physicalPath = GetPath(args.FileName);
            // If no directory exists at the physical path, the item is treated as a file.
            var isDirectory = Directory.Exists(physicalPath);
            if (isDirectory)
            {
                // Deletion is recursive, so it also removes entries that ListDirectory hides.
                Directory.Delete(physicalPath, true);
            }
            else
            {
                File.Delete(physicalPath);
            }
            // For a directory, cached entries below it are dropped as well.
            PathCache.Current.InvalidatePaths(args.FileName, physicalPath, isDirectory);
        }

        /// <summary>
        /// An encrypted file keeps its extension and gets the new name in the form that the
        /// settings give; a name that is taken, or that a new file could not have, is reported
        /// and refused.
        /// </summary>
        public virtual void DoRenameOrMoveFile(Cbfs sender, CbfsRenameOrMoveFileEventArgs args)
        {
            // A location folder cannot be moved, and nothing can be moved directly into the root.
            if (IsLocationFolder(args.FileName) || SplitPath(args.NewFileName).Length <= 1)
            {
                throw new AccessDeniedException(args.FileName);
            }
            var physicalPath = GetPath(args.FileName);
            var isDirectory = Directory.Exists(physicalPath);
            var newName = Path.GetFileName(args.NewFileName.Replace('\\', '/'));
            if (!isDirectory)
            {
                // A new file name passes the same extension checks as a file being created.
                CheckFilename(args.NewFileName, newName);
            }
            // Only a file already stored with ".ist" gets the encrypted physical form of the new
            // name; a plain physical file keeps the plain new name.
            if (!isDirectory && FilenameHelper.HasIScryptorExtension(physicalPath))
            {
                newName = GetPhysicalFilename(newName);
            }
            var newPhysicalPath = Path.Combine(GetPath(GetParent(args.NewFileName)), newName);
            // Both what the new virtual path maps to and the computed physical name are checked;
            // if either exists, the rename is refused with code 183.
            if (PathUtil.Exists(GetPath(args.NewFileName)) || PathUtil.Exists(newPhysicalPath))
            {
                systemDelegate?.OnNameConflict(args.FileName, physicalPath, isDirectory);
                throw new CBFSConnectCustomException(ERROR_ALREADY_EXISTS);
            }

            if (isDirectory)
            {
                new SecDirectory(physicalPath, FileMode.Open, FileSystemRights.Modify, FileShare.ReadWrite | FileShare.Delete,
                    FileAttributes.Directory, core).RenameOrMove(newPhysicalPath);
            }
            else if (CbfsContext.GetContextFromIntPtr(args.FileContext) is SecFileContext context)
            {
                // An open file is renamed through its own SecFile, so its open stream stays with
                // it.
                context.File.RenameOrMove(newPhysicalPath);
            }
            else
            {
                // An unopened file is opened just for the rename and disposed afterwards.
                using (var file = new SecFile(physicalPath, FileMode.Open, FileSystemRights.Modify, FileShare.ReadWrite | FileShare.Delete,
                    FileAttributes.Normal, core))
                {
                    file.RenameOrMove(newPhysicalPath);
                }
            }
            // Both the old and the new mappings are dropped without adding the new one, so the
            // next lookup finds the new name afresh.
            PathCache.Current.InvalidatePaths(args.FileName, physicalPath, isDirectory);
            PathCache.Current.InvalidatePaths(args.NewFileName, newPhysicalPath, isDirectory);
        }

        #endregion

        #region Read/Write

        /// <summary>
        /// Reads stop at the plain end of the file.
        /// </summary>
        public virtual void DoReadFile(Cbfs sender, CbfsReadFileEventArgs args)
        {
            // GetFile throws FileNotFoundException when the pointer holds no open file.
            var file = GetFile(args.FileContext, args.FileName);
            // For example, with a plain length of 100, position 80 and a request of 50, 20 bytes
            // are read; at position 120 the result is negative and is clamped to 0.
            var toRead = Math.Max(0, Math.Min(args.BytesToRead, GetPlainLength(file) - args.Position));
            long done = 0;
            // When toRead is 0 the buffer is empty, the loop never runs and BytesRead is 0.
            var buffer = new byte[Math.Min(BUFFER_SIZE, toRead)];
            while (done < toRead)
            {
                var count = (int)Math.Min(buffer.Length, toRead - done);
                count = Report(args.FileName, () => file.ReadFile(buffer, args.Position + done, count));
                // A count of zero or less ends the read early, and BytesRead reports what was
                // copied so far.
                if (count <= 0)
                {
                    break;
                }
                Marshal.Copy(buffer, 0, args.Buffer + (int)done, count);
                done += count;
            }
            args.BytesRead = done;
        }

        /// <summary>
        /// An encrypted file's plain length grows in its header before data is written past it.
        /// </summary>
        public virtual void DoWriteFile(Cbfs sender, CbfsWriteFileEventArgs args)
        {
            var file = GetFile(args.FileContext, args.FileName);
            var end = args.Position + args.BytesToWrite;
            try
            {
                // For example, with a plain length of 100, a 50-byte write at 90 ends at 140, so
                // SetEndOfFile(140) runs first. Plain files skip this step.
                if (file.IsEncrypted && end > GetPlainLength(file))
                {
                    file.SetEndOfFile(end);
                }
                long done = 0;
                var buffer = new byte[Math.Min(BUFFER_SIZE, args.BytesToWrite)];
                while (done < args.BytesToWrite)
                {
                    var count = (int)Math.Min(buffer.Length, args.BytesToWrite - done);
                    Marshal.Copy(args.Buffer + (int)done, buffer, 0, count);
                    // Each chunk is written at Position + done, and done advances by the count
                    // that WriteFile returns.
                    done += Report(args.FileName, () => file.WriteFile(buffer, args.Position + done, count));
                }
                args.BytesWritten = done;
            }
            catch (IOException e) when (IsDiskFull(e))
            {
                // The file's physical path finds its drive, and the whole request size is reported
                // as needed.
                ReportOutOfSpace(args.FileName, file.FullPath, args.BytesToWrite);
                throw;
            }
        }

        public virtual void DoFlushFile(Cbfs sender, CbfsFlushFileEventArgs args)
        {
            if (CbfsContext.GetContextFromIntPtr(args.FileContext) is SecFileContext context)
            {
                context.File.FlushFile();
            }
        }

        public virtual void DoSetEndOfFile(Cbfs sender, CbfsSetFileSizeEventArgs args)
        {
            // Throws FileNotFoundException if no open file is behind the context.
            GetFile(args.FileContext, args.FileName).SetEndOfFile(args.Size);
        }

        /// <summary>
        /// Space is taken as data is written, so nothing is reserved.
        /// </summary>
        public virtual void DoSetAllocationSize(Cbfs sender, CbfsSetAllocationSizeEventArgs args)
        {
        }

        public virtual void DoSetFileAttributes(Cbfs sender, CbfsSetFileAttributesEventArgs args)
        {
            var attributes = (FileAttributes)args.Attributes;
            if (CbfsContext.GetContextFromIntPtr(args.FileContext) is SecFileContext context)
            {
                // An open file gets its times and attributes through its SecFile.
                context.File.SetFileAttributes(args.CreationTime, args.LastAccessTime, args.LastWriteTime, attributes);
                return;
            }
            var physicalPath = GetPath(args.FileName);
            // Without a context, only a directory is changed, through a SecDirectory opened for
            // WriteAttributes; a closed file's attributes are left as they are.
            if (Directory.Exists(physicalPath))
            {
                new SecDirectory(physicalPath, FileMode.Open, FileSystemRights.WriteAttributes, FileShare.ReadWrite, attributes, core)
                    .SetFileAttributes(args.CreationTime, args.LastAccessTime, args.LastWriteTime, attributes);
            }
        }

        #endregion

        #region GetStat and enumeration

        /// <summary>
        /// Encrypted files show their plain length and their virtual name.
        /// </summary>
        public virtual void DoGetFileInfo(Cbfs sender, CbfsGetFileInfoEventArgs args, ref bool? isEncrypted, ref OnDemandState? onDemandState)
        {
            var parts = SplitPath(args.FileName);
            FileSystemEntryInfoEx entry;
            if (parts.Length == 0)
            {
                // The root "\" has no parts and no physical item, so it is reported as a directory
                // stamped with the current time.
                entry = new FileSystemEntryInfoEx { Attributes = FileAttributes.Directory, Created = DateTime.Now, LastAccessed = DateTime.Now, LastModified = DateTime.Now };
            }
            else
            {
                string physicalPath;
                try
                {
                    physicalPath = GetPath(args.FileName);
                }
                catch (FileNotFoundException)
                {
                    // An unmapped path is reported as missing rather than failing the call.
                    args.FileExists = false;
                    return;
                }
                // The last virtual component is used as the name, so the driver sees the name the
                // user used, not an encoded one.
                entry = CreateEntry(physicalPath, parts[parts.Length - 1]);
                if (entry == null)
                {
                    args.FileExists = false;
                    return;
                }
                // Set from the physical ".ist" extension; for the root it is left unchanged.
                isEncrypted = FilenameHelper.HasIScryptorExtension(physicalPath);
            }
            args.FileExists = true;
            args.FileId = 0;
            args.HardLinkCount = 1;
            args.Attributes = (long)entry.Attributes;
            args.CreationTime = entry.Created;
            args.LastAccessTime = entry.LastAccessed;
            args.LastWriteTime = entry.LastModified;
            args.Size = entry.FileSize;
            // The allocation size is the plain size rounded by
            // EncryptionService.Round2XtsSectorSize.
            args.AllocationSize = EncryptionService.Round2XtsSectorSize(entry.FileSize);
            args.RealFileName = entry.CurrentFileName;
        }

        /// <summary>
        /// The first call lists the directory into the enumeration context; each call reports one
        /// entry, until FileFound is false.
        /// </summary>
        public virtual void DoEnumerateDirectory(Cbfs sender, CbfsEnumerateDirectoryEventArgs args, ref bool? isEncrypted, ref OnDemandState? onDemandState)
        {
            // A zero pointer marks the first call of an enumeration.
            var context = (DirectoryEnumerationContext)CbfsContext.GetContextFromIntPtr(args.EnumerationContext);
            if (context == null)
            {
                // The whole listing is built at once, so changes made during the enumeration are
                // not seen.
                context = new DirectoryEnumerationContext { VirtualEnumerator = ListDirectory(args.DirectoryName).GetEnumerator() };
                // This GCHandle is freed in DoCloseDirectoryEnumeration.
                args.EnumerationContext = context.GetIntPtr();
            }
            args.FileFound = context.VirtualEnumerator.MoveNext();
            if (!args.FileFound)
            {
                return;
            }
            var entry = context.VirtualEnumerator.Current;
            args.FileName = entry.CurrentFileName;
            args.FileId = 0;
            args.Attributes = (long)entry.Attributes;
            args.CreationTime = entry.Created;
            args.LastAccessTime = entry.LastAccessed;
            args.LastWriteTime = entry.LastModified;
            args.Size = entry.FileSize;
            args.AllocationSize = EncryptionService.Round2XtsSectorSize(entry.FileSize);
        }

        public virtual void DoCloseDirectoryEnumeration(Cbfs sender, CbfsCloseDirectoryEnumerationEventArgs args)
        {
            if (args.EnumerationContext != IntPtr.Zero)
            {
                // The pointer is freed once and then zeroed, so the args hold no stale pointer.
                GCHandle.FromIntPtr(args.EnumerationContext).Free();
                args.EnumerationContext = IntPtr.Zero;
            }
        }

        public virtual void DoIsDirectoryEmpty(Cbfs sender, CbfsIsDirectoryEmptyEventArgs args)
        {
            // Builds the full listing, which also adds its entries to the path cache.
            args.IsEmpty = !ListDirectory(args.DirectoryName).Any();
        }

        /// <summary>
        /// The root lists the valid locations. A folder hides its folder key and, while only
        /// encrypted files are shown, its plain files.
        /// </summary>
        private List<FileSystemEntryInfoEx> ListDirectory(string virtualDirectory)
        {
            if (SplitPath(virtualDirectory).Length == 0)
            {
                // A location whose path no longer exists gives a null entry and is dropped.
                return DesktopLocationManager.Instance.ValidDesktopLocations
                    .Select(o => CreateEntry(o.Path, o.FolderName))
                    .Where(o => o != null)
                    .ToList();
            }
            var physicalDirectory = GetPath(virtualDirectory);
            var entries = new List<FileSystemEntryInfoEx>();
            foreach (var physicalPath in Directory.EnumerateFileSystemEntries(physicalDirectory))
            {
                var name = Path.GetFileName(physicalPath);
                var isFile = File.Exists(physicalPath);
                // Header files are always hidden. Plain files are hidden only while
                // IsShowEncFileOnly is on, and directories are never hidden by that rule.
                if (FilenameHelper.IsIScryptorHeaderFilename(name)
                    || (isFile && Settings.IsShowEncFileOnly && !FilenameHelper.HasIScryptorExtension(name)))
                {
                    continue;
                }
                // Files show the plain name from Volume.GetPlainFilename, while directories keep
                // their physical name.
                var virtualName = isFile ? Volume.GetPlainFilename(name) : name;
                var entry = CreateEntry(physicalPath, virtualName);
                if (entry != null)
                {
                    // "\Docs\" and "a.txt" give the key "\Docs\a.txt", with no doubled separator.
                    PathCache.Current.Add(virtualDirectory.TrimEnd('\\') + "\\" + virtualName, physicalPath);
                    entries.Add(entry);
                }
            }
            return entries;
        }

        private FileSystemEntryInfoEx CreateEntry(string physicalPath, string virtualName)
        {
            FileSystemInfo info = Directory.Exists(physicalPath) ? (FileSystemInfo)new DirectoryInfo(physicalPath) : new FileInfo(physicalPath);
            // An item that disappeared between the listing and this call gives null.
            if (!info.Exists)
            {
                return null;
            }
            // Files report their plain length, taken from the header for ".ist" files, and
            // directories report 0.
            return new FileSystemEntryInfoEx
            {
                CurrentFileName = virtualName,
                AlternateFileName = virtualName,
                Attributes = info.Attributes,
                Created = info.CreationTime,
                LastAccessed = info.LastAccessTime,
                LastModified = info.LastWriteTime,
                FileSize = info is FileInfo ? GetPlainLength(physicalPath) : 0
            };
        }

        #endregion

        #region Volume

        /// <summary>
        /// Every file still open is closed.
        /// </summary>
        public void DoUnmount(Cbfs sender)
        {
            lock (openFiles)
            {
                // The list is emptied and SecFile.Collect is called, and the path cache is cleared
                // so a later mount starts with no mappings.
                openFiles.Clear();
            }
            SecFile.Collect();
            PathCache.Current.Clear();
        }

        /// <summary>
        /// The size of the drive that holds the first valid location, in 512-byte sectors.
        /// </summary>
        public void DoGetVolumeSize(Cbfs sender, ref long totalSectors, ref long availableSectors)
        {
            // Only the first valid location's drive is measured; with no locations, both sizes are
            // 0.
            var location = DesktopLocationManager.Instance.ValidDesktopLocations.FirstOrDefault();
            if (location == null)
            {
                totalSectors = availableSectors = 0;
                return;
            }
            // The drive root of the location's path, for example "C:\" for a path under C:.
            var drive = new DriveInfo(Path.GetPathRoot(location.Path));
            totalSectors = drive.TotalSize / SECTOR_SIZE;
            availableSectors = drive.AvailableFreeSpace / SECTOR_SIZE;
        }

        public void DoGetVolumeLabel(Cbfs sender, ref string label)
        {
            label = Settings.Label;
        }

        public void DoSetVolumeLabel(Cbfs sender, string label)
        {
            Settings.Label = label;
            // A new label is saved at once.
            SettingsStorage.Save(Settings);
        }

        /// <summary>
        /// Derived from the volume's guid, so the same drive keeps the same id.
        /// </summary>
        public void DoGetVolumeId(Cbfs sender, ref int id)
        {
            // The guid comes from Defaults, so the hash is the same on every mount.
            id = new Guid(Defaults.CBFSGuid).GetHashCode();
        }

        /// <summary>
        /// Ejecting the drive unmounts it, after the driver's call has returned.
        /// </summary>
        public void DoEjectStorage(Cbfs sender)
        {
            // Task.Run starts Unmount on another thread, so this callback returns without waiting
            // for it.
            Task.Run(() => volume.Unmount());
        }

        /// <summary>
        /// Closes the open files at or under the physical path.
        /// </summary>
        public void CloseHandles(string path)
        {
            lock (openFiles)
            {
                // The path is physical. IsParentOrEqual matches it and everything below it, in any
                // case and with either separator. ToList copies the matches so the list can be
                // changed inside the loop.
                foreach (var context in openFiles.Where(o => o.File.FullPath != null && PathUtil.IsParentOrEqual(path, o.File.FullPath)).ToList())
                {
                    context.File.CloseFile(false);
                    openFiles.Remove(context);
                }
            }
        }

        #endregion

        #region Tool

        private static string[] SplitPath(string virtualPath)
        {
            // "\Docs\\a.txt" gives ["Docs", "a.txt"] and "\" gives an empty array.
            return virtualPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string GetParent(string virtualPath)
        {
            var parts = SplitPath(virtualPath);
            // "\Docs\sub\a.txt" gives "\Docs\sub", and "\Docs" gives "\".
            return "\\" + string.Join("\\", parts.Take(parts.Length - 1));
        }

        private static bool IsLocationFolder(string virtualPath)
        {
            // The root, with no parts, counts as a location folder as well.
            return SplitPath(virtualPath).Length <= 1;
        }

        /// <summary>
        /// As SecFile.GetPhysicalFilename gives it for a new encrypted file.
        /// </summary>
        private string GetPhysicalFilename(string name)
        {
            // With IsEncFileName off, "a.txt" just gets ".ist" added; with it on, the encoded name
            // gets it instead.
            return FilenameHelper.AddIScryptorExtension(Settings.IsEncFileName ? EncryptionService.EncodeName(name) : name);
        }

        private IntPtr Track(SecFile file)
        {
            // A SecFile without a stream becomes an IOException, so the driver gets an error and
            // no context is recorded.
            if (file.Stream == null)
            {
                throw new IOException("Could not open " + file.FullPath);
            }
            var context = new SecFileContext(file) { Counter = 1 };
            lock (openFiles)
            {
                openFiles.Add(context);
            }
            // The GCHandle pointer is freed in DoCloseFile when Counter reaches 0.
            return context.GetIntPtr();
        }

        private SecFile GetFile(IntPtr fileContext, string fileName)
        {
            var context = CbfsContext.GetContextFromIntPtr(fileContext) as SecFileContext;
            // A zero pointer, a context that is not a file, or a file without a stream all give
            // FileNotFoundException.
            if (context?.File.Stream == null)
            {
                throw new FileNotFoundException(fileName);
            }
            return context.File;
        }

        private static long GetPlainLength(SecFile file)
        {
            // An encrypted file's plain length comes from its header; a plain file's is the stream
            // length.
            return file.IsEncrypted ? file.Header.GetFileLength(file.Stream) : file.Stream.Length;
        }

        private static long GetPlainLength(string physicalPath)
        {
            if (!FilenameHelper.HasIScryptorExtension(physicalPath))
            {
                return new FileInfo(physicalPath).Length;
            }
            // A file that is not open is read with shared access so it can be measured while
            // others hold it open, and its length comes from the header's end-of-file value.
            using (var stream = new FileStream(physicalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long length = 0;
                HeaderManager.ReadEof(stream, ref length);
                return length;
            }
        }

        /// <summary>
        /// Tells the delegate of a key that cannot serve the file.
        /// </summary>
        private int Report(string fileName, Func<int> operation)
        {
            try
            {
                return operation();
            }
            catch (DongleEncModeException e)
            {
                systemDelegate?.OnDongleEncModeException(e.FileName, e.FileEncMode, e.DongleEncMode);
                // Only the two dongle errors are reported before being rethrown; other exceptions
                // pass through unreported.
                throw;
            }
            catch (DongleUSBEncryptionException)
            {
                systemDelegate?.OnDongleUSBEncryptionException();
                throw;
            }
        }

        private static bool IsDiskFull(IOException e)
        {
            // The HResult is reduced to a Win32 code, and 112 or 39 counts as a full disk.
            var code = NativeMethods.GetCodeFromHResult(e.HResult);
            return code == ERROR_DISK_FULL || code == ERROR_HANDLE_DISK_FULL;
        }

        private void ReportOutOfSpace(string virtualPath, string physicalPath, long requiredBytes)
        {
            // The drive is found from the physical path's root, and the needed bytes are reported
            // with its free and total space.
            var drive = new DriveInfo(Path.GetPathRoot(physicalPath));
            systemDelegate?.OnDriveOutOfSpace(virtualPath, drive.Name, requiredBytes, drive.AvailableFreeSpace, drive.TotalSize);
        }

        #endregion
    }
}
