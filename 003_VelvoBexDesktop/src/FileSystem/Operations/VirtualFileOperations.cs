/*
 * Adds a generated desktop.ini one level below the root, taking its bytes from the provider of the
 * desktop location that matches the path, and passes other calls on to FileOperations. Create and
 * open of that file do no work beyond refusing delete access, and close and cleanup skip it, so it
 * never gets a file context from these methods. Reads copy from the generated bytes. File info and
 * directory listings report size, attributes and dates that CreateDesktopIniInfo builds from the
 * same bytes.
 */
using Alphaleonis.Win32.Filesystem;
using callback.CBFSConnect;
using VelvoBex.Core;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.Common;
using VelvoBex.Desktop.FileSystem.Context;
using VelvoBex.Desktop.FileSystem.Delegate;
using VelvoBex.Desktop.IO;
using VelvoBex.Desktop.Locations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using IN_FileMode = System.IO.FileMode;
using IN_FileAccess = System.IO.FileAccess;
using IN_FileShare = System.IO.FileShare;

namespace VelvoBex.Desktop.FileSystem.Operations
{
    public class VirtualFileOperations : FileOperations
    {
        public VirtualFileOperations(Volume volume, EvvoLinCore core, IFileSystemDelegate systemDelegate) : base(volume, core, systemDelegate)
        { }

        #region file operation

        public override void DoCreateFile(Cbfs sender, string fileName, FileSystemRights desiredAccess, FileAttributes attributes,
            FileShare shareMode, CbfsCreateFileEventArgs args)
        {
            // With isContainRoot false, only a path shaped like "\dir\desktop.ini" with generated
            // content takes this branch.
            if (GetOneOrTwoLevelDesktopIniContent(fileName, false) != null)
            {
                // Asking for delete access on the generated file fails; any other access returns
                // without calling the base, so no context is set.
                if ((desiredAccess & FileSystemRights.Delete) == FileSystemRights.Delete)
                    throw new UnauthorizedAccessException();
                return;

            }

            base.DoCreateFile(sender, fileName, desiredAccess, attributes, shareMode, args);
        }

        public override void DoOpenFile(Cbfs sender, string fileName, FileSystemRights desiredAccess, FileAttributes attributes,
            FileShare shareMode, CbfsOpenFileEventArgs args)
        {
            if (GetOneOrTwoLevelDesktopIniContent(fileName, false) != null)
            {
                if ((desiredAccess & FileSystemRights.Delete) == FileSystemRights.Delete)
                    throw new UnauthorizedAccessException();
                // Virtual desktop.ini should'nt be opened
                return;
            }


            base.DoOpenFile(sender, fileName, desiredAccess, attributes, shareMode, args);
        }

        #endregion

        #region FileStream operation

        public override void DoCloseFile(Cbfs sender, CbfsCloseFileEventArgs args)
        {
            // Skipped for the generated file, because DoOpenFile gave it no context to close.
            if (GetOneOrTwoLevelDesktopIniContent(args.FileName, false) == null)
                base.DoCloseFile(sender, args);
        }

        public override void DoCleanupFile(Cbfs sender, CbfsCleanupFileEventArgs args)
        {
            // Also skipped when args is null, besides the generated file.
            if (args != null && GetOneOrTwoLevelDesktopIniContent(args.FileName, false) == null)
                base.DoCleanupFile(sender, args);
        }

        #endregion

        #region Read/Write/NameStream Operations

        public override void DoReadFile(Cbfs sender, CbfsReadFileEventArgs args)
        {
            byte[] virtualContent = GetOneOrTwoLevelDesktopIniContent(args.FileName, false);
            if (virtualContent != null)
            {
                // Serves bytes from the generated content starting at Position. BytesRead reports
                // what was copied, which is less than asked for, or 0, at the end of the content.
                args.BytesRead = FileSystemUtils.CopyByteArrayTo(virtualContent, (int)args.Position, args.BytesToRead, args.Buffer, 0);
                return;
            }
            base.DoReadFile(sender, args);
        }


        #endregion

        #region GetStat And Setstat Operations

