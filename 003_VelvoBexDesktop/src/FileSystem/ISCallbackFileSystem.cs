/*
 * Exposes a virtual drive through the CBFS Connect Cbfs base class by routing driver callbacks
 * into one NamedStreamFileOperations instance built from the volume, core and delegate. Most
 * callback handlers take a single shared lock around their operations call. On failure they report
 * the exception to the delegate and the log and turn it into a Win32-style ResultCode on the event
 * arguments, then record which callback ran in enumCallBack. Mounting subscribes to location and
 * file-item change events from DesktopLocationManager, and unmounting removes them again. While
 * mounted, those events invalidate PathCache entries and push directory-change notices or shell
 * refreshes for the mounted drive.
 */
using System;
using System.IO;
using System.Security.AccessControl;

using Alphaleonis.Win32.Filesystem;

using callback.CBFSConnect;

using VelvoBex.Core;
using VelvoBex.Core.Enitity;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.Common;
using VelvoBex.Desktop.FileSystem.CPath;
using VelvoBex.Desktop.FileSystem.Delegate;
using VelvoBex.Desktop.FileSystem.Exceptions;
using VelvoBex.Desktop.FileSystem.Operations;
using VelvoBex.Desktop.Locations;

using NamedStreamFileOperations = VelvoBex.Desktop.FileSystem.Operations.NamedStreamFileOperations;
using Path = Alphaleonis.Win32.Filesystem.Path;
using File = Alphaleonis.Win32.Filesystem.File;
using Directory = Alphaleonis.Win32.Filesystem.Directory;

namespace VelvoBex.Desktop.FileSystem
{
    public class ISCallbackFileSystem : Cbfs,ICallbackFileSystem
    {
        /// <summary>
        /// Core object handed to the operations; its settings also supply the drive letter used to
        /// build mounted paths for shell refreshes.
        /// </summary>
        private readonly EvvoLinCore core;

        /// <summary>
        /// Shared by the callback handlers and by CloseHandles, so the operations object serves one
        /// request at a time even if the driver raises callbacks concurrently.
        /// </summary>
        private readonly object lockObj = new object();
        /// <summary>
        /// Does the actual work for every callback; built once in the constructor and reused for
        /// the life of this instance.
        /// </summary>
        private readonly NamedStreamFileOperations operations;
        /// <summary>
        /// May be null; every use goes through the null-conditional operator, so a missing delegate
        /// skips exception reporting, server logging and the plain-text check.
        /// </summary>
        private readonly IFileSystemDelegate systemDelegate;
        /// <summary>
        /// Translates physical paths reported by change events into paths on the virtual drive.
        /// </summary>
        private readonly Volume volume;
        /// <summary>
        /// Set by each handler to the kind of callback that just ran; most handlers write it in
        /// finally, so it is updated even when the operation failed.
        /// </summary>
        private Callback enumCallBack;
        private bool _isOpenOrRenameing;

        /// <summary>
        /// Wires each handler to its Cbfs event here, except the two named-stream events, which are
        /// attached only through SetNamedStreamSupport.
        /// </summary>
        public ISCallbackFileSystem(Volume _volume, EvvoLinCore core, IFileSystemDelegate sysDelegate)
        {
            volume = _volume;
            systemDelegate = sysDelegate;
            this.core = core;
            operations = new NamedStreamFileOperations(volume, core, systemDelegate);
            OnMount += CBMount;
            OnUnmount += CBUnmount;
            OnGetVolumeSize += CBGetVolumeSize;
            OnGetVolumeLabel += CBGetVolumeLabel;
            OnSetVolumeLabel += CBSetVolumeLabel;
            OnGetVolumeId += CBGetVolumeId;
            OnCreateFile += CBCreateFile;
            OnOpenFile += CBOpenFile;
            OnCloseFile += CBCloseFile;
            OnCleanupFile += CBCleanupFile;
            OnGetFileInfo += CBGetFileInfo;
            OnEnumerateDirectory += CBEnumerateDirectory;
            OnCloseDirectoryEnumeration += CBCloseDirectoryEnumeration;
            OnSetAllocationSize += CBSetAllocationSize;
            OnSetFileSize += CBSetFileSize;
            OnSetFileAttributes += CBSetFileAttributes;
            OnCanFileBeDeleted += CBCanFileBeDeleted;
            OnDeleteFile += CBDeleteFile;
            OnRenameOrMoveFile += CBRenameOrMoveFile;
            OnReadFile += CBReadFile;
            OnWriteFile += CBWriteFile;
            OnFlushFile += CBFlushFile;
            OnIsDirectoryEmpty += CBIsDirectoryEmpty;
            OnEjected += CBEjectStorage;
        }

