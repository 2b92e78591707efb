/*
 * Small helpers for names and rights: spotting a desktop.ini by its last path component in any
 * case, and reducing NTFS rights to the FileAccess mode that a stream can be opened with.
 */
using System;
using System.IO;
using System.Security.AccessControl;

namespace VelvoBex.Desktop.Common
{
    public static class IOUtils
    {
        public static bool IsDesktopIniFilename(string name)
        {
            return string.Equals(Path.GetFileName(name), "desktop.ini", StringComparison.OrdinalIgnoreCase);
        }

        public static FileAccess ConvertFileAccessFromRight(FileSystemRights rights)
        {
            const FileSystemRights write = FileSystemRights.WriteData | FileSystemRights.AppendData;
            var canRead = (rights & FileSystemRights.ReadData) != 0;
            var canWrite = (rights & write) != 0;
            // Read is the fallback, so rights with neither ReadData nor a write bit, such as
            // Delete alone, still give FileAccess.Read, and WriteData alone gives Write.
            return canRead && canWrite ? FileAccess.ReadWrite : canWrite ? FileAccess.Write : FileAccess.Read;
        }
    }
}
