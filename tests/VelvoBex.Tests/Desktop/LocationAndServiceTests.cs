/*
 * Covers what sits around the drive. The location manager checks folders it is asked to add,
 * disables ones that vanish, and announces removals. Dropbox folders are found through
 * XDG_CONFIG_HOME and become locations. A folder watcher reports plain files. SecFile encrypts a
 * file in place and back. FileSystemService maps names and handles encryption state and per-key
 * permissions. Most tests use an unmounted fixture and call the services directly. Environment
 * variables are process-wide, so the Dropbox test restores its variable in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using Newtonsoft.Json.Linq;
using VelvoBex.Core.Encryption;
using VelvoBex.Desktop.FileSystem.Exceptions;
using VelvoBex.Desktop.IO;
using VelvoBex.Desktop.Locations;
using VelvoBex.Desktop.Locations.Exceptions;
using Xunit;

namespace VelvoBex.Tests.Desktop
{
    public class LocationAndServiceTests
    {
        [Fact]
        public void AddingALocationRefusesOverlapsAndRemovingOneIsAnnounced()
        {
            using (var drive = new DriveFixture(mount: false))
            {
                var manager = DesktopLocationManager.Instance;
                var child = Path.Combine(drive.LocationPath, "Sub");
                Directory.CreateDirectory(child);

                // Four refusals: a folder that does not exist, the same folder again, a parent of
                // the existing location, and a subfolder of it.
                Assert.Throws<AddDesktopLocationFolderNotFoundException>(() => manager.AddCustomDesktopLocation(drive.LocationPath + "-missing", true));
                Assert.Throws<AddDesktopLocationFolderAlreadyExistsException>(() => manager.AddCustomDesktopLocation(drive.LocationPath, true));
                Assert.Throws<AddDesktopLocationFolderIsParentFolderOfExistingException>(() => manager.AddCustomDesktopLocation(Path.GetDirectoryName(drive.LocationPath), true));
                Assert.Throws<AddDesktopLocationFolderIsSubFolderOfExistingException>(() => manager.AddCustomDesktopLocation(child, true));

                // Every add above was refused, so the fixture's "Docs" is still the only stored
                // location.
                var location = manager.StoredDesktopLocations.Single();
                manager.RefreshLocations();
                Assert.False(location.Disable);
                Directory.Delete(drive.LocationPath, true);
                manager.RefreshLocations();
                // Once the folder is deleted, a refresh marks the location as disabled instead of
                // dropping it.
                Assert.True(location.Disable);

                LocationChangedEventArgs change = null;
                // The handler must be attached before the removal, or the event would be missed
                // and change would stay null.
                manager.LocationChanged += (s, e) => change = e;
                manager.RemoveDesktopLocation(manager.StoredDesktopLocations.Single(), evenAsProvider: true);
                Assert.Equal(LocationChangedVerb.Removed, change.Verb);
                Assert.Empty(manager.StoredDesktopLocations);
            }
        }

        [Fact]
        public void EachDropboxFolderIsItsOwnLocationOnTheDrive()
        {
            var config = TempDir.Create();
            var personal = Path.Combine(config, "Dropbox");
            var business = Path.Combine(config, "Dropbox (Acme)");
            Directory.CreateDirectory(personal);
            Directory.CreateDirectory(business);
            // info.json lists a personal and a business folder. The test expects each to appear as
            // a root entry named after its folder.
            File.WriteAllText(Path.Combine(personal, "info.json"),
                new JObject { ["personal"] = new JObject { ["path"] = personal }, ["business"] = new JObject { ["path"] = business } }.ToString());
            var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            try
            {
                using (var drive = new DriveFixture())
                {
                    Assert.Equal(new[] { "Docs", "Dropbox", "Dropbox (Acme)" }, drive.Driver.List(@"\").OrderBy(o => o));
                    drive.Settings.IsEncFileName = false;
                    var created = drive.Driver.Create(@"\Dropbox (Acme)\a.txt");
                    Assert.Equal(0, created.ResultCode);
                    drive.Driver.Close(@"\Dropbox (Acme)\a.txt", created.FileContext);
                    Assert.True(File.Exists(Path.Combine(business, "a.txt.ist")));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            }
        }

        [Fact]
        public void PlainFileInAWatchedLocationReachesTheDelegate()
        {
            using (var drive = new DriveFixture())
            {
                File.WriteAllText(Path.Combine(drive.LocationPath, "note.txt"), "plain");
                // The watcher reports asynchronously, so the test polls up to 100 times at 100 ms,
                // about 10 s, before asserting.
                for (int i = 0; i < 100 && !drive.Delegate.Has("OnPlainTextFileCreating note.txt"); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(drive.Delegate.Has("OnPlainTextFileCreating note.txt"));
            }
        }

        [Fact]
        public void CryptEncryptsAPlainFileAndBack()
        {
            using (var drive = new DriveFixture(mount: false))
            {
                var plainPath = Path.Combine(drive.LocationPath, "report.doc");
                var content = Enumerable.Range(0, 70000).Select(i => (byte)(i % 251)).ToArray();
                File.WriteAllBytes(plainPath, content);

                // CreateNew on a file that already exists throws.
                Assert.ThrowsAny<Exception>(() => new SecFile(plainPath, FileMode.CreateNew, FileSystemRights.Read, FileShare.Read, FileAttributes.Normal, drive.Core));
                var file = new SecFile(plainPath, FileMode.Open, FileSystemRights.Read, FileShare.Read, FileAttributes.Normal, drive.Core);
                // Encrypting in place moves the file to path + ".ist", removes the plain file, and
                // reads through the SecFile still return the plaintext.
                file.Crypt(plainPath, true, false);
                Assert.Equal(plainPath + ".ist", file.FullPath);
                Assert.True(file.IsEncrypted);
                var read = new byte[100];
                Assert.Equal(100, file.ReadFile(read, 0, 100));
                Assert.Equal(content.Take(100), read);
                Assert.False(File.Exists(plainPath));
                Assert.NotEqual(content, File.ReadAllBytes(file.FullPath).Skip(4096).Take(content.Length).ToArray());
                file.CloseFile();

                var encrypted = new SecFile(plainPath + ".ist", FileMode.Open, FileSystemRights.Read, FileShare.Read, FileAttributes.Normal, drive.Core);
                // The reverse call restores the plain file byte for byte and removes the ".ist"
                // file.
                encrypted.Crypt(plainPath + ".ist", false, true);
                encrypted.CloseFile();
                Assert.Equal(content, File.ReadAllBytes(plainPath));
                Assert.False(File.Exists(plainPath + ".ist"));
            }
        }

        [Fact]
        public void ServiceRenamesCreatesAndMapsItems()
        {
            using (var drive = new DriveFixture())
            {
                drive.Settings.IsEncFileName = false;
                var created = drive.Driver.Create(@"\Docs\a.txt");
                drive.Driver.Close(@"\Docs\a.txt", created.FileContext);
                var service = drive.App.FileSystemService;

                // The physical file takes the encoded name, while the virtual path stays
                // \Docs\a.txt. GetPlainPath maps it to the location path without ".ist", and
                // GetVirtualPath maps back using the platform's separator.
                service.EncryptFilename(@"\Docs\a.txt");
                var encoded = Path.Combine(drive.LocationPath, EncryptionService.EncodeName("a.txt") + ".ist");
                Assert.True(File.Exists(encoded));
                Assert.True(service.IsFileNameEncrypted(@"\Docs\a.txt"));
                Assert.Equal(Path.Combine(drive.LocationPath, "a.txt"), service.GetPlainPath(@"\Docs\a.txt"));
                Assert.Equal(Path.DirectorySeparatorChar + "Docs" + Path.DirectorySeparatorChar + "a.txt", service.GetVirtualPath(encoded));

                service.DecryptFilename(@"\Docs\a.txt");
                Assert.True(File.Exists(Path.Combine(drive.LocationPath, "a.txt.ist")));
                Assert.False(service.IsFileNameEncrypted(@"\Docs\a.txt"));

                Assert.True(service.IsEncryptedItem(@"\Docs\a.txt"));
                // a.txt has encrypted content, and the test expects false here, but true for the
                // plaintext folder created below.
                Assert.False(service.IsCryptOperationReasonable(@"\Docs\a.txt", true));

                service.CreateEncryptedDirectory(@"\Docs\Secret");
                var volume = service.CreateVolume();
                // An encrypted directory carries the plugged key's serial as its permission id; a
                // plain file carries none.
                Assert.Equal(new[] { TestKey.Serial }, volume.GetPermissionIds(@"\Docs\Secret", true));
                Assert.Empty(volume.GetPermissionIds(@"\Docs\a.txt", true));
                service.CreatePlaintextDirectory(@"\Docs\Open");
                Assert.True(service.IsEncryptedItem(@"\Docs\Secret"));
                Assert.False(service.IsEncryptedItem(@"\Docs\Open"));
                Assert.True(service.IsCryptOperationReasonable(@"\Docs\Open", true));
                // A physical path outside every location cannot be mapped and throws
                // FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => service.GetVirtualPath("/elsewhere/a.txt"));

                using (new TestKey("9099999999999"))
                {
                    // While a key with another serial is plugged, reading the directory's
                    // permissions throws AccessDeniedException.
                    Assert.Throws<AccessDeniedException>(() => volume.GetPermissionIds(@"\Docs\Secret", true));
                }
                service.DeleteItem(@"\Docs\Secret");
                Assert.False(Directory.Exists(Path.Combine(drive.LocationPath, "Secret")));
            }
        }
    }
}
