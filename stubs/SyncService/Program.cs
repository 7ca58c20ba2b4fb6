// Stand-in for the conference's sync service (not part of the project): starts SyncServer.
// Usage: SyncService <port> [data file]; the data file is seed.json beside the program unless given.
using System;
using System.IO;
using System.Threading;

namespace SyncService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SyncService <port> [data file]");
                return 2;
            }

            int port = int.Parse(args[0]);
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.json");
            using (SyncServer server = new SyncServer(SyncStore.Load(dataFile), port))
            {
                server.Start();
                Console.WriteLine("Sync service from " + dataFile + " at http://127.0.0.1:" + port + "/json/ and http://127.0.0.1:" + port + "/odata/");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
