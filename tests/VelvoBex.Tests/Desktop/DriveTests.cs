/*
 * Drives a mounted fixture through Driver and checks both the physical files in the location
 * folder and the calls the delegate records. Each test owns its fixture, so mounts and settings
 * never carry over between tests. The tests cover mounting, encrypted storage under a header,
 * virtual versus physical names, renames and deletes, the key's encryption mode, named streams,
 * and refused names.
 */
using System.IO;
using System.Linq;
using VelvoBex.Core.Encryption;
using VelvoBex.Core.Encryption.Header;
using VelvoBex.Core.Volume;
using VelvoBex.Desktop.FileSystem;
using Xunit;

namespace VelvoBex.Tests.Desktop
{
    public class DriveTests
    {
        /// <summary>
        /// Byte i is (i * 31 + 7) truncated to a byte: i = 0 gives 7, i = 1 gives 38, and i = 9
        /// gives 286, which wraps to 30. Any shifted offset therefore shows up as a mismatch.
        /// </summary>
        private static byte[] Data(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 31 + 7)).ToArray();

        [Fact]
        public void MountAndUnmountReachTheDelegate()
        {
            var drive = new DriveFixture();
            Assert.True(drive.App.FileSystemService.IsVolumeMounted);
            Assert.True(drive.Delegate.Has("OnVolumeMounted"));

            // Unmounting by hand, instead of with using, lets the test check the state after
            // unmount before Dispose runs.
            drive.App.UnMountVolume();
            Assert.False(drive.App.FileSystemService.IsVolumeMounted);
            Assert.Equal(MountState.Unmounted, drive.App.FileSystemService.CreateVolume().MountState);
            Assert.True(drive.Delegate.Has("OnVolumeUnmounted"));
            drive.Dispose();
        }

        [Fact]
        public void MountFailingInTheDriverFailsTheMount()
        {
            using (var drive = new DriveFixture(mount: false))
            {
                drive.Delegate.FailOnMount = true;
                // The IOException thrown by the delegate comes out of MountVolume, and the volume
                // is left unmounted.
                Assert.Throws<IOException>(() => drive.App.MountVolume());
                Assert.False(drive.App.FileSystemService.IsVolumeMounted);
                drive.App.UnMountVolume();
            }
        }

        [Fact]
        public void FileWrittenOnTheDriveIsStoredEncryptedAndReadsBack()
        {
            using (var drive = new DriveFixture())
            {
                var data = Data(10000);
                var created = drive.Driver.Create(@"\Docs\a.txt");
                Assert.Equal(0, created.ResultCode);
                // Writing at offset 100 makes the logical file 10100 bytes long, and the first 100
                // bytes are never written.
                drive.Driver.Write(@"\Docs\a.txt", created.FileContext, 100, data);
                drive.Driver.Close(@"\Docs\a.txt", created.FileContext);

                // With IsEncFileName on, the physical name is the encoded name plus ".ist", and it
                // is the only file in the location.
                var physical = Path.Combine(drive.LocationPath, EncryptionService.EncodeName("a.txt") + ".ist");
                Assert.Equal(new[] { physical }, Directory.GetFiles(drive.LocationPath));
                var onDisk = File.ReadAllBytes(physical);
                Assert.True(onDisk.Length >= HeaderManager.HEADER_LENGTH + 10100);
                // Logical position p sits at HEADER_LENGTH + p on disk. The bytes at logical 100
                // to 10099 must differ from the plaintext, which shows the content is stored
                // encrypted.
                Assert.NotEqual(data, onDisk.Skip(HeaderManager.HEADER_LENGTH + 100).Take(10000).ToArray());

                var opened = drive.Driver.Open(@"\Docs\a.txt");
                Assert.Equal(data, drive.Driver.Read(@"\Docs\a.txt", opened.FileContext, 100, 10000));
                // A read starting exactly at the logical end returns no bytes.
                Assert.Empty(drive.Driver.Read(@"\Docs\a.txt", opened.FileContext, 10100, 10));
                drive.Driver.Close(@"\Docs\a.txt", opened.FileContext);

                var info = drive.Driver.GetInfo(@"\Docs\a.txt");
                Assert.True(info.FileExists);
                // The reported size is the logical size, without the header, and RealFileName is
                // the decoded plain name.
                Assert.Equal(10100, info.Size);
                Assert.Equal("a.txt", info.RealFileName);
                Assert.False(drive.Driver.GetInfo(@"\Docs\none.txt").FileExists);
            }
        }

