/*
 * Builds a small JSON table set, writes it to a temporary file, loads it into a SyncStore and
 * deletes the file, then picks a free loopback port and starts a SyncServer over that store. Tests
 * reach the server through Address and read uploaded selections back from the same Store through
 * HoldsSelection. Start can be called again after Dispose, and it serves the same Store on the
 * same Port, so a restart keeps the rows already held. SyncWatcher turns the cache's completion
 * and online-status events into blocking queues, so tests can wait on them with a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using SyncService;
using Xunit;

namespace Microsoft.Synchronization.Offline.Tests
{
    /// <summary>
    /// The stand-in sync service, started on a free loopback port from a data file that the test writes
    /// </summary>
    internal class Service : IDisposable
    {
        /// <summary>
        /// Key of the single scheduleitem row and of both relationship rows in the data file; tests
        /// compare cached and uploaded rows against it.
        /// </summary>
        public static readonly Guid SessionId = new Guid("7d0c3c3e-8f63-4d0b-9d59-4d3c0b4f2a11");
        /// <summary>
        /// Same instant as the StartTime written into the scheduleitem row, in UTC, so tests can
        /// check that the value survives a sync after ToUniversalTime.
        /// </summary>
        public static readonly DateTime SessionStart = new DateTime(2010, 3, 15, 9, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Shared by every SyncServer built in Start and by HoldsSelection, so it outlives a
        /// Dispose and Start pair.
        /// </summary>
        public readonly SyncStore Store;
        public readonly int Port;
        private SyncServer server;

        public Service(int speakers)
        {
            // A new GUID in "N" form (32 hex digits, no dashes) gives each Service its own file
            // name.
            string dataFile = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(dataFile, DataFile(speakers));
            Store = SyncStore.Load(dataFile);
            // Removed as soon as Load returns; after this the tests use only the loaded Store.
            File.Delete(dataFile);
            // Chosen once, so later Start calls bind the same port and URIs from Address stay
            // valid.
            Port = FreePort();
            Start();
        }

        public Uri Address(bool isOdata)
        {
            return new Uri("http://127.0.0.1:" + Port + (isOdata ? "/odata/" : "/json/"));
        }

        public void Start()
        {
            // A fresh SyncServer is built on every call over the same Store and Port.
            server = new SyncServer(Store, Port);
            server.Start();
        }

        public void Dispose()
        {
            server.Dispose();
        }

        public bool HoldsSelection(string clientId, Guid sessionId)
        {
            // Casts each stored ScheduleItemID to Guid, so a row holding any other type throws
            // InvalidCastException here.
            return Store.Rows(AppCache.Selections, clientId).Any(r => (Guid)r["ScheduleItemID"] == sessionId);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free port; the listener is stopped at once
            // so the caller can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The speakers, one session with its first speaker and a tag, and no selection: speakers + 4 rows
        /// </summary>
        private static string DataFile(int speakers)
        {
            // One tag GUID is shared by the tag row and its relationship row, so the two stay
            // linked.
            Guid tag = Guid.NewGuid();
            // Each speaker gets a new GUID, names First{i} and Last{i}, and a null Bio; for
            // example, 3 speakers give First0 to First2.
            var speakerRows = Enumerable.Range(0, speakers).Select(i => new Dictionary<string, string>
            {
                { "SpeakerID", Guid.NewGuid().ToString() }, { "SpeakerFirstName", "First" + i }, { "SpeakerLastName", "Last" + i }, { "Bio", null },
            }).ToList();
            // Rows per table are speakers, 1, 1, 1, 1 and 0, which is the speakers + 4 that tests
            // expect as downloaded changes; 3 speakers give 7. speakerRows[0] needs at least one
            // speaker, or it throws ArgumentOutOfRangeException.
            var tables = new object[]
            {
                Table("speaker", new[] { "SpeakerID" }, new { SpeakerID = "Guid", SpeakerFirstName = "String", SpeakerLastName = "String", Bio = "String" }, speakerRows),
                Table("scheduleitem", new[] { "ScheduleItemID" },
                    new { ScheduleItemID = "Guid", Title = "String", Location = "String", StartTime = "DateTime", EndTime = "DateTime", PublishedDate = "DateTime" },
                    new[] { new { ScheduleItemID = SessionId.ToString(), Title = "Offline First", Location = (string)null, StartTime = "2010-03-15T09:00:00Z", EndTime = "2010-03-15T10:00:00Z", PublishedDate = "2010-02-01T00:00:00Z" } }),
                Table("scheduleitemspeakerrelationship", new[] { "ScheduleItemID", "SpeakerID" }, new { ScheduleItemID = "Guid", SpeakerID = "Guid" },
                    new[] { new { ScheduleItemID = SessionId.ToString(), SpeakerID = speakerRows[0]["SpeakerID"] } }),
                Table("tag", new[] { "TagID" }, new { TagID = "Guid", TagName = "String" }, new[] { new { TagID = tag.ToString(), TagName = "Workshop" } }),
                Table("scheduleitemtagrelationship", new[] { "ScheduleItemID", "TagID" }, new { ScheduleItemID = "Guid", TagID = "Guid" },
                    new[] { new { ScheduleItemID = SessionId.ToString(), TagID = tag.ToString() } }),
                Table(AppCache.Selections, new[] { "ScheduleItemID" }, new { ScheduleItemID = "Guid" }, new object[0]),
            };
            // Serialized as one object whose tables property holds the six table objects.
            return JsonSerializer.Serialize(new { tables = tables });
        }

        private static object Table(string name, string[] keys, object columns, object rows)
        {
            // The anonymous type's lower-case property names become the JSON keys name, keys,
            // columns and rows.
            return new { name = name, keys = keys, columns = columns, rows = rows };
        }
    }

    /// <summary>
    /// The cache's sync events, as they are raised on the dispatcher
    /// </summary>
    internal class SyncWatcher
    {
        public readonly BlockingCollection<SyncCompleteEventArgs> Completed = new BlockingCollection<SyncCompleteEventArgs>();
        public readonly BlockingCollection<bool> OnlineChanges = new BlockingCollection<bool>();

        public SyncWatcher(OfflineDataCache cache)
        {
            // Handlers are attached here, so a watcher sees only events raised after it was built.
            cache.SyncCompleted += (o, e) => Completed.Add(e);
            cache.OnlineStatusChanged += online => OnlineChanges.Add(online);
        }

        public SyncCompleteEventArgs Next()
        {
            SyncCompleteEventArgs args;
            // Waits up to 20 seconds and fails the test otherwise; each call takes one event, so
            // successive calls return successive syncs in order.
            Assert.True(Completed.TryTake(out args, TimeSpan.FromSeconds(20)), "no sync completed");
            return args;
        }
    }
}