        /// <summary>
        /// Builds but does not throw a CBFS exception. An existing CBFSConnectException comes back
        /// as is, AccessDeniedException maps to ERROR_ACCESS_DENIED and OnDemandException to
        /// ERROR_UNEXP_NET_ERR. Anything else gets the code SysErrorUtil derives, and the caller
        /// has to throw the result itself.
        /// </summary>
        private CBFSConnectException ThrowECBFSConnectError(Exception exception)
        {
            var eFS = exception as CBFSConnectException;
            if (eFS != null)
            {
                return eFS;
            }
            if (exception is AccessDeniedException)
            {
                return new CBFSConnectCustomException(CBFSUtils.ERROR_ACCESS_DENIED);
            }
            if (exception is OnDemandException)
            {
                return new CBFSConnectCustomException(Win32Error.ERROR_UNEXP_NET_ERR);
            }
            // Fallback kept when SysErrorUtil throws; that failure is only logged, so the
            // conversion itself does not throw from here.
            var error = Win32Error.ERROR_INVALID_FUNCTION;
            try
            {
                error = SysErrorUtil.GetCodeFromException(exception);
            }
            catch (Exception ce)
            {
                LogOutHelper.ClientLog.Error(ce);
            }
            return new CBFSConnectCustomException(error);
        }

        /// <summary>
        /// Passes the exception to the delegate at default debug level; with no delegate nothing
        /// happens.
        /// </summary>
        private void FireFileSystemExceptionDelegate(Exception exception)
        {
            systemDelegate?.OnFileSystemException(exception, DebugLevel.Default);
        }

        /// <summary>
        /// Raised while mounted. Maps the physical change to a virtual path and drops stale cache
        /// entries. It then either sends an added notice for new items or asks the shell to refresh
        /// the parent folder.
        /// </summary>
        private void Instance_FileSystemItemChanged(object sender, IO.FileSystemItemChangedEventArgs e)
        {
            var action = FileSystemUtils.ToCBNotifyFileAction(e.Type);
            var physicalPath = e.PhysicalPath;
            // For example, if DriveLetter is "X:" and the virtual path is "\Docs\a.txt", the
            // parent folder below becomes "X:\Docs" and the mounted item "X:\Docs\a.txt";
            // Path.Combine with one argument returns it unchanged.
            var virtualPath = volume.GetVirtualPath(physicalPath);
            // Read before InvalidatePaths, so it tells whether the path was cached before this
            // change was applied; the delete branch depends on that earlier state.
            var wasCached = PathCache.Current.ContainsPhysicalPath(physicalPath);
            PathCache.Current.InvalidatePaths(virtualPath, physicalPath, e.IsDirectory);
            // The drive letter joined with the parent folder of the virtual path, which is the
            // folder Explorer is asked to refresh.
            var mountedParentFolder =
                Path.Combine(core.CoreSetting.VolumeSettings.DriveLetter + Path.GetDirectoryName(virtualPath));
            // The changed item itself as seen through the mounted drive letter.
            var mountedItem = Path.Combine(core.CoreSetting.VolumeSettings.DriveLetter + virtualPath);
            // Content changes to files with the IScryptor extension are reported to the server
            // with the change timestamp; this runs in addition to the handling below, not instead
            // of it.
            if (physicalPath.HasIScryptorExtension() && e.Type == IO.FileSystemItemChangedType.Changed)
            {
                systemDelegate?.RecordLogToServer(new Parameters("FCH", physicalPath, e.TimeStamp));
            }
            // Only newly added items that did not come from a rename enter this branch; renames
            // and every other change kind go to the else branch.
            if (!e.IsReName && action == CBNotifyFileAction.CBFS_NOTIFY_FLAG_ADDED)
            {
                // A plain-text file that now exists on disk is offered to the delegate. Only a
                // true answer sends the notice; a false answer, or no delegate, ends the handler
                // with neither a notice nor a refresh.
                if (!physicalPath.HasIScryptorExtension() && File.Exists(physicalPath))
                {
                    if (systemDelegate?.OnPlainTextFileCreating(physicalPath, mountedParentFolder) ?? false)
                    {
                        NotifyDirectoryChange(virtualPath, action, true);
                        return;
                    }
                }
                else if (!File.Exists(mountedItem) && !Directory.Exists(mountedItem))
                {
                    NotifyDirectoryChange(virtualPath, action, true);
                    return;
                }
            }
            else
            {
                // For deletions a notice is sent only when the path was cached before and is now
                // gone from disk as both file and directory.
                if (e.Type == IO.FileSystemItemChangedType.Deleted)
                {
                    if (wasCached)
                    {
                        if (!(File.Exists(physicalPath) || Directory.Exists(physicalPath)))
                        {
                            NotifyDirectoryChange(virtualPath, action, true);
                        }
                    }
                    // The parent refresh runs whether or not a notice was sent, and the return
                    // keeps the generic refresh below from running a second time.
                    ShellInteropUtils.RefreshDir(mountedParentFolder);
                    return;
                }
                // Every other change kind, renames included, is handled by refreshing the parent
                // folder in the shell.
                ShellInteropUtils.RefreshDir(mountedParentFolder);
            }
        }

