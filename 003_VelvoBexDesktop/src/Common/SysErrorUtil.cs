/*
 * Turns an exception into a Win32 error code: a Win32Exception gives its own native code, and any
 * other exception has its HResult reduced to a code by NativeMethods.
 */
using System;
using System.ComponentModel;
using VelvoBex.Core.Utils;

namespace VelvoBex.Desktop.Common
{
    public static class SysErrorUtil
    {
        /// <summary>
        /// The Win32 error behind an exception.
        /// </summary>
        public static uint GetCodeFromException(Exception exception)
        {
            if (exception is Win32Exception win32)
            {
                return (uint)win32.NativeErrorCode;
            }
            return NativeMethods.GetCodeFromHResult(exception.HResult);
        }
    }
}
