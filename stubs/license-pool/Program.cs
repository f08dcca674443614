// Stand-in for the licence pool service: console entry point of the in-memory pool.
using System;
using System.Threading;

namespace LicensePool
{
    public static class Program
    {
        /// <summary>
        /// Usage: LicensePool.exe URL [API-KEY], e.g. mono LicensePool.exe http://127.0.0.1:5080/.
        /// Without a key every request is accepted; with one, Ocp-Apim-Subscription-Key must match.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("Usage: LicensePool.exe URL [API-KEY]   (e.g. http://127.0.0.1:5080/)");
                return 2;
            }

            var prefix = args[0].EndsWith("/") ? args[0] : args[0] + "/";
            var server = new PoolServer(prefix, args.Length > 1 ? args[1] : null);
            server.Start();
            Console.WriteLine("License pool stand-in listening on " + prefix + " (Ctrl+C to stop)");

            // Runs until the process is stopped (Ctrl+C or kill); the pool lives only in memory.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
