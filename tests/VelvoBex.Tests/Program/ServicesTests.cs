/*
 * Tests the program's services end to end against an account server started by ProgramFixture,
 * usually with a TestKey in place. Most tests register and sign in, act through ServicesHolder,
 * ConfigManager.Current or a view model, and then check what reaches the server, a file or a
 * published message. Work that finishes in the background is polled with WaitFor instead of being
 * checked once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using VelvoBex.Commons;
using VelvoBex.Core.Enitity;
using VelvoBex.Desktop.Locations;
using VelvoBex.Services;
using VelvoBex.ViewModel;
using Xunit;

namespace VelvoBex.Tests.Program
{
    public class ServicesTests
    {
        /// <summary>
        /// Polls every 100 ms for at most seconds × 10 tries, so the default of 15 gives 150 polls,
        /// or about 15 s. The assertion evaluates the condition once more, so a timeout fails the
        /// test instead of returning quietly.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Signs in through LoginViewModel, so the view model's own login path runs and not only
        /// the REST service. Any code other than 200 fails the calling test here.
        /// </summary>
        private static async Task SignIn(ProgramFixture program)
        {
            await program.RegisterAsync();
            Assert.Equal(200, (await new LoginViewModel { LoginName = "alice", Password = "pw1" }.Login()).Value<int>("serverCode"));
        }

        [Fact]
        public async Task ServerLogEntriesAreSentInBatches()
        {
            using (var program = new ProgramFixture())
            using (new TestKey())
            {
                await program.RegisterAsync();
                Assert.Equal(200, (await ServicesHolder.RESTService.LoginAsync("alice", "pw1", TestKey.Serial, "")).Value<int>("serverCode"));
                for (int i = 0; i < 40; i++)
                {
                    ServicesHolder.RESTService.AddServerLog(new Parameters("FCH", "/docs/file" + i));
                }
                // Requiring exactly 40 lines checks that every entry reached the server log once,
                // with none lost or repeated. The wait lets entries arrive after AddServerLog has
                // returned.
                WaitFor(() => File.Exists(program.Server.LogFile) && File.ReadAllLines(program.Server.LogFile).Length == 40);
            }
        }

        [Fact]
        public async Task CodeTextsAreSavedAndShown()
        {
            using (var program = new ProgramFixture())
            {
                ServicesHolder.LanguageService.SaveCodeLanguageJsonFile();
                // Polls until code 1013 has a text, so the lookups below do not run before it is
                // readable.
                WaitFor(() => ServicesHolder.LanguageService.GetCodeLangMsg(1013) != null);
                var text = ServicesHolder.LanguageService.GetCodeLangMsg(1013);
                Assert.Contains("USB key", text);
                // For a code with a saved text, GetServerErrorText returns that text instead of
                // the server's message. For 4242, which has none, it falls back to the message
                // passed in.
                Assert.Equal(text, ErrorConstants.GetServerErrorText(1013, "server message"));
                Assert.Contains("default password", ErrorConstants.GetServerErrorText((int)ErrorCode.DEF_PASSWORD, "x"));
                Assert.Equal("server message", ErrorConstants.GetServerErrorText(4242, "server message"));
            }
        }

        [Fact]
        public async Task UnreachableServerGivesNoTextsAndNoPasswordChange()
        {
            using (var program = new ProgramFixture())
            using (new TestKey())
            {
                await program.RegisterAsync();
                Assert.Equal(200, (await ServicesHolder.RESTService.LoginAsync("alice", "pw1", TestKey.Serial, "")).Value<int>("serverCode"));
                program.Server.Dispose();

                // Once the server is stopped, no language JSON comes back, only null. The password
                // change is reported through a non-200 code and a message, not an exception.
                Assert.Null(await ServicesHolder.RESTService.GetMultiLangJson());
                var reply = await ServicesHolder.RESTService.ChangePasswordAsync("pw1", "pw2");
                Assert.NotEqual(200, reply.Value<int>("serverCode"));
                Assert.NotEmpty(reply.Value<string>("message"));
            }
        }

        [Fact]
        public async Task RememberedLoginNameIsRestoredAndForgotten()
        {
            using (new ProgramFixture())
            {
                await ConfigManager.Current.SaveLoginInfoAsync(true, "alice", "s3cretPassword");
                Assert.True(ConfigManager.Current.GetSaveLoginInfo(out var name, out _));
                Assert.Equal("alice", name);
                // The saved login.json under IstLocalDir must not contain the password as plain
                // text.
                Assert.DoesNotContain("s3cretPassword", File.ReadAllText(Path.Combine(ConfigManager.IstLocalDir, "setting", "login.json")));

                await ConfigManager.Current.SaveLoginInfoAsync(false, "alice", "s3cretPassword");
                Assert.False(ConfigManager.Current.GetSaveLoginInfo(out _, out _));
            }
        }

        [Fact]
        public async Task ServerSettingChangesReachTheDriveAndLocalSwitchesStay()
        {
            using (var program = new ProgramFixture())
            using (new TestKey())
            {
                await SignIn(program);
                var desktop = ServicesHolder.DesktopServices;
                var volume = desktop.Core.CoreSetting.VolumeSettings;

                // The account tab's switch, while the server's copy stays as it was.
                ConfigManager.Current.CurrentUserSetting.CBEncryptionFileOnly = true;
                desktop.UpdateEncConfig(true, volume.IsEncFileName);
                // The pause lets background work run for over six seconds, so the asserts below
                // show that the local switch and the volume flag were not overwritten meanwhile.
                Thread.Sleep(6500);
                Assert.True(ConfigManager.Current.CurrentUserSetting.CBEncryptionFileOnly);
                Assert.True(volume.IsShowEncFileOnly);

                UserSetting published = null;
                var receiver = new object();
                // Captures the UserSetting published on UserSetting_Update after the server-side
                // account change. The receiver is unregistered right after, so later messages
                // cannot overwrite published.
                Messenger.Default.Register<UserSetting>(receiver, Message.Update.UserSetting_Update, o => published = o);
                program.SetAccountValue("alice", "forbidden_file_extension", "exe,bat");
                WaitFor(() => published != null);
                Messenger.Default.Unregister(receiver);
                Assert.Same(published, ConfigManager.Current.CurrentUserSetting);
                // The drive's own list, which its file creation checks.
                Assert.True(desktop.IsDeniedFileExtension(".bat"));
                // The server-driven update resets the encryption-only flag that the local switch
                // had set.
                Assert.False(volume.IsShowEncFileOnly);
            }
        }

        [Fact]
        public async Task SignOutClearsTheTabs()
        {
            using (var program = new ProgramFixture())
            using (new TestKey())
            {
                await program.RegisterAsync();
                // The extension is set on the account before login, so the setting downloaded at
                // sign-in already holds it.
                program.SetAccountValue("alice", "forbidden_file_extension", "exe");
                Assert.Equal(200, (await new LoginViewModel { LoginName = "alice", Password = "pw1" }.Login()).Value<int>("serverCode"));
                var blacklists = new TabBlacklistsViewModel();
                Assert.Equal(new[] { "exe" }, blacklists.FiletypeList);

                new AppBootStrap().Signout();
                Assert.Null(ConfigManager.Current.CurrentUserSetting);
                // The same view model instance empties after sign-out, so it follows the current
                // user setting rather than keeping its first copy.
                Assert.Empty(blacklists.FiletypeList);
            }
        }

        [Fact]
        public async Task OverlayListFollowsTheLocations()
        {
            using (var program = new ProgramFixture())
            using (new TestKey())
            {
                await SignIn(program);
                var folder = Path.Combine(TempDir.Create(), "Docs");
                Directory.CreateDirectory(folder);
                DesktopLocationManager.Instance.AddCustomDesktopLocation(folder, true);

                // The overlay list lives in the volume's special folder. An enabled location adds
                // one line with name, path and Enabled=1, separated by ";;".
                var db = Path.Combine(ServicesHolder.DesktopServices.Core.CoreSetting.VolumeSettings.SpecailFolderPath, IconOverlayManager.DbFileName);
                Assert.Contains($"Name=Docs;;Path={folder};;Enabled=1", File.ReadAllLines(db));
            }
        }
    }
}