        /// <summary>
        /// A location appears as a top-level folder on the virtual drive, so its cache entries are
        /// invalidated as a directory and the drive is notified. For example, FolderName "Work"
        /// becomes the virtual path "\Work".
        /// </summary>
        private void Instance_LocationChanged(object sender, LocationChangedEventArgs e)
        {
            CBNotifyFileAction action = FileSystemUtils.ToCBNotifyFileAction(e.Verb);
            var physicalPath = e.Location.Path;
            var virtualPath = "\\" + e.Location.FolderName;
            PathCache.Current.InvalidatePaths(virtualPath, physicalPath, true);
            NotifyDirectoryChange(virtualPath, action, true);
        }

        #region Callback Function

        /// <summary>
        /// Starts listening for location and file changes; a subscription failure is reported and
        /// logged but does not stop the mount from completing.
        /// </summary>
        private void CBMount(object sender, CbfsMountEventArgs e)
        {
            LogOutHelper.ClientLog.Info("CBFS 开始 CBMount");
            try
            {
                DesktopLocationManager.Instance.LocationChanged += Instance_LocationChanged;
                DesktopLocationManager.Instance.FileSystemItemChanged += Instance_FileSystemItemChanged;
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBMount ", exc);
            }
            // Set after the try, so Mount is recorded even when subscribing failed.
            enumCallBack = Callback.Mount;
        }

