using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using VelvoBex.Desktop.IO;

namespace VelvoBex.Desktop.FileSystem.Context
{
    /// <summary>
    /// State that the driver keeps for a handle or an enumeration as an IntPtr: the context pinned
    /// with a GCHandle, freed by whoever ends the handle.
    /// </summary>
    public abstract class CbfsContext
    {
        public IntPtr GetIntPtr()
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(this));
        }

        public static CbfsContext GetContextFromIntPtr(IntPtr ptr)
        {
            return ptr == IntPtr.Zero ? null : (CbfsContext)GCHandle.FromIntPtr(ptr).Target;
        }
    }

    /// <summary>
    /// An open file of the drive, shared by all handles to it.
    /// </summary>
    public class SecFileContext : CbfsContext
    {
        public SecFileContext(SecFile file)
        {
            File = file;
        }

        public SecFile File { get; }
        public int Counter { get; set; }
    }

    public class NamedStreamContext : CbfsContext
    {
        public NamedStreamContext(FileStream stream)
        {
            Stream = stream;
        }

        public int Counter { get; set; }
        public FileStream Stream { get; }
    }

    public class AlternateDataStreamContext : CbfsContext
    {
        public AlternateDataStreamContext(SafeFileHandle handle)
        {
            hFile = handle;
        }

        public SafeFileHandle hFile { get; }
        public IntPtr Context { get; set; }
    }

    public class DirectoryEnumerationContext : CbfsContext
    {
        public IEnumerator<FileSystemEntryInfoEx> VirtualEnumerator { get; set; }
    }
}
