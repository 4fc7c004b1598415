// STAND-IN server entry: dotnet run --project stubs/AllaVel.Stubs [-- PORT]
using System;
using System.Threading;

namespace AllaVel.Stubs
{
    /// <summary>
    /// Starts the server on the port in args[0], default 5180, then blocks forever.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5180;
            var server = StandInServer.StartAsync(port).GetAwaiter().GetResult();
            Console.WriteLine("stand-in listening on " + server.BaseUrl + "  (set ALLAVEL_STUB_BASE=" + server.BaseUrl + ")");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
