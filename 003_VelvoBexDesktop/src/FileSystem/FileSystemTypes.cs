using System;

namespace VelvoBex.Desktop.FileSystem
{
    /// <summary>
    /// Directory access rights, as the Win32 FILE_* access masks.
    /// </summary>
    [Flags]
    public enum CBFileAccess
    {
        file_add_file = 0x0002,
        file_add_subdirectory = 0x0004,
        file_write_ea = 0x0010,
        file_write_attributes = 0x0100
    }

    /// <summary>
    /// The change that NotifyDirectoryChange reports, as the Win32 FILE_ACTION_* values.
    /// </summary>
    public enum CBNotifyFileAction
    {
        CBFS_NOTIFY_FLAG_ADDED = 1,
        CBFS_NOTIFY_FLAG_REMOVED = 2,
        CBFS_NOTIFY_FLAG_MODIFIED = 3
    }

    /// <summary>
    /// The driver callback that ran last.
    /// </summary>
    public enum Callback
    {
        Mount,
        Unmount,
        GetVolumeSize,
        GetVolumeLabel,
        SetVolumeLabel,
        GetVolumeId,
        OpenFile,
        CloseFile,
        CleanupFile,
        GetFileInfo,
        EnumerateDirectory,
        CloseDirectoryEnumeration,
        SetAllocationSize,
        SetEndOfFile,
        SetFileAttributes,
        CanFileBeDeleted,
        DeleteFile,
        RenameOrMoveFile,
        ReadFile,
        WriteFile,
        FlushFile,
        EnumerateNamedStreams,
        CloseNamedStreamsEnumeration,
        IsDirectoryEmpty,
        OnEjectStorage
    }

    public interface ICallbackFileSystem
    {
        void SetNamedStreamSupport(bool value);

        bool NotifyDirectoryChange(string fileName, CBNotifyFileAction action, bool wait);

        void CloseHandles(string path);
    }
}
