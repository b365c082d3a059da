// Stand-in for the mod's web-app backend: not the real service. Starts the server on
// 127.0.0.1:<port> (default 8787) with the key TRADENETWORK_BACKEND_KEY (default "dev-key").
using System;

namespace TradeNetwork.Backend
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8787;
            string key = Environment.GetEnvironmentVariable("TRADENETWORK_BACKEND_KEY") ?? "dev-key";
            var server = new BackendServer(port, key);
            server.Start();
            Console.WriteLine($"Stand-in backend listening on {server.Url} (Ctrl+C stops it)");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
