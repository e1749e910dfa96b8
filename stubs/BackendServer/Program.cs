// Starts the backend server stand-in: BackendServer <port> <users.json> [data.json]
using System;
using System.Threading;

namespace BackendServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 0;
            if (args.Length < 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: BackendServer <port> <users.json> [data.json]");
                Environment.Exit(2);
            }
            using var server = new Server(port, args[1], args.Length > 2 ? args[2] : null).Start();
            Console.WriteLine($"Backend stand-in listening on {server.BaseUrl}; point the setting Urls.LocalBackend at it.");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
        }
    }
}
