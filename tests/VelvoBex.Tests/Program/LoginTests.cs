using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelvoBex.Commons;
using VelvoBex.Services;
using VelvoBex.ViewModel;
using Xunit;

namespace VelvoBex.Tests.Program
{
    public class LoginTests
    {
        /// <summary>
        /// The defaults match those of ProgramFixture.RegisterAsync, so a plain Login() signs in to
        /// the account just registered.
        /// </summary>
        private static Task<Newtonsoft.Json.Linq.JObject> Login(string password = "pw1")
        {
            return new LoginViewModel { LoginName = "alice", Password = password }.Login();
        }

        [Fact]
        public async Task RegisteredAccountSignsInAndMountsTheDrive()
        {
            using (var program = new ProgramFixture())
            using (new TestKey())
            {
                await program.RegisterAsync();
                var reply = await Login();
                Assert.Equal(200, reply.Value<int>("serverCode"));

                var desktop = ServicesHolder.DesktopServices;
                Assert.True(desktop.LocationService.FileSystemService.IsVolumeMounted);
                Assert.Equal("alice", ConfigManager.Current.CurrentUserSetting.Username);
                var db = Path.Combine(desktop.Core.CoreSetting.VolumeSettings.SpecailFolderPath, IconOverlayManager.DbFileName);
                Assert.Equal(desktop.Core.CoreSetting.VolumeSettings.DriveLetter, File.ReadLines(db).First());
            }
        }

        [Fact]
        public async Task NoKeyUnregisteredKeyAndWrongPasswordAreRefused()
        {
            using (var program = new ProgramFixture())
            {
                await program.RegisterAsync();
                TestKey.Unplug();
                // With no key plugged in, sign-in fails with USB_NOT_FOUND1 before any password
                // check.
                Assert.Equal((int)ErrorCode.USB_NOT_FOUND1, (await Login()).Value<int>("serverCode"));

                using (new TestKey(register: 10))
                {
                    Assert.Equal((int)ErrorCode.DEF_PASSWORD, (await Login()).Value<int>("serverCode"));
                }
                using (new TestKey())
                {
                    // A wrong password gives 1001, and no core is created.
                    Assert.Equal(1001, (await Login("wrong")).Value<int>("serverCode"));
                    Assert.Null(ServicesHolder.DesktopServices.Core);
                }
            }
        }

        [Fact]
        public async Task UnreachableServerIsToldInTheSignInError()
        {
            using (var program = new ProgramFixture())
            using (new TestKey())
            {
                // The server is disposed before signing in, so the request gets no answer: the
                // code is 610, and its error text says the server could not be reached.
                program.Server.Dispose();
                var reply = await Login();
                Assert.Equal(610, reply.Value<int>("serverCode"));
                Assert.Contains("could not be reached", ErrorConstants.GetServerErrorText(610, reply.Value<string>("message")));
            }
        }
    }
}
