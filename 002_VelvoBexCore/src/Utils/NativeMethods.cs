/*
 * Win32 declarations. The kernel32 calls open a file and walk its streams with BackupRead and
 * BackupSeek. The user32 calls find a window and bring it to the front.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace VelvoBex.Core.Utils
{
    /// <summary>
    /// kernel32 calls for reading a file's streams, and user32 calls for bringing a window forward.
    /// </summary>
    public static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string lpFileName, [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess, [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode, IntPtr lpSecurityAttributes, [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// The same lpContext must be passed back on each call for one file. A final call with
        /// bAbort set to true frees that context.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool BackupRead(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, ref uint lpNumberOfBytesRead, bool bAbort, bool bProcessSecurity, ref IntPtr lpContext);

        /// <summary>
        /// Skips over the current stream's data without reading it; the byte count seeked comes
        /// back in the two ref values.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool BackupSeek(SafeFileHandle hFile, uint dwLowBytesToSeek, uint dwHighBytesToSeek, ref uint lpdwLowByteSeeked, ref uint lpdwHighByteSeeked, ref IntPtr lpContext);

        /// <summary>
        /// The Win32 error code is the low 16 bits of an HRESULT.
        /// </summary>
        public static uint GetCodeFromHResult(int hresult)
        {
            // For example, the HRESULT 0x80070005 keeps only 0x0005, which is error code 5.
            return (uint)(hresult & 0xFFFF);
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// nCmdShow takes the standard SW_ values, which choose how the window is shown.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
