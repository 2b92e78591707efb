/*
 * Translates between the .NET side of the desktop file system and Win32 conventions.
 * ExceptionToErrorCode turns a caught exception into a Win32 error code, and IsWriteRightRequested
 * tests a CBFS access mask for write bits. The Utils class builds the mount point string and the
 * mount flag mask for a drive type. The error constants come in two sets: int codes in CBFSUtils,
 * and uint codes in Win32Error that fit the uint constructor of CBFSConnectCustomException.
 */
using System;
using System.ComponentModel;
using System.IO;
using VelvoBex.Core.Exceptions;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.IO;
using VelvoBex.Desktop.Locations;

namespace VelvoBex.Desktop.FileSystem
{
    public static class CBFSUtils
    {
        // Win32 error codes are documented in Platform SDK:
        // http://msdn.microsoft.com/library/en-us/debug/base/system_error_codes.asp

        public const int ERROR_INVALID_FUNCTION = 0x0001;    // invalid function
        public const int ERROR_FILE_NOT_FOUND = 0x0002;    // file not found
        public const int ERROR_PATH_NOT_FOUND = 0x0003;    // path not found
        public const int ERROR_ACCESS_DENIED = 0x0005;    // access denied
        public const int ERROR_INVALID_DRIVE = 0x000F;    // invalid drive
        public const int ERROR_HANDLE_EOF = 0x0026;    // end of file
        public const int ERROR_INSUFFICIENT_BUFFER = 0x007A;    // insufficient buffer
        public const int ERROR_OPERATION_ABORTED = 0x03E3;    // operation aborted
        public const int ERROR_INTERNAL_ERROR = 0x054F;    // internal error
        public const int ERROR_PRIVILEGE_NOT_HELD = 0x0522;    // privilege not held

        /// <summary>
        /// The checks run from the most specific type down. FileNotFoundException and
        /// DirectoryNotFoundException derive from IOException, so they are matched before the
        /// IOException branch. A Win32Exception passes its native code through unchanged, whether
        /// it is thrown directly or is the inner exception of an IOException. Anything else yields
        /// ERROR_INTERNAL_ERROR, including a null argument, for which every is test is false.
        /// </summary>
        public static int ExceptionToErrorCode(Exception ex)
        {
            if (ex is FileNotFoundException)
                return ERROR_FILE_NOT_FOUND;

            if (ex is DirectoryNotFoundException)
                return ERROR_PATH_NOT_FOUND;

            if (ex is DriveNotFoundException)
                return ERROR_INVALID_DRIVE;

            // TaskCanceledException derives from OperationCanceledException, so cancelled tasks
            // also map to ERROR_OPERATION_ABORTED.
            if (ex is OperationCanceledException)
                return ERROR_OPERATION_ABORTED;

            if (ex is UnauthorizedAccessException)
                return ERROR_ACCESS_DENIED;

            if (ex is Win32Exception)
                return ((Win32Exception)ex).NativeErrorCode;

            if (ex is IOException && ex.InnerException is Win32Exception)
                return ((Win32Exception)ex.InnerException).NativeErrorCode;

            return ERROR_INTERNAL_ERROR;
        }

        /// <summary>
        /// Returns true when any one of the four write-related bits is set in the mask, and false
        /// for a mask with none of them.
        /// </summary>
        public static bool IsWriteRightRequested(CBFileAccess access)
        {
            CBFileAccess writeRights = CBFileAccess.file_add_file | CBFileAccess.file_add_subdirectory | CBFileAccess.file_write_ea | CBFileAccess.file_write_attributes;
            return (access & writeRights) != 0;
        }

        /// <summary>
        /// 定义win32文件系统标准时间。
        /// </summary>
        public static readonly DateTime ZERO_FILETIME = new DateTime(1601, 01, 01, 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Defines Win32 file system error codes.
    /// </summary>
    public class Win32Error
    {
        public const uint ERROR_INVALID_FUNCTION = 0x1;
        public const uint ERROR_FILE_NOT_FOUND = 0x2;
        public const uint ERROR_ACCESS_DENIED = 0x5;
        public const uint ERROR_INVALID_DATA = 0xd;
        public const uint ERROR_WRITE_PROTECT = 0x13;
        public const uint ERROR_NOT_READY = 0x15;
        public const uint ERROR_SHARING_VIOLATION = 0x20;
        public const uint ERROR_HANDLE_EOF = 0x26;
        public const uint ERROR_HANDLE_DISK_FULL = 0x27;
        public const uint ERROR_NOT_SUPPORTED = 0x32;
        public const uint ERROR_UNEXP_NET_ERR = 0x3b;
        public const uint ERROR_CANNOT_MAKE = 0x52;
        public const uint ERROR_INVALID_PARAMETER = 0x57;
        public const uint ERROR_INVALID_NAME = 0x7b;
    }

    public static class Utils
    {
        public static string GetMountPoint(string driveLetter, CombinedDriveType driveType, string label)
        {
            if (driveType == CombinedDriveType.Network)
            {
                var hostName = Environment.MachineName;
                if (string.IsNullOrWhiteSpace(hostName))
                {
                    hostName = "localhost";
                }

                if (string.IsNullOrWhiteSpace(label))
                {
                    label = "EvvoLin";
                }

                return driveLetter + "//" + hostName + "//" + label;
            }
            else
            {
                return driveLetter;
            }
        }

        /// <summary>
        /// ORs the flag bits into the accumulated value and returns the result; uint is a value
        /// type, so callers must assign the return value back.
        /// </summary>
        static uint JoinMountFlag(this uint currentValue, Core.Volume.MountFlags mountFlags)
        {
            currentValue = currentValue | (uint)mountFlags;
            return currentValue;
        }

        /// <summary>
        /// Builds the mask step by step. A non-global mount gets the local symlink flag. A fixed
        /// drive adds the mount manager flag only when both the recycle bin and a global mount are
        /// requested. A network drive always adds the network flag. Example: Fixed with mountGlobal
        /// false and useRecycleBin true gives just the local flag, because the recycle bin
        /// condition also needs mountGlobal.
        /// </summary>
        public static uint CalcValidMountPointFlags(CombinedDriveType storageType, bool mountGlobal, bool useRecycleBin)
        {
            uint flags = 0x00;
            if (!mountGlobal)
            {
                flags = flags.JoinMountFlag(Core.Volume.MountFlags.CBFS_SYMLINK_LOCAL);
            }

            switch (storageType)
            {
                case CombinedDriveType.Fixed:
                    if (useRecycleBin & mountGlobal)
                    {
                        flags = flags.JoinMountFlag(Core.Volume.MountFlags.CBFS_SYMLINK_MOUNT_MANAGER);//只有一个任务盘开启的时候才能开启回收站，不然回收站会收集到其他的目录
                    }
                    break;

                case CombinedDriveType.Network:
                    flags = flags.JoinMountFlag(Core.Volume.MountFlags.CBFS_SYMLINK_NETWORK);
                    break;

                default:
                    break;
            }
            return flags;
        }

        /// <summary>
        /// Holds one value per listed drive type. Reading a drive type that is not listed through
        /// the indexer throws KeyNotFoundException. The field is public and can be reassigned.
        /// </summary>
        public static System.Collections.Generic.Dictionary<CombinedDriveType, int> StorageTypeCharacteristics
            = new System.Collections.Generic.Dictionary<CombinedDriveType, int>()
            {
                {CombinedDriveType.Fixed, 0},
                {CombinedDriveType.Network, 0},
                {CombinedDriveType.Removable, 16},//unmountable
            };
    }

}