        [Fact]
        public void EnumerationShowsLocationsAndVirtualNames()
        {
            using (var drive = new DriveFixture())
            {
                var created = drive.Driver.Create(@"\Docs\a.txt");
                drive.Driver.Close(@"\Docs\a.txt", created.FileContext);
                // The listing below still shows only the two files, so whatever CreateFolderKey
                // writes into the folder is not listed.
                drive.App.FileSystemService.CreateFolderKey(@"\Docs");
                File.WriteAllText(Path.Combine(drive.LocationPath, "plain.txt"), "plain");

                // The root lists only the locations.
                Assert.Equal(new[] { "Docs" }, drive.Driver.List(@"\"));
                Assert.Equal(new[] { "a.txt", "plain.txt" }, drive.Driver.List(@"\Docs").OrderBy(o => o));

                // This setting hides plain.txt, which has no encrypted form, from the listing.
                drive.Settings.IsShowEncFileOnly = true;
                Assert.Equal(new[] { "a.txt" }, drive.Driver.List(@"\Docs"));
            }
        }

        [Fact]
        public void RenameAndDeleteFollowThePhysicalFile()
        {
            using (var drive = new DriveFixture())
            {
                // With name encoding off, the physical files are "a.txt.ist" and "c.txt.ist",
                // which makes the rename visible on disk.
                drive.Settings.IsEncFileName = false;
                var created = drive.Driver.Create(@"\Docs\a.txt");
                drive.Driver.Close(@"\Docs\a.txt", created.FileContext);
                var other = drive.Driver.Create(@"\Docs\c.txt");
                drive.Driver.Close(@"\Docs\c.txt", other.FileContext);

                Assert.Equal(0, drive.Driver.Rename(@"\Docs\a.txt", @"\Docs\b.txt"));
                Assert.True(File.Exists(Path.Combine(drive.LocationPath, "b.txt.ist")));
                Assert.False(File.Exists(Path.Combine(drive.LocationPath, "a.txt.ist")));

                // Renaming onto an existing name fails with 183, and the conflict is reported
                // under the source path.
                Assert.Equal(183, drive.Driver.Rename(@"\Docs\b.txt", @"\Docs\c.txt"));
                Assert.True(drive.Delegate.Has(@"OnNameConflict \Docs\b.txt"));

                Assert.Equal(0, drive.Driver.Delete(@"\Docs\b.txt"));
                Assert.False(File.Exists(Path.Combine(drive.LocationPath, "b.txt.ist")));
                // A location folder itself cannot be deleted. CanBeDeleted comes back false, so
                // Driver returns -1, and the delegate is told.
                Assert.Equal(-1, drive.Driver.Delete(@"\Docs"));
                Assert.True(drive.Delegate.Has(@"OnDeletingLocationIsRestricted \Docs"));
            }
        }

        [Fact]
        public void FileOfAnotherEncryptionModeIsRefusedAndReported()
        {
            using (var drive = new DriveFixture())
            {
                var created = drive.Driver.Create(@"\Docs\a.txt");
                drive.Driver.Write(@"\Docs\a.txt", created.FileContext, 0, Data(100));
                drive.Driver.Close(@"\Docs\a.txt", created.FileContext);

                // Changing "mode=2" to "mode=1" in the key file makes the dongle report "ecb". The
                // file was written under the earlier mode, so reading it fails with
                // ERROR_INTERNAL_ERROR, and the delegate gets the physical name.
                File.WriteAllText(drive.KeyFile, File.ReadAllText(drive.KeyFile).Replace("mode=2", "mode=1"));
                Assert.Equal("ecb", DongleService.Current.GetEncMode());
                var opened = drive.Driver.Open(@"\Docs\a.txt");
                drive.Driver.Read(@"\Docs\a.txt", opened.FileContext, 0, 10, CBFSUtils.ERROR_INTERNAL_ERROR);
                Assert.True(drive.Delegate.Has("OnDongleEncModeException " + EncryptionService.EncodeName("a.txt") + ".ist"));
                drive.Driver.Close(@"\Docs\a.txt", opened.FileContext);
            }
        }

        [Fact]
        public void NamedStreamIsWrittenAndReadBack()
        {
            using (var drive = new DriveFixture())
            {
                var created = drive.Driver.Create(@"\Docs\a.txt");
                drive.Driver.Close(@"\Docs\a.txt", created.FileContext);
                // The "file:stream" syntax addresses a named stream, and its base file is created
                // first.
                var stream = drive.Driver.Create(@"\Docs\a.txt:Zone.Identifier");
                Assert.Equal(0, stream.ResultCode);
                drive.Driver.Write(@"\Docs\a.txt:Zone.Identifier", stream.FileContext, 0, Data(300));
                drive.Driver.Close(@"\Docs\a.txt:Zone.Identifier", stream.FileContext);

                var opened = drive.Driver.Open(@"\Docs\a.txt:Zone.Identifier");
                // The read asks for 1000 bytes but gets back only the 300 that were written.
                Assert.Equal(Data(300), drive.Driver.Read(@"\Docs\a.txt:Zone.Identifier", opened.FileContext, 0, 1000));
                drive.Driver.Close(@"\Docs\a.txt:Zone.Identifier", opened.FileContext);

                Assert.Equal(300, drive.Driver.GetInfo(@"\Docs\a.txt:Zone.Identifier").Size);
                Assert.False(drive.Driver.GetInfo(@"\Docs\a.txt:none").FileExists);
            }
        }

        [Fact]
        public void RenameOntoARefusedNameIsReportedAndDenied()
        {
            using (var drive = new DriveFixture())
            {
                var created = drive.Driver.Create(@"\Docs\notes.txt");
                drive.Driver.Close(@"\Docs\notes.txt", created.FileContext);

                // Both renames fail with ERROR_ACCESS_DENIED: one to a denied extension, one out
                // of the location into the root. The listing then shows the file unchanged.
                Assert.Equal(CBFSUtils.ERROR_ACCESS_DENIED, drive.Driver.Rename(@"\Docs\notes.txt", @"\Docs\notes.exe"));
                Assert.True(drive.Delegate.Has(@"OnDeniedFileExtension \Docs\notes.exe"));
                Assert.Equal(CBFSUtils.ERROR_ACCESS_DENIED, drive.Driver.Rename(@"\Docs\notes.txt", @"\notes.txt"));
                Assert.Equal(new[] { "notes.txt" }, drive.Driver.List(@"\Docs"));
            }
        }

        /// <summary>
        /// Creating in the root, with the ".ist" storage suffix, or with a denied extension each
        /// returns 82. The delegate gets the matching call with the virtual path, and nothing is
        /// created on disk.
        /// </summary>
        [Theory]
        [InlineData(@"\new.txt", "OnItemFailedToCreateInRoot")]
        [InlineData(@"\Docs\a.ist", "OnFileExtensionNotAllowed")]
        [InlineData(@"\Docs\tool.exe", "OnDeniedFileExtension")]
        public void RefusedCreationsAreReported(string path, string call)
        {
            using (var drive = new DriveFixture())
            {
                Assert.Equal(82, drive.Driver.Create(path).ResultCode);
                Assert.True(drive.Delegate.Has(call + " " + path));
                Assert.Empty(Directory.GetFileSystemEntries(drive.LocationPath));
            }
        }
    }
}
