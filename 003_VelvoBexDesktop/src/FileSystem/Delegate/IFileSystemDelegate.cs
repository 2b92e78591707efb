using System;
using VelvoBex.Core.Enitity;

namespace VelvoBex.Desktop.FileSystem.Delegate
{
    public enum DebugLevel
    {
        Default
    }

    /// <summary>
    /// What the drive reports to the program: failures, refusals and changes that the user should
    /// hear of.
    /// </summary>
    public interface IFileSystemDelegate
    {
        void OnFileSystemException(Exception exception, DebugLevel level);

        void RecordLogToServer(Parameters info);

        /// <summary>
        /// A plain file appeared in a watched location; true when the drive should show it.
        /// </summary>
        bool OnPlainTextFileCreating(string physicalPath, string folder);

        void OnVolumeMounted();

        void OnVolumeUnmounted();

        void OnItemFailedToCreateInRoot(string virtualPath, string processName, bool isDirectory);

        void OnFileExtensionNotAllowed(string virtualPath);

        void OnDeniedFileExtension(string filename);

        void OnDeletingLocationIsRestricted(string virtualPath);

        void OnDongleEncModeException(string filename, string fileEncMode, string dongleEncMode);

        void OnDongleUSBEncryptionException();

        void OnDriveOutOfSpace(string virtualPath, string driveName, long requiredBytes, long availableBytes, long totalBytes);

        void OnPathTooLong(string physicalPath);

        void OnNameConflict(string currentVirtualPath, string currentPhysicalPath, bool isDirectory);
    }
}
