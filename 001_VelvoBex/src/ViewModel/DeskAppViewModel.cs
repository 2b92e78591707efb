/*
 * Receives callbacks from the desktop app and file system layers and turns them into user
 * feedback. Error callbacks show a message box picked by an error key, several callbacks throw
 * NotSupportedException and a few do nothing. OnPlainTextFileCreating carries the main flow. A
 * file with a denied extension is moved into a trash folder on the desktop, which is then opened.
 * Any other file is offered to the user and, if accepted, encrypted in place on a background task
 * behind a modal progress window. Mount and unmount add and remove Explorer entries and icon
 * overlays.
 */
using GalaSoft.MvvmLight.Threading;

using VelvoBex.Commons;

using VelvoBex.Core;

using VelvoBex.Core.Encryption;

using VelvoBex.Core.Enitity;


using VelvoBex.Core.Utils;

using VelvoBex.Desktop;


using VelvoBex.Desktop.FileSystem;

using VelvoBex.Desktop.FileSystem.Delegate;

using VelvoBex.Desktop.IO;

using VelvoBex.Desktop.Locations;

using VelvoBex.Desktop.PathExtensions;

using VelvoBex.Services;

using VelvoBex.UserControls;

using System;

using System.Collections.Generic;

using System.Diagnostics;

using System.IO;



using System.Security.AccessControl;

using System.Threading;

using System.Threading.Tasks;

namespace VelvoBex.ViewModel
{
    public class DeskAppViewModel : IDesktopAppDelegate, IFileSystemDelegate
    {
        public bool IsItemSynchronized(string physicalPath)
        {
            throw new NotSupportedException();
        }

        public void OnDeletingLocationIsRestricted(string virtualPath)
        {

        }

        public void OnDeniedFileExtension(string filename)
        {
            // Only the extension, with a trailing space, goes into the message, not the whole
            // path; for C:\a\b.exe the text gets ".exe ".
            NotifyBox.ShowErrors("FileExtensionBlacklistException", true, Path.GetExtension(filename) + " ", true);
        }

        public void OnDirectoryContainsOneDriveOfflineFiles(string physicalPath)
        {
            throw new NotSupportedException();
        }

        public void OnDongleEncModeException(string filename, string fileEncMode, string dongleEncMode)
        {
            // Only the ".ist" at the end is dropped, so "a.ist.doc.ist" is shown as "a.ist.doc".
            if (filename?.EndsWith(FilenameHelper.FileExtension) == true)
            {
                filename = filename.Substring(0, filename.Length - FilenameHelper.FileExtension.Length);
            }
            NotifyBox.ShowErrors("DongleEncModeException", true, filename + ", ", true);
        }

        public void OnDongleUSBEncryptionException()
        {

        }

        public void OnDownloadOnDemand(IList<VirtualPath> virtualPaths)
        {
            throw new NotSupportedException();
        }

        public void OnDownloadOnDemandFailed(Exception exception)
        {
            throw new NotSupportedException();
        }

        public void OnDownloadOnDemandNotSupported(string providerName)
        {
            throw new NotSupportedException();
        }

        public void OnDriveOutOfSpace(string virtualPath, string driveName, long requiredBytes, long availableBytes, long totalBytes)
        {
            NotifyBox.ShowErrors("DriveOutOfSpaceException", false, driveName, false);
        }

        public void OnFileExtensionNotAllowed(string virtualPath)
        {
            NotifyBox.ShowErrors("ISTFileExtensionNotAllowedException", false, virtualPath, false);
        }

        public void OnFileSystemException(Exception exception, DebugLevel level)
        {
            // Only FileNotFoundException is logged; other exceptions and the level lead to no
            // action here.
            if (exception is FileNotFoundException)
            {
                LogOutHelper.ClientLog.Error(exception);
            }
        }

        public void OnGoogleDocsFileNotSupported(string virtualPath)
        {
            throw new NotSupportedException();
        }

