/*
 * These tests check that EncryptionService writes byte ranges encrypted after the file header and
 * reads them back decrypted. They cover several offsets and lengths, the ecb sector size,
 * rewriting a few bytes inside a written range, and writes refused by a locked key or a missing
 * key. Each test builds its own file with a header that names xts.
 */
using System;
using System.IO;
using System.Linq;
using VelvoBex.Core.Encryption;
using VelvoBex.Core.Encryption.Header;
using Xunit;

namespace VelvoBex.Tests.Core
{
    public class EncryptionServiceTests
    {
        /// <summary>
        /// The caller owns and disposes the returned stream, which is open for read and write in a
        /// new temp directory and holds only the header. The test fails here if WriteHeader reports
        /// failure.
        /// </summary>
        private static FileStream NewFileWithHeader()
        {
            var stream = new FileStream(Path.Combine(TempDir.Create(), "a.ist"), FileMode.CreateNew, FileAccess.ReadWrite);
            var header = HeaderManager.CreateHeader(new HeaderMetadata { ValueEncryptMode = "xts" });
            Assert.True(HeaderManager.WriteHeader(stream, new byte[HeaderManager.GUID_LENGTH], header));
            return stream;
        }

        /// <summary>
        /// Checks three things: the range writes, it reads back equal, and the raw bytes at
        /// HEADER_LENGTH + position differ from the plain ones. The pattern i*7+3 gives bytes 3,
        /// 10, 17, and so on.
        /// </summary>
        private static void AssertRoundTrip(long position, int length)
        {
            using (new TestKey())
            using (var stream = NewFileWithHeader())
            {
                var plain = Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 3)).ToArray();
                Assert.True(EncryptionService.EncryptAndWrite(position, length, plain, stream));

                var read = new byte[length];
                Assert.True(EncryptionService.ReadAndDecrypt(position, length, read, stream));
                Assert.Equal(plain, read);

                var onDisk = new byte[length];
                stream.Seek(HeaderManager.HEADER_LENGTH + position, SeekOrigin.Begin);
                stream.Read(onDisk, 0, length);
                Assert.NotEqual(plain, onDisk);
            }
        }

        /// <summary>
        /// The cases are a long range starting at an offset (bytes 1000 to 5999), a short range
        /// (bytes 100 to 149) and 8192 bytes from zero.
        /// </summary>
        [Theory]
        [InlineData(1000, 5000)]
        [InlineData(100, 50)]
        [InlineData(0, 8192)]
        public void WrittenRangeReadsBackAndIsEncryptedOnDisk(long position, int length)
        {
            AssertRoundTrip(position, length);
        }

        [Fact]
        public void EcbSectorsRoundTripAcrossTheirBoundary()
        {
            // SECTOR_SIZE is static, so it is put back to the xts size in finally; otherwise later
            // tests would run with ecb sizes.
            EncryptionService.SetSECTOR_SIZE("ecb");
            try
            {
                Assert.Equal(EncryptionService.ECB_SECTOR_SIZE, EncryptionService.SECTOR_SIZE);
                AssertRoundTrip(53000, 1000);
            }
            finally
            {
                EncryptionService.SetSECTOR_SIZE("xts");
            }
        }

        [Fact]
        public void RewritingPartOfASectorKeepsTheRest()
        {
            using (new TestKey())
            using (var stream = NewFileWithHeader())
            {
                // 6000 bytes of i mod 256 are written, then bytes 4095 to 4097 are rewritten.
                // Reading all 6000 must match the original with only those three bytes changed.
                var plain = Enumerable.Range(0, 6000).Select(i => (byte)i).ToArray();
                Assert.True(EncryptionService.EncryptAndWrite(0, plain.Length, plain, stream));
                var patch = new byte[] { 0xAA, 0xBB, 0xCC };
                Assert.True(EncryptionService.EncryptAndWrite(4095, patch.Length, patch, stream));
                Array.Copy(patch, 0, plain, 4095, patch.Length);

                var read = new byte[plain.Length];
                Assert.True(EncryptionService.ReadAndDecrypt(0, plain.Length, read, stream));
                Assert.Equal(plain, read);
            }
        }

        [Fact]
        public void KeyFailingInAWriteLeavesTheFileAsItWas()
        {
            using (var key = new TestKey())
            using (var stream = NewFileWithHeader())
            {
                // The snapshot covers the whole file, header included, after one successful write.
                Assert.True(EncryptionService.EncryptAndWrite(0, 8192, Enumerable.Repeat((byte)1, 8192).ToArray(), stream));
                stream.Seek(0, SeekOrigin.Begin);
                var before = new byte[stream.Length];
                stream.Read(before, 0, before.Length);

                // Editing the key file to locked=1 makes the next write fail. The file must then
                // be byte-for-byte as before, so a failed write may leave no partly written data.
                File.WriteAllText(key.FilePath, key.Read().Replace("locked=0", "locked=1"));
                Assert.False(EncryptionService.EncryptAndWrite(0, 8192, new byte[8192], stream));
                stream.Seek(0, SeekOrigin.Begin);
                var after = new byte[stream.Length];
                stream.Read(after, 0, after.Length);
                Assert.Equal(before, after);
            }
        }

        [Fact]
        public void NoKeyRefusesToEncrypt()
        {
            // No key is present when the write of 10 bytes at offset 10 is attempted, and it must
            // return false.
            TestKey.Unplug();
            using (var stream = NewFileWithHeader())
            {
                Assert.False(EncryptionService.EncryptAndWrite(10, 10, new byte[10], stream));
            }
        }
    }
}
