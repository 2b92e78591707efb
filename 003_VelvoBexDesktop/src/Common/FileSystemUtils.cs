using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using VelvoBex.Desktop.FileSystem;
using VelvoBex.Desktop.IO;
using VelvoBex.Desktop.Locations;

namespace VelvoBex.Desktop.Common
{
    public static class FileSystemUtils
    {
        public static CBNotifyFileAction ToCBNotifyFileAction(FileSystemItemChangedType type)
        {
            switch (type)
            {
                case FileSystemItemChangedType.Created:
                    return CBNotifyFileAction.CBFS_NOTIFY_FLAG_ADDED;
                case FileSystemItemChangedType.Deleted:
                    return CBNotifyFileAction.CBFS_NOTIFY_FLAG_REMOVED;
                default:
                    return CBNotifyFileAction.CBFS_NOTIFY_FLAG_MODIFIED;
            }
        }

        /// <summary>
        /// A location that is added or enabled appears in the drive's root; removed or disabled,
        /// it goes.
        /// </summary>
        public static CBNotifyFileAction ToCBNotifyFileAction(LocationChangedVerb verb)
        {
            return verb == LocationChangedVerb.Added || verb == LocationChangedVerb.Enabled
                ? CBNotifyFileAction.CBFS_NOTIFY_FLAG_ADDED
                : CBNotifyFileAction.CBFS_NOTIFY_FLAG_REMOVED;
        }

        /// <summary>
        /// Copies at most what the source holds after srcOffset, nothing from past its end, and
        /// returns the count copied.
        /// </summary>
        public static int CopyByteArrayTo(byte[] src, int srcOffset, long count, IntPtr dest, int destOffset)
        {
            var length = (int)Math.Min(count, Math.Max(0, src.Length - srcOffset));
            if (length > 0)
                Marshal.Copy(src, srcOffset, dest + destOffset, length);
            return length;
        }

        public static bool IsReparsePoint(FileAttributes attributes)
        {
            return (attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }

        /// <summary>
        /// Opening a cloud placeholder can wait for the provider to fetch it, so it runs as a task.
        /// </summary>
        public static FileStream OpenOrCreateReparsePointTask(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return Task.Run(() => OpenOrCreateFileStream(path, mode, access, share)).GetAwaiter().GetResult();
        }

        public static FileStream OpenOrCreateFileStream(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(path, mode, access, share);
        }
    }
}
