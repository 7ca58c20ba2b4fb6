// Stand-in for the conference's sync service (not part of the project): starts SyncServer.
// Usage: SyncService <port> [data file] [app folder]; the data file is seed.json beside the program unless given.
// Given the Silverlight app's build folder (the one holding Elrivan.xap and TestPage.html), it serves the app too.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace SyncService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SyncService <port> [data file] [app folder]");
                return 2;
            }

            int port = int.Parse(args[0]);
            string dataFile = args.Skip(1).FirstOrDefault(a => !Directory.Exists(a)) ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
            string appFolder = args.Skip(1).FirstOrDefault(Directory.Exists);
            using (SyncServer server = new SyncServer(SyncStore.Load(dataFile), port, appFolder))
            {
                server.Start();
                Console.WriteLine("Sync service from " + dataFile + " at http://127.0.0.1:" + port + "/json/ and http://127.0.0.1:" + port + "/odata/");
                if (appFolder != null)
                {
                    Console.WriteLine("The app from " + appFolder + " at http://127.0.0.1:" + port + "/TestPage.html");
                }
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
