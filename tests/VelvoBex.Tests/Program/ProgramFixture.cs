using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VelvoBex.Services;
using Xunit;

namespace VelvoBex.Tests.Program
{
    /// <summary>
    /// The program's services as its start joins them, against the account server stand-in on
    /// the port that the tests' App.config names, with the program's files in a temporary folder.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        public const int ServerPort = 18733;

        static ProgramFixture()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDir.Create());
        }

        public ProgramFixture()
        {
            Server = new StandInServer(ServerPort);
            ServicesHolder.Init();
        }

        public StandInServer Server { get; }

        public async Task RegisterAsync(string name = "alice", string password = "pw1")
        {
            var reply = await ServicesHolder.RESTService.RegisterUserAsync(name, name + "@example.org", password, "Alice", "Smith", "1234", TestKey.Serial, "", null, 0);
            Assert.Equal(200, reply.Value<int>("serverCode"));
        }

        /// <summary>
        /// Changes an account's setting in the stand-in's file, as the server's owner would.
        /// </summary>
        public void SetAccountValue(string name, string field, JToken value)
        {
            var db = JObject.Parse(File.ReadAllText(Server.UsersFile));
            foreach (JObject user in db["users"])
            {
                if (user.Value<string>("username") == name) user[field] = value;
            }
            File.WriteAllText(Server.UsersFile, db.ToString());
        }

        public void Dispose()
        {
            ServicesHolder.SocketService.Close();
            ServicesHolder.DesktopServices.UnInit();
            ServicesHolder.DongleService.CloseCurrentDev();
            Server.Dispose();
            TestKey.Unplug();
        }
    }
}
