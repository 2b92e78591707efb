/*
 * Calls ServerRequest directly against a new StandInServer for each test, so every test starts
 * with an empty accounts file. Registered creates the account and returns the same request object,
 * whose sign-in state (UserID, DeviceID, UserName) later calls rely on. The access token sits in
 * the static ServerConnect.AccessToken, where it can be overwritten to test a refused token.
 * Replies are judged by their serverCode.
 */
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VelvoBex.Core.Connection;
using VelvoBex.Core.Enitity;
using Xunit;

namespace VelvoBex.Tests.Server
{
    public class ServerRequestTests
    {
        private const string Serial = TestKey.Serial;

        private static async Task<ServerRequest> Registered(StandInServer server, string name = "alice", string password = "pw1")
        {
            var request = new ServerRequest(server.Prefix, "v2", null);
            // Registers with the key's serial and 0 as the last argument. A non-200 reply fails
            // the calling test here.
            var reply = await request.RegisterUser(name, name + "@example.org", password, "Alice", "Smith", "1234", Serial, "", null, 0);
            Assert.Equal(200, reply.Value<int>("serverCode"));
            return request;
        }

        [Fact]
        public async Task RegisteredAccountSignsIn()
        {
            using (var server = new StandInServer())
            {
                var request = await Registered(server);
                var reply = await request.SignIn("alice", "pw1", Serial, "51.5,-0.1");
                Assert.Equal(200, reply.Value<int>("serverCode"));
                Assert.True(request.UserID > 0);
                Assert.True(request.DeviceID > 0);
                Assert.Equal("alice", request.UserName);
                Assert.False(string.IsNullOrEmpty(ServerConnect.AccessToken));
                // The accounts file must not contain the password as plain text.
                Assert.DoesNotContain("pw1", File.ReadAllText(server.UsersFile));
            }
        }

        /// <summary>
        /// A wrong password gives 1001, an unknown serial 1013 and an empty serial 1012. Each
        /// refusal must leave UserName unset.
        /// </summary>
        [Theory]
        [InlineData("wrong", Serial, 1001)]
        [InlineData("pw1", "9099999999999", 1013)]
        [InlineData("pw1", "", 1012)]
        public async Task SignInRefusalsCarryTheServersCode(string password, string serial, int code)
        {
            using (var server = new StandInServer())
            {
                var request = await Registered(server);
                var reply = await request.SignIn("alice", password, serial, "");
                Assert.Equal(code, reply.Value<int>("serverCode"));
                Assert.Null(request.UserName);
            }
        }

        [Fact]
        public async Task UnreachableServerGives610()
        {
            // FreePort returns a port whose listener has already been stopped, so nothing answers
            // and the client reports 610.
            var request = new ServerRequest($"http://127.0.0.1:{StandInServer.FreePort()}/wp-json", "v2", null);
            var reply = await request.SignIn("alice", "pw1", Serial, "");
            Assert.Equal(610, reply.Value<int>("serverCode"));
        }

        [Fact]
        public async Task SettingsNeedASignInAndConvert()
        {
            using (var server = new StandInServer())
            {
                var request = await Registered(server);
                // Before any sign-in, the settings call answers 600.
                Assert.Equal(600, (await request.DownloadSetting()).Value<int>("serverCode"));

                await request.SignIn("alice", "pw1", Serial, "");
                var reply = await request.DownloadSetting();
                Assert.Equal(200, reply.Value<int>("serverCode"));
                // The reply's data converts to a UserSetting whose display name joins the first
                // and last names given at registration.
                var setting = UserSetting.ToUserSetting(reply.Value<JObject>("data"));
                Assert.Equal("alice", setting.Username);
                Assert.Equal(Serial, setting.DeviceSN);
                Assert.Equal("none", setting.LicenseType);
                Assert.Equal("Alice Smith", setting.DisplayName);

                // Replacing the token after a good sign-in makes the next download fail with 1002.
                ServerConnect.AccessToken = "forged";
                Assert.Equal(1002, (await request.DownloadSetting()).Value<int>("serverCode"));
            }
        }

        [Fact]
        public async Task LicenceRegistrationIsRefusedAndTheShortFormAttachesAKey()
        {
            using (var server = new StandInServer())
            {
                var request = new ServerRequest(server.Prefix, "v2", null);
                // A registration carrying licence text and 1 as its last argument is refused with
                // 1006.
                var licensed = await request.RegisterUser("bob", "bob@example.org", "pw", "Bob", "B", "1", Serial, "LIC-1", null, 1);
                Assert.Equal(1006, licensed.Value<int>("serverCode"));

                await Registered(server);
                var other = "9011111111111";
                // The short form attaches a second serial to the account registered under that
                // e-mail, and that serial can then sign in. An unknown e-mail gives 1005.
                Assert.Equal(200, (await request.RegisterUser("alice@example.org", "1234", other, "", 0)).Value<int>("serverCode"));
                Assert.Equal(1005, (await request.RegisterUser("nobody@example.org", "1234", other, "", 0)).Value<int>("serverCode"));
                Assert.Equal(200, (await request.SignIn("alice", "pw1", other, "")).Value<int>("serverCode"));
            }
        }

        [Fact]
        public async Task ChangedPasswordReplacesTheOldOne()
        {
            using (var server = new StandInServer())
            {
                var request = await Registered(server);
                await request.SignIn("alice", "pw1", Serial, "");
                // A wrong current password gives 1003 and leaves the password unchanged, as the
                // 200 for pw1 on the next line shows.
                Assert.Equal(1003, (await request.ChangePassword("nope", "pw2")).Value<int>("serverCode"));
                Assert.Equal(200, (await request.ChangePassword("pw1", "pw2")).Value<int>("serverCode"));

                // A separate request signs in from scratch, so the checks do not depend on the
                // first request's state.
                var fresh = new ServerRequest(server.Prefix, "v2", null);
                Assert.Equal(1001, (await fresh.SignIn("alice", "pw1", Serial, "")).Value<int>("serverCode"));
                Assert.Equal(200, (await fresh.SignIn("alice", "pw2", Serial, "")).Value<int>("serverCode"));
            }
        }

        [Fact]
        public async Task LogReachesTheServerAndTextsComeBack()
        {
            using (var server = new StandInServer())
            {
                var request = await Registered(server);
                await request.SignIn("alice", "pw1", Serial, "");
                var reply = await request.UpLoadLog(new System.Collections.Generic.List<Parameters> { new Parameters("ULG", @"C:\a\b.txt") });
                Assert.Equal("success", reply.Value<string>("result"));
                // The server log stores the path with forward slashes in place of backslashes.
                Assert.Contains("C:/a/b.txt", File.ReadAllText(server.LogFile));

                var lang = JObject.Parse(await request.GetMultiLangJson());
                // Language texts come back keyed by the code as a string, each holding one text
                // per language such as "en".
                Assert.False(string.IsNullOrEmpty(lang["1013"].Value<string>("en")));
            }
        }
    }
}
