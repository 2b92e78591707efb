// Starts the account server stand-in: VelvoBex.StandInServer.exe <port> <users.json>
using System;
using System.Threading;

namespace VelvoBex.StandInServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: VelvoBex.StandInServer.exe <port> <users.json>");
                return 2;
            }
            var server = new AccountServer(port, args[1]);
            server.Start();
            Console.WriteLine($"Account server stand-in on http://127.0.0.1:{port}/wp-json, accounts in {args[1]}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
