/*
 * Wraps an AlphaFS FileSystemEntryInfo together with a separately held name and attribute set, so
 * callers can change what they report without touching the wrapped entry.
 * FileSystemItemChangedEventArgs is an immutable record of one change at a physical path.
 */
using System;
using System.IO;
using Alphaleonis.Win32.Filesystem;

namespace VelvoBex.Desktop.IO
{
    /// <summary>
    /// 集成二个文件系统的属性
    /// </summary>
    public class FileSystemEntryInfoEx
    {
        public FileSystemEntryInfo Info { get; private set; }

        /// <summary>
        /// 文件所在目的当前的负载文件名（可能是解密的），也能是加密的
        /// </summary>
        public string CurrentFileName { get; set; }
        /// <summary>
        /// 因为会劫持透明层的HIDDEN属性，导致其他程序会访问不了，所以持有一份原始的属性
        /// </summary>
        public FileAttributes Attributes { get; set; }
        public string AlternateFileName { get; internal set; }
        public DateTime Created { get; internal set; }
        public long FileSize { get; internal set; }
        public ReparsePointTag ReparsePointTag { get; internal set; }
        public DateTime LastAccessed { get; internal set; }
        public DateTime LastModified { get; internal set; }

        /// <summary>
        /// For a reparse point entry, the ReparsePoint bit is cleared from the copied attributes. A
        /// null info leaves CurrentFileName null and sets the attributes to Hidden. The
        /// internal-set properties, such as FileSize and the timestamps, are not filled here.
        /// </summary>
        public FileSystemEntryInfoEx(FileSystemEntryInfo info)
        {
            this.Info = info;
            CurrentFileName = info?.FileName;
            if (info != null)
            {
                Attributes = info.IsReparsePoint ? info.Attributes & ~FileAttributes.ReparsePoint : info.Attributes;
            }
            else
            {
                Attributes = FileAttributes.Hidden;
            }
           
        }

        /// <summary>
        /// Leaves every property at its default, including a null Info, for callers that fill the
        /// properties themselves.
        /// </summary>
        public FileSystemEntryInfoEx()
        {
            
        }
    }

    public class FileSystemItemChangedEventArgs
    {
        public readonly string PhysicalPath;
        public readonly DateTime TimeStamp;
        public readonly FileSystemItemChangedType Type;
        public readonly bool IsDirectory;
        public readonly bool IsReName;
        /// <summary>
        /// isReName defaults to false, so only callers that report a rename need to pass it.
        /// </summary>
        public FileSystemItemChangedEventArgs(string physicalPath, FileSystemItemChangedType type, DateTime timeStamp, bool isDirectory, bool isReName = false)
        {
            this.PhysicalPath = physicalPath;
            this.Type = type;
            this.TimeStamp = timeStamp;
            this.IsDirectory = isDirectory;
            this.IsReName = isReName;
        }
    }
}
