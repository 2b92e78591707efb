/*
 * Represents a directory as a SecItem. The constructor creates the directory in the Create modes.
 * RenameOrMove moves it over any existing target or sends it to the recycle bin. SetFileAttributes
 * applies attributes and UTC timestamps. Attributes at creation and all timestamps are written
 * only when Rights include WriteAttributes.
 */
#region usings

using System;
using System.IO;
using System.Security.AccessControl;
using Alphaleonis.Win32.Filesystem;
using VelvoBex.Core;
using VelvoBex.Core.Utils;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;

#endregion

namespace VelvoBex.Desktop.IO
{
    public sealed class SecDirectory : SecItem
    {
        public override bool IsEncrypted => false;

        public FileSystemRights Rights { get; set; }


        public SecDirectory(string path, FileMode mode, FileSystemRights rights, FileShare shareMode,
            FileAttributes attributes, EvvoLinCore core)
            : base(path, mode, core)
        {
            Rights = rights;

            if (Mode == FileMode.Create || Mode == FileMode.CreateNew)
            {
                Directory.CreateDirectory(FullPath);

                if ((Rights & FileSystemRights.WriteAttributes) == FileSystemRights.WriteAttributes)
                {
                    File.SetAttributes(FullPath, attributes);
                }
            }
        }

        public override string GetVirtualFilename()
        {
            return Filename;
        }

        public override void RenameOrMove(string newPath)
        {
            // The case-insensitive comparison keeps a case-only rename from deleting the directory
            // itself as the existing target. Otherwise whatever sits at newPath, a directory tree
            // or a file, is removed first.
            if (FullPath.ToLower() != newPath.ToLower())
            {
                if (Directory.Exists(newPath))
                {
                    Directory.Delete(newPath, true);
                }
                else if (File.Exists(newPath))
                {
                    File.Delete(newPath);
                }
            }

            // A destination containing $RECYCLE.BIN means delete to the recycle bin instead of
            // moving; FullPath still becomes newPath afterwards.
            if (newPath.Contains("$RECYCLE.BIN"))
            {
                FileIOHelper.DeleteFileToRecyclebin(FullPath, false);
            }
            else
            {
                Directory.Move(FullPath, newPath);
            }

            FullPath = newPath;
        }

        public override void SetFileAttributes(DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime,
            FileAttributes attributes)
        {
            if (!Directory.Exists(FullPath)) return;

            // Zero means no attributes to apply; unlike the timestamps, attributes here are set
            // whatever Rights hold.
            if (attributes > 0)
            {
                File.SetAttributes(FullPath, attributes);
            }

            if ((Rights & FileSystemRights.WriteAttributes) == FileSystemRights.WriteAttributes)
            {
                // DateTime.MinValue means leave that timestamp unchanged; other values are written
                // as UTC.
                if (creationTime != DateTime.MinValue)
                {
                    Directory.SetCreationTimeUtc(FullPath, creationTime);
                }

                if (lastAccessTime != DateTime.MinValue)
                {
                    Directory.SetLastAccessTimeUtc(FullPath, lastAccessTime);
                }

                if (lastWriteTime != DateTime.MinValue)
                {
                    Directory.SetLastWriteTimeUtc(FullPath, lastWriteTime);
                }
            }
        }

        /// <summary>
        /// Nothing is opened by this class, so there is nothing to release.
        /// </summary>
        public override void Dispose()
        {
        }
    }
}