        public override void DoGetFileInfo(Cbfs sender, CbfsGetFileInfoEventArgs args,
            ref bool? isEncrypted, ref OnDemandState? onDemandState)
        {
            // Size, attributes and dates come from CreateDesktopIniInfo, so they match what
            // DoReadFile serves.
            var info = CreateDesktopIniInfo(args.FileName, false);
            if (info != null)
            {
                args.FileExists = true;
                args.FileId = 0;
                args.HardLinkCount = 1;
                args.Attributes = (uint)info.Attributes;
                args.CreationTime = info.Created;
                args.LastAccessTime = info.LastAccessed;
                args.LastWriteTime = info.LastModified;
                args.AllocationSize = info.FileSize;
                args.Size = args.AllocationSize;
                args.RealFileName = info.CurrentFileName;
                return;
            }
            base.DoGetFileInfo(sender, args, ref isEncrypted, ref onDemandState);
        }

        #endregion

        #region Enum operation

        public override void DoEnumerateDirectory(Cbfs sender, CbfsEnumerateDirectoryEventArgs args, ref bool? isEncrypted, ref OnDemandState? onDemandState)
        {
            // The base fills in the next real entry first; when none is found, this step ends
            // here.
            base.DoEnumerateDirectory(sender, args, ref isEncrypted, ref onDemandState);

            if (!args.FileFound)
            {
                return;
            }

            // When a real desktop.ini is listed and the directory has generated content, the
            // entry's details are replaced with the generated ones.
            if (IOUtils.IsDesktopIniFilename(args.FileName))
            {
                // Passes the directory name with isContainRoot true, so a one-part path such as
                // "\Docs" matches.
                var desktopIniInfo = CreateDesktopIniInfo(args.DirectoryName, true);
                if (desktopIniInfo != null)
                {
                    args.FileId = 0;
                    args.Attributes = (long)desktopIniInfo.Attributes;
                    args.CreationTime = desktopIniInfo.Created;
                    args.LastAccessTime = desktopIniInfo.LastAccessed;
                    args.LastWriteTime = desktopIniInfo.LastModified;
                    args.AllocationSize = desktopIniInfo.FileSize;
                    args.Size = args.AllocationSize;


                    var context = (DirectoryEnumerationContext)CbfsContext.GetContextFromIntPtr(args.EnumerationContext);
                    // Replaces the context's VirtualEnumerator with one over an empty list.
                    context.VirtualEnumerator = new List<FileSystemEntryInfoEx>().GetEnumerator();
                    return;
                }
            }
        }

        #endregion

        #region Tool

        private FileSystemEntryInfoEx CreateDesktopIniInfo(string filename, bool isContainRoot)
        {
            FileSystemEntryInfoEx info = null;
            var content = GetOneOrTwoLevelDesktopIniContent(filename, isContainRoot);
            if (content != null)
            {
                // Dates are today at midnight and the size is the content length, so file info and
                // listings agree with what DoReadFile serves.
                info = new FileSystemEntryInfoEx()
                {
                    AlternateFileName = "desktop.ini",
                    Attributes = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System,
                    Created = DateTime.Today,
                    CurrentFileName = "desktop.ini",
                    FileSize = content.Length,
                    ReparsePointTag = ReparsePointTag.None,
                    LastAccessed = DateTime.Today,
                    LastModified = DateTime.Today
                };
            }
            return info;
        }

        private byte[] GetOneOrTwoLevelDesktopIniContent(string filename, bool isContainRoot)
        {
            byte[] content = null;
            // Splits on both slash kinds and drops empty parts, so "\Docs\desktop.ini" gives the
            // two parts "Docs" and "desktop.ini", and "\Docs" gives one.
            var pathparts = filename.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // Matches a two-part path ending in desktop.ini, or a single-part directory path when
            // isContainRoot is set; the root and any deeper path give null.
            if ((pathparts.Length == 1 && isContainRoot) || (pathparts.Length == 2 &&
                IOUtils.IsDesktopIniFilename(pathparts[1])))
            {
                // Null when no valid location or provider answers the path, which makes callers
                // treat the file as a real one.
                var location = DesktopLocationManager.Instance.GetValidDesktopLocationForVirtualPath(filename, false);
                if (location != null)
                    content = location.Provider?.GetVirtualDesktopIniContent();
            }
            return content;
        }

        #endregion
    }
}
