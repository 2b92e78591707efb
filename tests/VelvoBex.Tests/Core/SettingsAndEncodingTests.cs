/*
 * Exercises the core services that need no mounted drive: per-user settings storage, AES string
 * encryption with SHA-256 hashing, encoding of file names into ".nc" names, and a background
 * single-task runner. The settings checks depend on SettingsStorage keeping static state. A second
 * Init on the same folder and user sees the FirstUseSetting file left by the first call, so
 * IsFirstUse turns false.
 */
using System.IO;
using System.Threading;
using VelvoBex.Core.Encryption;
using VelvoBex.Core.Service;
using VelvoBex.Core.Setting;
using VelvoBex.Core.Utils;
using Xunit;

namespace VelvoBex.Tests.Core
{
    public class SettingsAndEncodingTests
    {
        [Fact]
        public void FirstUseWritesItsSettingAndMissingSettingsAreCreated()
        {
            var dir = TempDir.Create();
            SettingsStorage.Init(dir, "alice");
            Assert.True(SettingsStorage.IsFirstUse);
            // The first Init writes a FirstUseSetting file under the user's subfolder, and the
            // test expects it to contain the text "providers".
            Assert.Contains("providers", File.ReadAllText(Path.Combine(dir, "alice", "FirstUseSetting")));

            var settings = SettingsStorage.Load<VolumeSettings>();
            Assert.NotNull(settings);
            // Loading settings that were never saved still returns an object, and the load also
            // stores it, so Stored reports true afterwards.
            Assert.True(SettingsStorage.Stored<VolumeSettings>());

            SettingsStorage.Init(dir, "alice");
            Assert.False(SettingsStorage.IsFirstUse);

            // The settings file is named by the Id of a VolumeSettings instance. Writing JSON null
            // into it checks that Load still returns an object and not null.
            File.WriteAllText(Path.Combine(dir, "alice", new VolumeSettings().Id), "null");
            Assert.NotNull(SettingsStorage.Load<VolumeSettings>());
        }

        [Fact]
        public void DataEncryptionRoundTripsAndHashes()
        {
            var cipher = DataEncryption.AESEncryptString("päss word");
            Assert.NotEqual("päss word", cipher);
            // Encrypting the same text twice gives the same ciphertext, so the encryption is
            // deterministic for a given input.
            Assert.Equal(cipher, DataEncryption.AESEncryptString("päss word"));
            Assert.Equal("päss word", DataEncryption.AESDecryptString(cipher));
            // Expects the hash as a lowercase hex string of 64 characters.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", DataEncryption.SHA256("abc"));
        }

        [Fact]
        public void EncodedNamesDecodeAndPlainNamesAreNotEncrypted()
        {
            var encoded = EncryptionService.EncodeName("report.docx");
            Assert.EndsWith(".nc", encoded);
            Assert.Equal("report.docx", EncryptionService.DecodeName(encoded));
            Assert.True(EncryptionService.IsEncryptedString(encoded, out var decoded));
            Assert.Equal("report.docx", decoded);

            Assert.False(EncryptionService.IsEncryptedString("report.docx", out decoded));
            Assert.Equal("report.docx", decoded);
            // A name that ends in ".nc" but does not decode yields an empty string rather than an
            // exception.
            Assert.Equal("", EncryptionService.DecodeName("garbage.nc"));
        }

        [Fact]
        public void SingleTaskRunsUntilItReturnsFalse()
        {
            int runs = 0;
            // The task counts its runs. The first call gives 1 < 2, which is true, so it runs
            // again; the second gives 2 < 2, which is false, so it stops. Sleeping 4.5 s leaves
            // room for both runs, and the assert of 2 shows that returning false ends the task.
            SingleTaskService.Add(new SingleTaskKey("test-task", 1, 0), () => ++runs < 2);
            Thread.Sleep(4500);
            SingleTaskService.Stop();
            Assert.Equal(2, runs);
        }
    }
}
