// Event arguments of the CBFS Connect stand-in: only the members that the project reads or sets.
using System;
using System.Runtime.Serialization;

namespace callback.CBFSConnect
{
    public class CBFSConnectException : Exception
    {
        public CBFSConnectException() { }
        public CBFSConnectException(string message) : base(message) { }
        public CBFSConnectException(string message, Exception inner) : base(message, inner) { }
        protected CBFSConnectException(SerializationInfo si, StreamingContext sc) : base(si, sc) { }
    }

    public class CBFSConnectCbfsException : CBFSConnectException
    {
        public CBFSConnectCbfsException() { }
        public CBFSConnectCbfsException(string message) : base(message) { }
        public CBFSConnectCbfsException(string message, Exception inner) : base(message, inner) { }
        protected CBFSConnectCbfsException(SerializationInfo si, StreamingContext sc) : base(si, sc) { }
    }

    public class CbfsEventArgs : EventArgs
    {
        public int ResultCode { get; set; }
    }

    public class CbfsMountEventArgs : CbfsEventArgs { }

    public class CbfsUnmountEventArgs : CbfsEventArgs { }

    public class CbfsEjectedEventArgs : CbfsEventArgs { }

    public class CbfsGetVolumeSizeEventArgs : CbfsEventArgs
    {
        public long TotalSectors { get; set; }
        public long AvailableSectors { get; set; }
    }

    public class CbfsGetVolumeLabelEventArgs : CbfsEventArgs
    {
        public string Buffer { get; set; }
    }

    public class CbfsSetVolumeLabelEventArgs : CbfsEventArgs
    {
        public string VolumeLabel { get; set; }
    }

    public class CbfsGetVolumeIdEventArgs : CbfsEventArgs
    {
        public int VolumeId { get; set; }
    }

    public class CbfsCreateFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public long Attributes { get; set; }
        public int DesiredAccess { get; set; }
        public int ShareMode { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CbfsOpenFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public long Attributes { get; set; }
        public int DesiredAccess { get; set; }
        public int ShareMode { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CbfsCloseFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CbfsCleanupFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
    }

    public class CbfsGetFileInfoEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public bool FileExists { get; set; }
        public long FileId { get; set; }
        public int HardLinkCount { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long AllocationSize { get; set; }
        public long Size { get; set; }
        public string RealFileName { get; set; }
        public long Attributes { get; set; }
    }

    public class CbfsEnumerateDirectoryEventArgs : CbfsEventArgs
    {
        public string DirectoryName { get; set; }
        public string FileName { get; set; }
        public bool FileFound { get; set; }
        public long FileId { get; set; }
        public long Attributes { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long AllocationSize { get; set; }
        public long Size { get; set; }
        public IntPtr EnumerationContext { get; set; }
    }

    public class CbfsCloseDirectoryEnumerationEventArgs : CbfsEventArgs
    {
        public string DirectoryName { get; set; }
        public IntPtr EnumerationContext { get; set; }
    }

    public class CbfsSetAllocationSizeEventArgs : CbfsEventArgs { }

    public class CbfsSetFileSizeEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public long Size { get; set; }
    }

    public class CbfsSetFileAttributesEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Attributes { get; set; }
    }

    public class CbfsCanFileBeDeletedEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public bool CanBeDeleted { get; set; }
    }

    public class CbfsDeleteFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
    }

    public class CbfsRenameOrMoveFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public string NewFileName { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CbfsReadFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public long Position { get; set; }
        public long BytesToRead { get; set; }
        public IntPtr Buffer { get; set; }
        public long BytesRead { get; set; }
    }

    public class CbfsWriteFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public long Position { get; set; }
        public long BytesToWrite { get; set; }
        public IntPtr Buffer { get; set; }
        public long BytesWritten { get; set; }
    }

    public class CbfsFlushFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CbfsIsDirectoryEmptyEventArgs : CbfsEventArgs
    {
        public string DirectoryName { get; set; }
        public bool IsEmpty { get; set; }
    }

    public class CbfsEnumerateNamedStreamsEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public bool NamedStreamFound { get; set; }
        public IntPtr EnumerationContext { get; set; }
        public long StreamSize { get; set; }
        public long StreamAllocationSize { get; set; }
        public string StreamName { get; set; }
    }

    public class CbfsCloseNamedStreamsEnumerationEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public IntPtr EnumerationContext { get; set; }
    }
}
