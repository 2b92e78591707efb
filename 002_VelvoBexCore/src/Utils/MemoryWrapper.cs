/*
 * Declares P/Invoke bindings to kernel32 memory routines for raw pointer work. Only FillMemory is
 * public; it binds to RtlFillMemory and sets length bytes from destination to the fill value. For
 * example, length 16 and fill 0 zero sixteen bytes, and the caller must own a writable block at
 * least that long.
 */
using System;

namespace VelvoBex.Core.Utils
{
    public static class MemoryWrapper
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CopyMemory", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        static extern void CopyMemory(IntPtr destination, IntPtr source, uint length);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "MoveMemory", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        static extern void MoveMemory(IntPtr destination, IntPtr source, uint length);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "RtlFillMemory", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern void FillMemory(IntPtr destination, uint length, byte fill);
    }
}
