/*
 * Assembles a signed-in desktop session for drive tests and gives them handles on its parts. The
 * constructor sets things up in order: it queries the dongle's mode, puts settings for "alice" in
 * a fresh temporary folder, builds the core with fixed volume settings, wraps it in a DesktopApp
 * and registers the one "Docs" location, and optionally mounts. Driver calls the Cbfs event
 * handlers directly, the way the file-system driver would, so tests run file operations without a
 * real mount. RecordingDelegate turns each app callback into a string, which tests look up with
 * Has. Dispose unmounts, resets the core settings and disposes the key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using callback.CBFSConnect;
using VelvoBex.Core;
using VelvoBex.Core.Encryption;
using VelvoBex.Core.Enitity;
using VelvoBex.Core.Setting;
using VelvoBex.Desktop;
using VelvoBex.Desktop.FileSystem.Delegate;
using VelvoBex.Desktop.Locations;
using Xunit;

namespace VelvoBex.Tests.Desktop
{
    /// <summary>
    /// A signed-in session's desktop part as the program joins it: the key plugged in, settings in
    /// a temporary folder and one temporary folder, "Docs", as the only location.
    /// </summary>
    public sealed class DriveFixture : IDisposable
    {
        /// <summary>
        /// Created along with the fixture and disposed last in Dispose; KeyFile exposes its file so
        /// tests can rewrite it.
        /// </summary>
        private readonly TestKey key = new TestKey();

        public DriveFixture(bool mount = true)
        {
            DongleService.Current.GetEncMode();
            // Each fixture gets its own settings folder, so settings never carry over between
            // tests.
            SettingsStorage.Init(TempDir.Create(), "alice");
            Core = new EvvoLinCore(new CoreSetting
            {
                VolumeSettings = new VolumeSettings
                {
                    DriveLetter = "M:",
                    Label = "VelvoBex",
                    IsEncFileName = true,
                    LongPathsEnabled = true,
                    DeniedProcessList = new List<string>(),
                    DeniedFileExtensionList = new List<string> { "exe" }
                }
            }, null);
            // Delegate is an auto-property initializer, which runs before this constructor body,
            // so DesktopApp gets the recording delegate and not null.
            App = new DesktopApp(Core, Delegate);
            LocationPath = Path.Combine(TempDir.Create(), "Docs");
            Directory.CreateDirectory(LocationPath);
            // The physical folder's last segment, "Docs", is what tests address as the virtual
            // folder \Docs.
            DesktopLocationManager.Instance.AddCustomDesktopLocation(LocationPath, true);
            if (mount)
            {
                App.MountVolume();
                // Mounting adds a storage to Cbfs.Storages, and the driver wraps the most recently
                // added one. When mount is false, Driver stays null.
                Driver = new Driver(Cbfs.Storages.Last());
            }
        }

        public EvvoLinCore Core { get; }
        public DesktopApp App { get; }
        public RecordingDelegate Delegate { get; } = new RecordingDelegate();
        public string LocationPath { get; }
        public string KeyFile => key.FilePath;
        public Driver Driver { get; }
        public VolumeSettings Settings => Core.CoreSetting.VolumeSettings;

        public void Dispose()
        {
            App.UnMountVolume();
            Core.CoreSetting.Reset();
            key.Dispose();
        }
    }

    /// <summary>
    /// Raises the stand-in driver's events as the driver would, with '\' paths and unmanaged
    /// buffers.
    /// </summary>
    public sealed class Driver
    {
        private const int FileAttributeDirectory = 0x10;
        private readonly Cbfs cbfs;

        public Driver(Cbfs cbfs)
        {
            this.cbfs = cbfs;
        }

        /// <summary>
        /// Does not check the result code, so callers can assert refusals themselves. The 0x10
        /// attribute makes the new item a directory.
        /// </summary>
        public CbfsCreateFileEventArgs Create(string path, bool directory = false)
        {
            var args = new CbfsCreateFileEventArgs { FileName = path, Attributes = directory ? FileAttributeDirectory : 0x80, DesiredAccess = 0x12019F, ShareMode = 7 };
            cbfs.OnCreateFile(cbfs, args);
            return args;
        }

        public CbfsOpenFileEventArgs Open(string path)
        {
            var args = new CbfsOpenFileEventArgs { FileName = path, Attributes = 0x80, DesiredAccess = 0x12019F, ShareMode = 7 };
            cbfs.OnOpenFile(cbfs, args);
            // Unlike Create, Open asserts success, because every caller expects the file to exist.
            Assert.Equal(0, args.ResultCode);
            return args;
        }

        /// <summary>
        /// Raises cleanup before close, the order the driver uses. Only the close result is
        /// checked.
        /// </summary>
        public void Close(string path, IntPtr context)
        {
            cbfs.OnCleanupFile(cbfs, new CbfsCleanupFileEventArgs { FileName = path });
            var args = new CbfsCloseFileEventArgs { FileName = path, FileContext = context };
            cbfs.OnCloseFile(cbfs, args);
            Assert.Equal(0, args.ResultCode);
        }

        /// <summary>
        /// The data goes through unmanaged memory, as the real driver passes it. The finally block
        /// frees the buffer even when an assertion throws.
        /// </summary>
        public void Write(string path, IntPtr context, long position, byte[] data)
        {
            var buffer = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, buffer, data.Length);
                var args = new CbfsWriteFileEventArgs { FileName = path, FileContext = context, Position = position, BytesToWrite = data.Length, Buffer = buffer };
                cbfs.OnWriteFile(cbfs, args);
                Assert.Equal(0, args.ResultCode);
                Assert.Equal(data.Length, args.BytesWritten);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// The buffer holds count bytes, but only BytesRead are copied out. A read at or past end
        /// of file therefore returns an empty array, and a short file returns fewer bytes than
        /// asked for. resultCode lets a test expect a failure code in place of 0.
        /// </summary>
        public byte[] Read(string path, IntPtr context, long position, int count, int resultCode = 0)
        {
            var buffer = Marshal.AllocHGlobal(count);
            try
            {
                var args = new CbfsReadFileEventArgs { FileName = path, FileContext = context, Position = position, BytesToRead = count, Buffer = buffer };
                cbfs.OnReadFile(cbfs, args);
                Assert.Equal(resultCode, args.ResultCode);
                var data = new byte[args.BytesRead];
                Marshal.Copy(buffer, data, 0, data.Length);
                return data;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public CbfsGetFileInfoEventArgs GetInfo(string path)
        {
            var args = new CbfsGetFileInfoEventArgs { FileName = path };
            cbfs.OnGetFileInfo(cbfs, args);
            return args;
        }

        /// <summary>
        /// The same args object is passed to every call, so the EnumerationContext set by the
        /// handler carries from one call to the next. The loop ends when FileFound is false, and
        /// that context is then handed to the close event.
        /// </summary>
        public List<string> List(string directory)
        {
            var names = new List<string>();
            var args = new CbfsEnumerateDirectoryEventArgs { DirectoryName = directory };
            while (true)
            {
                cbfs.OnEnumerateDirectory(cbfs, args);
                Assert.Equal(0, args.ResultCode);
                if (!args.FileFound) break;
                names.Add(args.FileName);
            }
            cbfs.OnCloseDirectoryEnumeration(cbfs, new CbfsCloseDirectoryEnumerationEventArgs { DirectoryName = directory, EnumerationContext = args.EnumerationContext });
            return names;
        }

        public int Rename(string path, string newPath)
        {
            var args = new CbfsRenameOrMoveFileEventArgs { FileName = path, NewFileName = newPath };
            cbfs.OnRenameOrMoveFile(cbfs, args);
            return args.ResultCode;
        }

        /// <summary>
        /// Deletion is asked about first, as the driver does. When it is refused, -1 is returned
        /// without raising the delete event; -1 is this helper's own marker, not a driver code.
        /// </summary>
        public int Delete(string path)
        {
            var can = new CbfsCanFileBeDeletedEventArgs { FileName = path };
            cbfs.OnCanFileBeDeleted(cbfs, can);
            if (!can.CanBeDeleted) return -1;
            var args = new CbfsDeleteFileEventArgs { FileName = path };
            cbfs.OnDeleteFile(cbfs, args);
            return args.ResultCode;
        }
    }

    /// <summary>
    /// Turns each app callback into a "Name argument" string. Both adding and looking up lock
    /// Calls, so recording and checking can run on different threads.
    /// </summary>
    public sealed class RecordingDelegate : IDesktopAppDelegate
    {
        public List<string> Calls { get; } = new List<string>();

        private void Record(string call)
        {
            lock (Calls) Calls.Add(call);
        }

        public bool Has(string call)
        {
            lock (Calls) return Calls.Contains(call);
        }

        /// <summary>
        /// Exceptions are neither recorded nor rethrown, so tests cannot assert on them.
        /// </summary>
        public void OnFileSystemException(Exception exception, DebugLevel level) { }
        public void RecordLogToServer(Parameters info) => Record("RecordLogToServer " + info.A);
        /// <summary>
        /// Records only the file name, not the full physical path, and always answers false.
        /// </summary>
        public bool OnPlainTextFileCreating(string physicalPath, string folder)
        {
            Record("OnPlainTextFileCreating " + Path.GetFileName(physicalPath));
            return false;
        }
        public bool FailOnMount { get; set; }
        public void OnVolumeMounted()
        {
            Record("OnVolumeMounted");
            // The call is recorded before the throw, so a failed mount still shows up in Calls.
            // The test that sets FailOnMount expects MountVolume to pass the IOException on.
            if (FailOnMount) throw new IOException("mount refused");
        }
        public void OnVolumeUnmounted() => Record("OnVolumeUnmounted");
        public void OnItemFailedToCreateInRoot(string virtualPath, string processName, bool isDirectory) => Record("OnItemFailedToCreateInRoot " + virtualPath);
        public void OnFileExtensionNotAllowed(string virtualPath) => Record("OnFileExtensionNotAllowed " + virtualPath);
        public void OnDeniedFileExtension(string filename) => Record("OnDeniedFileExtension " + filename);
        public void OnDeletingLocationIsRestricted(string virtualPath) => Record("OnDeletingLocationIsRestricted " + virtualPath);
        public void OnDongleEncModeException(string filename, string fileEncMode, string dongleEncMode) => Record("OnDongleEncModeException " + filename);
        public void OnDongleUSBEncryptionException() => Record("OnDongleUSBEncryptionException");
        /// <summary>
        /// These two record only the callback name, without arguments.
        /// </summary>
        public void OnDriveOutOfSpace(string virtualPath, string driveName, long requiredBytes, long availableBytes, long totalBytes) => Record("OnDriveOutOfSpace");
        public void OnPathTooLong(string physicalPath) => Record("OnPathTooLong");
        public void OnNameConflict(string currentVirtualPath, string currentPhysicalPath, bool isDirectory) => Record("OnNameConflict " + currentVirtualPath);
    }
}
