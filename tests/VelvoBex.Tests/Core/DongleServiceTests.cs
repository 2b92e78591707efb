/*
 * These tests check DongleService.Current against a key that TestKey emulates with a file: reading
 * the key's count, name, serial, mode and register flag, the values it gives with no key, that a
 * key opened twice with a close between them raises one removal event, and that Reset changes the
 * encryption while Lock stops it. All tests share the one DongleService.Current, so a test that
 * changes its handler or open device restores it in a finally block.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VelvoBex.Core.Encryption;
using Xunit;

namespace VelvoBex.Tests.Core
{
    public class DongleServiceTests
    {
        [Fact]
        public async Task PluggedKeyIsFoundAndRead()
        {
            using (new TestKey())
            {
                var dongle = DongleService.Current;
                // The count is awaited before CurrentDev is read, and with one TestKey present the
                // name must be that key's.
                Assert.Equal(1u, await dongle.GetDevNumAsync());
                Assert.Equal(TestKey.Name, dongle.CurrentDev);
                Assert.Equal(TestKey.Serial, dongle.GetDeviceSN());
                Assert.Equal("xts", dongle.GetEncMode());
                Assert.True(dongle.GetRegisterFlag());
                Assert.Equal(1, dongle.GetLoginStatus());
            }
        }

        /// <summary>
        /// Both serials break the rule in the test name: "901234567890" has 12 characters, and
        /// "8012345678901" has 13 but starts with 80. Each must give an empty serial.
        /// </summary>
        [Theory]
        [InlineData("901234567890")]
        [InlineData("8012345678901")]
        public void SerialMustBeThirteenCharactersStartingWith90(string serial)
        {
            using (new TestKey(serial))
            {
                Assert.Equal("", DongleService.Current.GetDeviceSN());
            }
        }

        [Fact]
        public void ModeAndRegisterFlagFollowTheKey()
        {
            // A register value of 10 must read as not registered, and mode 1 must read as "ecb".
            using (new TestKey(register: 10, mode: 1))
            {
                Assert.Equal("ecb", DongleService.Current.GetEncMode());
                Assert.False(DongleService.Current.GetRegisterFlag());
            }
        }

        [Fact]
        public async Task NoKeyGivesNeutralValues()
        {
            // Unplug runs outside any using, so no key is present. The mode still falls back to
            // "xts", and the login status is 100, not 0. EncryptData must return false rather than
            // throw.
            TestKey.Unplug();
            var dongle = DongleService.Current;
            Assert.Equal(0u, await dongle.GetDevNumAsync());
            Assert.Equal("", dongle.CurrentDev);
            Assert.Equal("", dongle.GetDeviceSN());
            Assert.Equal("xts", dongle.GetEncMode());
            Assert.Equal(100, dongle.GetLoginStatus());
            Assert.False(dongle.EncryptData(4, new byte[4], new byte[4]));
        }

        [Fact]
        public async Task KeyReopenedAfterCloseIsWatchedOnce()
        {
            var dongle = DongleService.Current;
            // The previous handler is saved because the service is shared, and a counting handler
            // left on it would also count other tests' events.
            var handler = dongle.OnDongleOuted;
            int outs = 0;
            dongle.OnDongleOuted = (s, e) => Interlocked.Increment(ref outs);
            try
            {
                using (var key = new TestKey())
                {
                    // Watchers left running by earlier tests see the key go and end.
                    File.Move(key.FilePath, key.FilePath + ".out");
                    // The 5.5 s wait gives older watchers time to see the key gone. Resetting outs
                    // after the file is moved back keeps their events out of the count.
                    await Task.Delay(5500);
                    File.Move(key.FilePath + ".out", key.FilePath);
                    outs = 0;

                    // The key is opened, closed, counted and opened again. Deleting the file must
                    // then raise exactly one removal event within 6.5 s, so the watcher from the
                    // first open must have ended at the close.
                    dongle.OpenCurrentDev();
                    await Task.Delay(500);
                    dongle.CloseCurrentDev();
                    await dongle.GetDevNumAsync();
                    dongle.OpenCurrentDev();
                    File.Delete(key.FilePath);
                    await Task.Delay(6500);
                    Assert.Equal(1, outs);
                }
            }
            finally
            {
                // This runs even when an assertion fails, so no watcher or counting handler
                // outlives the test.
                dongle.CloseCurrentDev();
                dongle.OnDongleOuted = handler;
            }
        }

        [Fact]
        public void ResetChangesTheKeyAndLockLocksIt()
        {
            using (var key = new TestKey())
            {
                var plain = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                var before = new byte[8];
                var after = new byte[8];
                // The same 8 bytes are encrypted before and after Reset. Different ciphertext,
                // together with the old secret line being gone from the key file, shows that the
                // key material changed.
                Assert.True(DongleService.Current.EncryptData(8, plain, before));

                Assert.True(DongleService.Current.Reset());
                Assert.DoesNotContain("secret=s3cret", key.Read());
                Assert.True(DongleService.Current.EncryptData(8, plain, after));
                Assert.NotEqual(before, after);

                // After Lock, the key file must hold locked=1, and the key must give no serial and
                // refuse to encrypt.
                Assert.True(DongleService.Current.Lock());
                Assert.Contains("locked=1", key.Read());
                Assert.Equal("", DongleService.Current.GetDeviceSN());
                Assert.False(DongleService.Current.EncryptData(8, plain, after));
            }
        }
    }
}
