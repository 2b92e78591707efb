// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem), which calls kernel32 and so works only on
// Windows. It holds only the members that this project calls and hands each on to System.IO.
// Linux has no alternate data streams: a named stream "file:stream" is kept as a file of that
// name beside its host, and listed from there.
using System;
using System.Collections.Generic;
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    public static class Path
    {
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;

        public static string Combine(params string[] paths) => System.IO.Path.Combine(paths);

        public static string GetFileName(string path) => System.IO.Path.GetFileName(path);

        public static string GetDirectoryName(string path) => System.IO.Path.GetDirectoryName(path);
    }

    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);

        public static void Delete(string path) => System.IO.File.Delete(path);

        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) => System.IO.File.Open(path, mode, access, share);

        public static void SetAttributes(string path, FileAttributes attributes) => System.IO.File.SetAttributes(path, attributes);

        public static void SetCreationTimeUtc(string path, DateTime time) => System.IO.File.SetCreationTimeUtc(path, time);

        public static void SetLastAccessTimeUtc(string path, DateTime time) => System.IO.File.SetLastAccessTimeUtc(path, time);

        public static void SetLastWriteTimeUtc(string path, DateTime time) => System.IO.File.SetLastWriteTimeUtc(path, time);

        public static DateTime GetLastWriteTime(string path) => System.IO.File.GetLastWriteTime(path);

        /// <summary>
        /// Null when nothing is at the path.
        /// </summary>
        public static FileSystemEntryInfo GetFileSystemEntryInfo(string path)
        {
            FileSystemInfo info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new System.IO.FileInfo(path);
            return info.Exists ? new FileSystemEntryInfo(info) : null;
        }

        public static IEnumerable<AlternateDataStreamInfo> EnumerateAlternateDataStreams(string path)
        {
            var prefix = System.IO.Path.GetFileName(path) + ":";
            foreach (var stream in new DirectoryInfo(System.IO.Path.GetDirectoryName(path)).EnumerateFiles())
            {
                if (stream.Name.StartsWith(prefix, StringComparison.Ordinal))
                    yield return new AlternateDataStreamInfo(stream.Length, stream.Name.Substring(prefix.Length));
            }
        }
    }

    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);

        public static void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

        public static void Delete(string path, bool recursive) => System.IO.Directory.Delete(path, recursive);

        public static void Move(string source, string destination) => System.IO.Directory.Move(source, destination);

        public static void SetCreationTimeUtc(string path, DateTime time) => System.IO.Directory.SetCreationTimeUtc(path, time);

        public static void SetLastAccessTimeUtc(string path, DateTime time) => System.IO.Directory.SetLastAccessTimeUtc(path, time);

        public static void SetLastWriteTimeUtc(string path, DateTime time) => System.IO.Directory.SetLastWriteTimeUtc(path, time);
    }

    public class FileInfo
    {
        private readonly System.IO.FileInfo info;

        public FileInfo(string path)
        {
            info = new System.IO.FileInfo(path);
        }

        public bool Exists => info.Exists;

        public void Delete() => info.Delete();

        public void MoveTo(string destination) => info.MoveTo(destination);
    }

    public class FileSystemEntryInfo
    {
        internal FileSystemEntryInfo(FileSystemInfo info)
        {
            FileName = info.Name;
            Attributes = info.Attributes;
            CreationTimeUtc = info.CreationTimeUtc;
            LastAccessTimeUtc = info.LastAccessTimeUtc;
            LastWriteTimeUtc = info.LastWriteTimeUtc;
        }

        public string FileName { get; }
        public FileAttributes Attributes { get; }
        public bool IsDirectory => (Attributes & FileAttributes.Directory) != 0;
        public bool IsReparsePoint => (Attributes & FileAttributes.ReparsePoint) != 0;
        /// <summary>
        /// Always None in this stub, even when IsReparsePoint is true; AlphaFS reports the entry's
        /// actual reparse tag, such as a mount point or symbolic link.
        /// </summary>
        public ReparsePointTag ReparsePointTag => ReparsePointTag.None;
        public DateTime CreationTimeUtc { get; }
        public DateTime LastAccessTimeUtc { get; }
        public DateTime LastWriteTimeUtc { get; }
    }

    public enum ReparsePointTag
    {
        /// <summary>
        /// Only None exists in this stub, whereas the AlphaFS enum has members for the Windows
        /// reparse tags.
        /// </summary>
        None = 0
    }

    public class AlternateDataStreamInfo
    {
        internal AlternateDataStreamInfo(long size, string streamName)
        {
            Size = size;
            StreamName = streamName;
        }

        public long Size { get; }
        public string StreamName { get; }
    }
}
