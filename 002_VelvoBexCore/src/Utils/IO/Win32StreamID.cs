using System.Runtime.InteropServices;

namespace VelvoBex.Core.Utils.IO
{
    /// <summary>
    /// WIN32_STREAM_ID without its trailing name: the 20-byte header that BackupRead returns
    /// before each stream.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Win32StreamID
    {
        public StreamType dwStreamId;
        public int dwStreamAttributes;
        public long Size;
        public int dwStreamNameSize;
    }

    public enum StreamType
    {
        AlternateData = 4
    }
}
