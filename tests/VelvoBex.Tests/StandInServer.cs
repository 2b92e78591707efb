/*
 * Wraps AccountServer for tests. The constructor picks the port, places the accounts file in a new
 * temp folder and starts serving; Dispose stops it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VelvoBex.StandInServer;

namespace VelvoBex.Tests
{
    /// <summary>
    /// The account server stand-in on a free port with an empty, temporary accounts file.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly AccountServer server;

        public StandInServer(int port = 0)
        {
            // A port of 0 means FreePort chooses one.
            Port = port == 0 ? FreePort() : port;
            UsersFile = Path.Combine(TempDir.Create(), "users.json");
            server = new AccountServer(Port, UsersFile);
            server.Start();
        }

        public int Port { get; }
        public string UsersFile { get; }
        public string LogFile => server.LogFile;
        public string Prefix => $"http://127.0.0.1:{Port}/wp-json";

        public static int FreePort()
        {
            // Binding to port 0 lets the OS assign a free loopback port, which is read back and
            // then released.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => server.Stop();
    }
}
