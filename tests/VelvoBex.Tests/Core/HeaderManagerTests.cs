/*
 * These tests check HeaderManager round trips. A header written with metadata, followed by a file
 * length of 1234, must read back with the same name-encryption flag and mode, give that length
 * through both the cached value and GetFileLength, and hold a GUID that passes EqualsIstGuid. A
 * file of 100 zero bytes, too short for a header, must instead give default metadata, a length of
 * 0 and a refused UpdateEof.
 */
using System.IO;
using VelvoBex.Core.Encryption.Header;
using Xunit;

namespace VelvoBex.Tests.Core
{
    public class HeaderManagerTests
    {
        [Fact]
        public void WrittenHeaderReadsBackWithItsLength()
        {
            var path = Path.Combine(TempDir.Create(), "a.ist");
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite))
            {
                var header = HeaderManager.CreateHeader(new HeaderMetadata
                {
                    ValueIsNameEncrypted = true,
                    ValueEncryptMode = "ecb",
                    ValueSoftwareVersion = "1.0.0",
                    ValueHardwareVersion = "1",
                    ValueFileExt = ".txt",
                    ValueSerialNum = TestKey.Serial
                });
                Assert.True(HeaderManager.WriteHeader(stream, new byte[HeaderManager.GUID_LENGTH], header));
                // The length is stored after the header is written, and it is then checked both
                // through GetHeader's CacheFileLength and by reading it from the stream.
                header.SetFileLength(stream, 1234);

                var read = HeaderManager.GetHeader(path, stream);
                Assert.True(read.MetadataParameters.ValueIsNameEncrypted);
                Assert.Equal("ecb", read.MetadataParameters.ValueEncryptMode);
                Assert.Equal(1234, read.CacheFileLength);
                Assert.Equal(1234, read.GetFileLength(stream));

                var guid = new byte[HeaderManager.GUID_LENGTH];
                Assert.True(HeaderManager.ReadIstGuid(stream, ref guid));
                Assert.True(HeaderManager.EqualsIstGuid(guid));
            }
        }

        [Fact]
        public void FileShorterThanTheHeaderGivesDefaults()
        {
            var path = Path.Combine(TempDir.Create(), "short.ist");
            File.WriteAllBytes(path, new byte[100]);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
            {
                var header = HeaderManager.GetHeader(path, stream);
                Assert.False(header.MetadataParameters.ValueIsNameEncrypted);
                Assert.Null(header.MetadataParameters.ValueEncryptMode);
                Assert.Equal(0, header.GetFileLength(stream));
                // UpdateEof must report failure on a file with no complete header rather than
                // extend it.
                Assert.False(HeaderManager.UpdateEof(stream, 5));
            }
        }
    }
}