        public void OnItemFailedToCreateInRoot(string virtualPath, string processName, bool isDirectory)
        {

        }

        public void OnNameConflict(string currentVirtualPath, string currentPhysicalPath, bool isDirectory)
        {
            NotifyBox.ShowErrors("NameConflictException", false, currentVirtualPath, false);
        }

        public void OnOutdatedFileFormat(string virtualPath)
        {
            throw new NotSupportedException();
        }

        public void OnPathTooLong(string physicalPath)
        {
            NotifyBox.ShowErrors("PathTooLongException", false, physicalPath, false);
        }

        static readonly string trashFolderName = "cloudAshurTrash";

        /// <summary>
        /// Built once per process from the current user's desktop folder, so every trash move and
        /// OpenTrashFolder use the same folder.
        /// </summary>
        static readonly string trashFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\" + trashFolderName;

        /// <summary>
        /// Returns false when the file is moved to the trash, is gone after the prompt, or an
        /// exception escapes. Returns true when the user declines, after logging to the server, or
        /// once the encryption dialog closes, whether or not encryption succeeded.
        /// </summary>
        public bool OnPlainTextFileCreating(string physicalPath, string virtualPathFolder)
        {
            try
            {
                // Denied extensions get no prompt: the file is moved out at once and the user is
                // told afterwards.
                if (ServicesHolder.DesktopServices.IsDeniedFileExtension(Path.GetExtension(physicalPath)))
                {
                    if (!Directory.Exists(trashFolderPath))
                    {
                        Directory.CreateDirectory(trashFolderPath);
                    }
                    string destFile = trashFolderPath + "\\" + Path.GetFileName(physicalPath);
                    // Name collisions in the trash get a numbered suffix starting at 2: if
                    // report.exe is taken the file becomes report_backup2.exe, then
                    // report_backup3.exe, until a free name is found.
                    int i = 2;
                    while (File.Exists(destFile))
                    {
                        destFile = trashFolderPath + "\\" + Path.GetFileNameWithoutExtension(physicalPath) + "_backup" + i + Path.GetExtension(physicalPath);
                        i++;
                    }
                    // A move, not a copy, so the file is gone from its original path by the time
                    // the trash folder opens.
                    File.Move(physicalPath, destFile);

                    OpenTrashFolder();
                    OnDeniedFileExtension(physicalPath);
                    return false;
                }

                var fileName = Path.GetFileName(physicalPath);
                var result = NotifyBox.ShowYesOrNo("OnPlainTextFileCreating", new string[] { "{FILENAME}", "{FOLDER}" }, new string[] { fileName, virtualPathFolder });

                // Checked after the prompt returns, so an accepted answer is acted on only if the
                // file still exists at that point.
                if (!File.Exists(physicalPath))
                {
                    NotifyBox.ShowWarning("FileNotFound", new string[] { "{FILENAME}" }, new string[] { fileName }, false);
                    return false;
                }
                if (!result)
                {
                    // A declined prompt still returns true, with the path logged to the server
                    // under the SPT code.
                    RecordLogToServer(new Parameters("SPT", physicalPath));
                    return true;
                }
                // Invoke is synchronous, so this method waits on the UI thread's work, which in
                // turn waits in ShowDialog until the background task closes the window.
                DispatcherHelper.UIDispatcher.Invoke(() =>
                {
                    WinProgress w = new WinProgress();
                    // Created on the UI thread, so Progress captures its synchronization context
                    // and reports from the background task reach the window on the UI thread.
                    IProgress<ByteProgress> progress = new Progress<ByteProgress>(w.DoProgressChanged);

                    Task.Factory.StartNew(() =>
                    {
                        SecFile f = null;
                        try
                        {
                            // Each failed open waits one second, so there are at most 60000 tries.
                            int triesLeft = 60000;
                            // Each probe stream is opened and closed at once; it serves only to
                            // wait until an open no longer throws IOException.
                            while (triesLeft > 0)
                            {
                                FileStream fIn = null;
                                try
                                {
                                    fIn = SecFile.GenerateFileStream(physicalPath, FileMode.Open, FileSystemRights.Read, FileShare.ReadWrite, FileAttributes.Normal);
                                    break;
                                }
                                catch (IOException)
                                {
                                    triesLeft--;
                                    Thread.Sleep(1000);
                                }
                                finally
                                {
                                    // Closed in finally, including on the successful break, so the
                                    // probe never holds the file when SecFile opens it below.
                                    fIn?.Close();
                                }
                            }
                            // Reached after a successful probe or after the tries run out; in the
                            // second case this open may throw, which the catch below logs.
                            f = new SecFile(physicalPath, FileMode.Open, FileSystemRights.Read, FileShare.Read | FileShare.Write | FileShare.Delete, FileAttributes.Normal, ServicesHolder.DesktopServices.Core);
                            f.Crypt(physicalPath, true, false, null, progress, default(CancellationToken));
                        }
                        catch (Exception e)
                        {
                            LogOutHelper.ClientLog.Error("OnPlainTextFileCreating", e);
                        }
                        finally
                        {
                            // The file is closed and the window closed whether or not the
                            // encryption succeeded, so ShowDialog always returns.
                            f?.CloseFile(false);
                            DispatcherHelper.CheckBeginInvokeOnUI(() => { if (w.IsVisible) w.Close(); });
                        }
                    });
                    // Blocks inside the Invoke until the finally block of the task closes the
                    // window.
                    w.ShowDialog();
                });

                return true;
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Error("OnPlainTextFileCreating", e);
                return false;
            }
        }