        /// <summary>
        /// The unsubscriptions sit in finally so change events stop reaching this instance even
        /// when DoUnmount throws.
        /// </summary>
        private void CBUnmount(object sender, CbfsUnmountEventArgs e)
        {
            LogOutHelper.ClientLog.Info("CBFS 开始 CBUnmount");
            try
            {
                lock (lockObj)
                {
                    operations.DoUnmount(this);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBUnmount ", exc);
            }
            finally
            {
                DesktopLocationManager.Instance.LocationChanged -= Instance_LocationChanged;
                DesktopLocationManager.Instance.FileSystemItemChanged -= Instance_FileSystemItemChanged;
            }
            enumCallBack = Callback.Unmount;
        }

        /// <summary>
        /// Shows the pattern most handlers share. On failure the exception goes to the delegate and
        /// the log. ResultCode then takes the ErrorCode of a CBFSConnectCustomException, or a code
        /// derived by CBFSUtils for any other exception.
        /// </summary>
        private void CBGetVolumeSize(object sender, CbfsGetVolumeSizeEventArgs e)
        {
            try
            {
                lock (lockObj)
                {
                    long totalSectors = 0,
                        availableSectors = 0;
                    // Both counts start at 0 and are copied to the event only after the call
                    // returns, so a throw leaves the event's sector values untouched and only
                    // ResultCode changes.
                    operations.DoGetVolumeSize(this, ref totalSectors, ref availableSectors);
                    e.TotalSectors = totalSectors;
                    e.AvailableSectors = availableSectors;
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBGetVolumeSize ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.GetVolumeSize;
            }
        }

        /// <summary>
        /// The label starts empty, so an empty name is logged when the lookup throws, and the
        /// failure is returned as the result code.
        /// </summary>
        private void CBGetVolumeLabel(object sender, CbfsGetVolumeLabelEventArgs e)
        {
            string volumeName = "";
            try
            {
                lock (lockObj)
                {
                    operations.DoGetVolumeLabel(this, ref volumeName);
                    // Buffer is assigned only when the lookup succeeds.
                    e.Buffer = volumeName;
                }
            }
            catch (Exception exception)
            {
                FireFileSystemExceptionDelegate(exception);
                LogOutHelper.ClientLog.Error("CBGetVolumeLabel ", exception);
                e.ResultCode = exception is CBFSConnectCustomException
                    ? (exception as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exception);
            }
            finally
            {
                LogOutHelper.ClientLog.Info("CBFS  CBGetVolumeLabel 名称:" + volumeName);
                enumCallBack = Callback.GetVolumeLabel;
            }
        }

        private void CBSetVolumeLabel(object sender, CbfsSetVolumeLabelEventArgs e)
        {
            string volumeLabel = "";
            try
            {
                // Read inside try so the label reaches the log in finally.
                volumeLabel = e.VolumeLabel;
                lock (lockObj)
                {
                    operations.DoSetVolumeLabel(this, volumeLabel);
                }
            }
            catch (Exception exception)
            {
                FireFileSystemExceptionDelegate(exception);
                LogOutHelper.ClientLog.Error("SetVolumeLabel ", exception);
                e.ResultCode = exception is CBFSConnectCustomException
                    ? (exception as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exception);
            }
            finally
            {
                LogOutHelper.ClientLog.Info("CBFS  SetVolumeLabel 名称:" + volumeLabel);
                enumCallBack = Callback.SetVolumeLabel;
            }
        }

        /// <summary>
        /// Has no try block, so an exception from DoGetVolumeId leaves the handler without setting
        /// ResultCode or enumCallBack; the id starts at 0 before the call.
        /// </summary>
        private void CBGetVolumeId(object sender, CbfsGetVolumeIdEventArgs e)
        {
            int id = 0;
            lock (lockObj)
            {
                operations.DoGetVolumeId(this, ref id);
                e.VolumeId = id;
            }
            enumCallBack = Callback.GetVolumeId;
        }

        private void CBCreateFile(object sender, CbfsCreateFileEventArgs e)
        {
            // Only the low 20 bits of the driver's attribute value are kept before the cast; for
            // example 0x00100020 becomes 0x20, the Archive attribute.
            var attributes = (FileAttributes) (e.Attributes & 0xFFFFF);
            // DesiredAccess and ShareMode are cast directly, so their bit layouts are taken to
            // match FileSystemRights and FileShare.
            var access = (FileSystemRights) e.DesiredAccess;
            var shareMode = (FileShare) e.ShareMode;
            try
            {
                lock (lockObj)
                {
                    operations.DoCreateFile(this, e.FileName, access, attributes, shareMode, e);
                }
            }
            catch (Exception exc)
            {
                LogOutHelper.ClientLog.Error("CBCreateFile", exc);
                // Access-denied and on-demand failures are both reported as ERROR_CANNOT_MAKE, and
                // the early return still runs finally. This handler does not pass failures to the
                // delegate.
                if (exc is AccessDeniedException || exc is OnDemandException)
                {
                    e.ResultCode = (int)Win32Error.ERROR_CANNOT_MAKE;
                    return;
                }
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                // Records OpenFile rather than a separate create value, so a create and an open
                // leave enumCallBack the same.
                enumCallBack = Callback.OpenFile;
            }
        }

        private void CBOpenFile(object sender, CbfsOpenFileEventArgs e)
        {
            // A request for the root returns before the try, so the operations object is never
            // called, ResultCode keeps its incoming value and enumCallBack is not updated.
            if (e.FileName == @"\") return;
            var attributes = (FileAttributes) (e.Attributes & 0xFFFFF);
            var access = (FileSystemRights) e.DesiredAccess;
            var shareMode = (FileShare) e.ShareMode;
            try
            {
                lock (lockObj)
                {
                    operations.DoOpenFile(this, e.FileName, access, attributes, shareMode, e);
                }
            }
            catch (Exception exc)
            {
                LogOutHelper.ClientLog.Error("CBOpenFile " + e.FileName, exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.OpenFile;
            }
        }

        private void CBCloseFile(object sender, CbfsCloseFileEventArgs e)
        {
            // As with open, the root is skipped before the try, so no close work runs for it and
            // enumCallBack stays as it was.
            if (e.FileName == @"\") return;
            try
            {
                lock (lockObj)
                {
                    operations.DoCloseFile(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBCloseFile ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.CloseFile;
            }
        }

        private void CBCleanupFile(object sender, CbfsCleanupFileEventArgs e)
        {
            // The root is skipped the same way for cleanup.
            if (e.FileName == @"\") return;
            try
            {
                lock (lockObj)
                {
                    operations.DoCleanupFile(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBCleanupFile ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.CleanupFile;
            }
        }

        private void CBGetFileInfo(object sender, CbfsGetFileInfoEventArgs e)
        {
            try
            {
                // Both values start null and are passed by reference; whatever the operations set
                // in them is dropped when the handler returns.
                bool? pIsRootDrive = null;
                IO.OnDemandState? pOnDemandState = null;
                lock (lockObj)
                {
                    operations.DoGetFileInfo(this, e, ref pIsRootDrive, ref pOnDemandState);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("GetFileInfo ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.GetFileInfo;
            }
        }

        private void CBEnumerateDirectory(object sender, CbfsEnumerateDirectoryEventArgs e)
        {
            try
            {
                bool? pIsRootDrive = null;
                IO.OnDemandState? pOnDemandState = null;
                lock (lockObj)
                {
                    operations.DoEnumerateDirectory(this, e, ref pIsRootDrive, ref pOnDemandState);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBEnumerateDirectory ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                // Logs the enumerated name on every call, whether it succeeded or not.
                LogOutHelper.ClientLog.Debug(" filename=" + e.FileName);
                enumCallBack = Callback.EnumerateDirectory;
            }
        }

        private void CBCloseDirectoryEnumeration(object sender, CbfsCloseDirectoryEnumerationEventArgs e)
        {
            try
            {
                lock (lockObj)
                {
                    operations.DoCloseDirectoryEnumeration(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CloseDirectoryEnumeration ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                LogOutHelper.ClientLog.Debug(" DirectoryName= " + e.DirectoryName);
                enumCallBack = Callback.CloseDirectoryEnumeration;
            }
        }

        private void CBSetAllocationSize(object sender, CbfsSetAllocationSizeEventArgs e)
        {
            try
            {
                lock (lockObj)
                {
                    operations.DoSetAllocationSize(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBSetAllocationSize ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.SetAllocationSize;
            }
        }

        private void CBSetFileSize(object sender, CbfsSetFileSizeEventArgs e)
        {
            try
            {
                lock (lockObj)
                {
                    // The file-size event is served by DoSetEndOfFile and recorded as
                    // SetEndOfFile.
                    operations.DoSetEndOfFile(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBSetEndOfFile ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.SetEndOfFile;
            }
        }

        private void CBSetFileAttributes(object sender, CbfsSetFileAttributesEventArgs e)
        {
            try
            {
                lock (lockObj)
                {
                    operations.DoSetFileAttributes(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBSetFileAttributes ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.SetFileAttributes;
            }
        }

        private void CBCanFileBeDeleted(object sender, CbfsCanFileBeDeletedEventArgs e)
        {
            try
            {
                lock (lockObj)
                {
                    operations.DoCanFileBeDeleted(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBCanFileBeDeleted ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.CanFileBeDeleted;
            }
        }

        private void CBDeleteFile(object sender, CbfsDeleteFileEventArgs e)
        {
            try
            {
                lock (lockObj)
                {
                    operations.DoDeleteFile(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBDeleteFile ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.DeleteFile;
            }
        }

        private void CBRenameOrMoveFile(object sender, CbfsRenameOrMoveFileEventArgs e)
        {
            try
            {
                lock (lockObj)
                {
                    operations.DoRenameOrMoveFile(this, e);
                }
            }
            catch (Exception exc)
            {
                LogOutHelper.ClientLog.Error("CBRenameOrMoveFile ", exc);
                FireFileSystemExceptionDelegate(exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.RenameOrMoveFile;
            }
        }

        private void CBReadFile(object sender, CbfsReadFileEventArgs e)
        {
            try
            {
                lock (lockObj)
                {
                    operations.DoReadFile(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBReadFile ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.ReadFile;
            }
        }

        private void CBWriteFile(object sender, CbfsWriteFileEventArgs e)
        {
            try
            {
                lock (lockObj)
                {
                    operations.DoWriteFile(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBWriteFile ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.WriteFile;
            }
        }

        private void CBFlushFile(object sender, CbfsFlushFileEventArgs e)
        {
            try
            {
                // The return sits inside try, so finally still records FlushFile when no file name
                // is given and nothing is flushed.
                if (e.FileName == null)
                    return;
                lock (lockObj)
                {
                    operations.DoFlushFile(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("FlushFile ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                enumCallBack = Callback.FlushFile;
            }
        }

        //Named Stream
        private void CBEnumerateNamedStreams(object sender, CbfsEnumerateNamedStreamsEventArgs e)
        {
            // Runs only after SetNamedStreamSupport(true) has attached this handler; it calls
            // EnumerateNamedStreams under the same lock as the other callbacks.
            try
            {
                lock (lockObj)
                {
                    operations.EnumerateNamedStreams(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBEnumerateNamedStreams ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                LogOutHelper.ClientLog.Info(" filename= " + e.FileName);
                enumCallBack = Callback.EnumerateNamedStreams;
            }
        }

        private void CBCloseNamedStreamsEnumeration(object sender, CbfsCloseNamedStreamsEnumerationEventArgs e)
        {
            try
            {
                lock (lockObj)
                {
                    operations.CloseNamedStreamsEnumeration(this, e);
                }
            }
            catch (Exception exc)
            {
                e.ResultCode = CBFSUtils.ExceptionToErrorCode(exc);
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBCloseNamedStreamsEnumeration ", exc);
            }
            finally
            {
                LogOutHelper.ClientLog.Debug(" filename= " + e.FileName);
                enumCallBack = Callback.CloseNamedStreamsEnumeration;
            }
        }

        private void CBIsDirectoryEmpty(object sender, CbfsIsDirectoryEmptyEventArgs e)
        {
            try
            {
                lock (lockObj)
                {
                    operations.DoIsDirectoryEmpty(this, e);
                }
            }
            catch (Exception exc)
            {
                FireFileSystemExceptionDelegate(exc);
                LogOutHelper.ClientLog.Error("CBIsDirectoryEmpty ", exc);
                e.ResultCode = exc is CBFSConnectCustomException
                    ? (exc as CBFSConnectCustomException).ErrorCode
                    : CBFSUtils.ExceptionToErrorCode(exc);
            }
            finally
            {
                // Logs each emptiness check at Info level, including failed ones.
                LogOutHelper.ClientLog.Info("CBFS  CBIsDirectoryEmpty " + e.DirectoryName);
                enumCallBack = Callback.IsDirectoryEmpty;
            }
        }

        /// <summary>
        /// Has no try block, so an exception from DoEjectStorage leaves the handler and
        /// enumCallBack is not set.
        /// </summary>
        private void CBEjectStorage(object sender, CbfsEjectedEventArgs e)
        {
            LogOutHelper.ClientLog.Info("CBEjectStorage 发生");
            lock (lockObj)
            {
                operations.DoEjectStorage(this);
            }
            enumCallBack = Callback.OnEjectStorage;
        }

        #endregion Callback Function

        /// <summary>
        /// Attaches both named-stream handlers when value is true. False leaves handlers that are
        /// already attached in place, and each further true call attaches them once more.
        /// </summary>
        public void SetNamedStreamSupport(bool value)
        {
            if (value)
            {
                OnEnumerateNamedStreams += CBEnumerateNamedStreams;
                OnCloseNamedStreamsEnumeration += CBCloseNamedStreamsEnumeration;
            }
        }

        /// <summary>
        /// Logs before and after the base Cbfs notification, passing the action as its integer
        /// value, and returns the base result.
        /// </summary>
        public bool NotifyDirectoryChange(string fileName,CBNotifyFileAction action,bool wait)
        {
            LogOutHelper.ClientLog.Debug(fileName + " notify begin action=" + action);
            bool nret = base.NotifyDirectoryChange(fileName,(int) action,false);
            LogOutHelper.ClientLog.Debug(fileName + " notify end action=" + action);
            return nret;
        }

        /// <summary>
        /// Takes the same lock as the callbacks, so closing handles for a path cannot interleave
        /// with a request in progress.
        /// </summary>
        public void CloseHandles(string path)
        {
            lock (lockObj)
            {
                operations.CloseHandles(path);
            }
        }

        /// <summary>
        /// Returns only the file-name part of the originating process path, for example "app.exe"
        /// from "C:\Tools\app.exe". Any exception is swallowed and an empty string is returned.
        /// </summary>
        public static string GetOriginatorShortProcessName(Cbfs cbfs)
        {
            string processName = string.Empty;
            try
            {
                processName = Alphaleonis.Win32.Filesystem.Path.GetFileName(cbfs.GetOriginatorProcessName());
            }
            catch (Exception)
            {
            }
            return processName;
        }
    }
}
