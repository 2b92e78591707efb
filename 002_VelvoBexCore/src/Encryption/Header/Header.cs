/*
 * Holds one header's metadata and a cached copy of the stored plaintext length. The on-disk length
 * field is read and written through HeaderManager.
 */
namespace VelvoBex.Core.Encryption.Header
{
    public class Header
    {
        /// <summary>
        /// file head size
        /// </summary>
        public int HeaderLength => HeaderManager.HEADER_LENGTH;

        /// <summary>
        /// header parameters
        /// </summary>
        public HeaderMetadata MetadataParameters { get; set; }

        /// <summary>
        /// cache file length
        /// </summary>
        public long CacheFileLength { get; private set; }

        /// <summary>
        /// With ifUpdateStream false, only the cache changes; GetHeader uses that after reading the
        /// field itself.
        /// </summary>
        public void SetFileLength(System.IO.FileStream stream, long length, bool ifUpdateStream = true)
        {
            if(ifUpdateStream)
                HeaderManager.UpdateEof(stream, length);

            CacheFileLength = length;
        }

        /// <summary>
        /// Reads bytes 32–39 on every call. Returns 0 when ReadEof fails, for example for files
        /// shorter than 4096 bytes.
        /// </summary>
        public long GetFileLength(System.IO.FileStream stream)
        {
            long fileLength = 0;
            HeaderManager.ReadEof(stream, ref fileLength);
            return fileLength;
        }
    }
}