        public void OnRecycleBinNotSupportOneDriveOnDemandFiles(string virtualPath)
        {
            throw new NotSupportedException();
        }

        public void OnTrackEncryptedFileSizeSanity(int filenameHash, bool hasBrokenFileSize)
        {
            throw new NotSupportedException();
        }

        public void OnVolumeMounted()
        {
            // When BelowEight is true the drive letter is added as an Explorer favorite; otherwise
            // a navigation pane icon is shown with the drive letter and label. Icon overlays are
            // initialised in both cases.
            if (EnvironmentUtils.BelowEight)
            {
                FavoriteUtils.AddWindowsExplorerFavorite(ServicesHolder.DesktopServices.Core.CoreSetting.VolumeSettings.DriveLetter);
            }
            else
            {
                RegistryUtils.ShowNavigationPaneIcon(ServicesHolder.DesktopServices.Core.CoreSetting.VolumeSettings.DriveLetter, ServicesHolder.DesktopServices.Core.CoreSetting.VolumeSettings.Label);
            }
            IconOverlayManager.Current.Init(ServicesHolder.DesktopServices.Core.CoreSetting);
        }

        public void OnVolumeUnmounted()
        {
            // Undoes the mount steps, overlays first, then removes both Explorer entries since
            // either one may have been added.
            IconOverlayManager.Current.UnInit();
            RegistryUtils.HideNavigationPaneIcon();
            FavoriteUtils.RemoveWindowsExplorerFavorite();
            LogOutHelper.ClientLog.Info("卸载磁盘图标");
        }

        public void RecordLogToServer(Parameters info)
        {
            ServicesHolder.RESTService.AddServerLog(info);
        }


        public void OpenTrashFolder()
        {
            if (!Directory.Exists(trashFolderPath))
            {
                Directory.CreateDirectory(trashFolderPath);
            }
            // FindWindow with a null class matches a top-level window titled with the folder name;
            // if one exists it is brought forward instead of starting another Explorer window.
            IntPtr window = NativeMethods.FindWindow(null, trashFolderName);
            if (window != IntPtr.Zero)
            {
                NativeMethods.ShowWindow(window, 4);
                NativeMethods.SetFocus(window);
                NativeMethods.SetForegroundWindow(window);
            }
            else
            {
                Process.Start("explorer.exe", "/e," + trashFolderPath);
            }
        }
    }
}
