/*
 * Base for the on-disk file and directory items of the virtual drive, holding the physical path,
 * the open mode, the header and the core settings. Setting FullPath also refreshes DirPath and the
 * file name, so SecFile can rebind an item in Crypt and RenameOrMove just by assigning it. The
 * static Get factories choose between SecDirectory and SecFile by what already exists at the path.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using VelvoBex.Core;
using VelvoBex.Core.Encryption.Header;
using Alphaleonis.Win32.Filesystem;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace VelvoBex.Desktop.IO
{
    /// <summary>
    /// 实际的硬盘上的文件与Windows的origin一致，但是会做一些简易的加解密工作
    /// </summary>
    public abstract class SecItem : IDisposable
    {
        protected readonly EvvoLinCore Core;
        protected string DirPath;
        protected string VirtualFilename;
        protected string _fullPath;
        protected string _filename;
        /// <summary>
        /// Cache behind IsEncrypted in derived classes. Null means the value is not yet computed,
        /// and setting it back to null forces a fresh evaluation.
        /// </summary>
        protected bool? _encrypted;
        /// <summary>
        /// 是否已加密
        /// </summary>
        public abstract bool IsEncrypted { get; }

        /// <summary>
        /// Stays null for a SecFile opened as plain, because the SecFile constructor creates or
        /// reads a header only for encrypted files.
        /// </summary>
        public Header Header { get; set; }
        public FileMode Mode { get; set; }

        /// <summary>
        /// 物理路径
        /// </summary>
        public string FullPath
        {
            get { return _fullPath; }
            // Every assignment recomputes DirPath and _filename from the new value, so the three
            // fields stay consistent.
            set
            {
                _fullPath = value;
                DirPath = Path.GetDirectoryName(_fullPath);
                _filename = Path.GetFileName(_fullPath);
            }
        }

        public string Filename => _filename;

        public SecItem(string path, FileMode mode, EvvoLinCore core)
        {
            FullPath = path;
            _filename = Path.GetFileName(path); 
            Mode = mode;
            this.Core = core;
        }

        public abstract string GetVirtualFilename();
        /// <summary>
        /// 物理路径
        /// </summary>
        public virtual string GetPhysicalFilename(string filename, bool forceEncryption = false)
        {
            return filename;
        }

        public abstract void RenameOrMove(string newPath);

        public abstract void SetFileAttributes(DateTime creationTime, DateTime lastAccessTime,
            DateTime lastWriteTime, FileAttributes attributes);

        public abstract void Dispose();

        /// <summary>
        /// Opens an existing path for writing, with read, write and delete sharing and Normal
        /// attributes. For files, SecFile adds read and write data rights to any request.
        /// </summary>
        public static SecItem GetWrite(string path, EvvoLinCore core)
        {
            return Get(path, FileMode.Open,
                FileSystemRights.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                FileAttributes.Normal, core);
        }

        public static SecItem GetRead(string path, EvvoLinCore core)
        {
            return Get(path, FileMode.Open,
                FileSystemRights.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                FileAttributes.Normal, core);
        }

        /// <summary>
        /// Only existing paths are accepted, and directories are checked first. A directory becomes
        /// a SecDirectory, always opened with FileMode.Open. A file becomes a SecFile with the
        /// given mode. A missing path throws FileNotFoundException, even when mode would create the
        /// file.
        /// </summary>
        public static SecItem Get(string path, FileMode mode, FileSystemRights rights,
            FileShare share, FileAttributes attributes, EvvoLinCore core)
        {
            if (Directory.Exists(path))
                return new SecDirectory(path, FileMode.Open, rights, share, attributes, core);

            if (File.Exists(path))
                return new SecFile(path, mode, rights, share, attributes, core);

            throw new FileNotFoundException();
        }
    }
}
