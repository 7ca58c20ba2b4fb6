/*
 * Runs the offline cache from the command line. It registers the five read-only tables and the one
 * writable selection table, loads what is stored, syncs, and prints every table. Given a schedule
 * item id, it toggles that selection and syncs again. Each sync becomes a blocking call: the
 * program waits on an event that the SyncCompleted handler sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Elrivan.Ux;
using Elrivan.Ux.Model;
using Microsoft.Synchronization.Offline;

namespace Planner
{
    /// <summary>
    /// Loads the planner's cache, syncs it with the service and prints its tables; given a schedule item id,
    /// adds that session to the user's selections, or deletes it if it is there, and syncs again.
    /// Usage: Planner &lt;service address&gt; json|odata [schedule item id]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 means a usage error: fewer than two arguments, a format other than json
            // or odata, or a third argument that is not a GUID.
            if (args.Length < 2 || (args[1] != "json" && args[1] != "odata") || (args.Length > 2 && !Guid.TryParse(args[2], out _)))
            {
                Console.Error.WriteLine("usage: Planner <service address> json|odata [schedule item id]");
                return 2;
            }

            bool isOdata = args[1] == "odata";
            OfflineDataCache cache;
            try
            {
                // The format is part of the cache name, so a json run and an odata run get
                // different caches.
                cache = new OfflineDataCache("planner-" + args[1], new Uri(args[0]), isOdata);
            }
            catch (OfflineCacheException e)
            {
                // only one cache at a time may use the store, as the app tells its user
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            cache.AddReadOnlyTable<DbSpeaker>("speaker", s => s.SpeakerID);
            cache.AddReadOnlyTable<DbScheduleItem>("scheduleitem", s => s.ScheduleItemID);
            // A relationship row has no single id, so its key is the text of its two ids joined.
            cache.AddReadOnlyTable<DbScheduleItemSpeakerRelationship>("scheduleitemspeakerrelationship", s => s.ScheduleItemID.ToString() + s.SpeakerID.ToString());
            cache.AddReadOnlyTable<DbTag>("tag", s => s.TagID);
            cache.AddReadOnlyTable<DbScheduleItemTagRelationship>("scheduleitemtagrelationship", s => s.ScheduleItemID.ToString() + s.TagID.ToString());
            // This is the only writable table. Its key is the schedule item id, the same id the
            // toggle below looks up.
            cache.AddTable<DbScheduleItemSelection>("scheduleitemselection", s => s.ScheduleItemID);

            // An AutoResetEvent lets one completed sync release one wait and then resets by
            // itself, ready for the next Sync call.
            AutoResetEvent synced = new AutoResetEvent(false);
            cache.SyncCompleted += delegate(object o, SyncCompleteEventArgs e)
            {
                Console.WriteLine(e.SyncSucceeded
                    ? "Synced: " + e.ChangesUploaded + " uploaded, " + e.ChangesDownloaded + " downloaded"
                    : "Sync failed: " + e.Exception.Message);
                synced.Set();
            };

            ManualResetEvent loaded = new ManualResetEvent(false);
            // The callback only signals. EndLoad is called after the wait to finish the load, as
            // the Begin/End pattern requires.
            IAsyncResult load = cache.BeginLoad(new UserContext("Anonymous"), r => loaded.Set(), null);
            loaded.WaitOne();
            cache.EndLoad(load);

            // The first sync pulls the service's data before printing, so even an empty cache
            // prints the rows it downloaded.
            Sync(cache, synced);
            Print<DbSpeaker>(cache, "speaker");
            Print<DbScheduleItem>(cache, "scheduleitem");
            Print<DbScheduleItemSpeakerRelationship>(cache, "scheduleitemspeakerrelationship");
            Print<DbTag>(cache, "tag");
            Print<DbScheduleItemTagRelationship>(cache, "scheduleitemtagrelationship");
            Print<DbScheduleItemSelection>(cache, "scheduleitemselection");

            if (args.Length > 2)
            {
                Guid id = new Guid(args[2]);
                // If a selection already exists for the id, this run deletes it; if not, it adds
                // one. So running twice with the same id restores the starting state.
                DbScheduleItemSelection selection = cache.GetTable<DbScheduleItemSelection>("scheduleitemselection").FirstOrDefault(s => s.ScheduleItemID == id);
                if (selection == null)
                {
                    Console.WriteLine("Adding the selection " + id);
                    cache.AddItem("scheduleitemselection", new DbScheduleItemSelection { ScheduleItemID = id });
                }
                else
                {
                    Console.WriteLine("Deleting the selection " + id);
                    selection.Delete();
                }

                // The second sync uploads the added or deleted selection before the table is
                // printed again.
                Sync(cache, synced);
                Print<DbScheduleItemSelection>(cache, "scheduleitemselection");
            }

            // let the cache finish writing what it downloaded to isolated storage
            Thread.Sleep(500);
            cache.Dispose();
            return 0;
        }

        private static void Sync(OfflineDataCache cache, AutoResetEvent synced)
        {
            // forget a sync that completed after an earlier wait gave up
            synced.Reset();
            cache.SyncChanges();
            // Thirty seconds with no SyncCompleted is reported as no network. The sync may still
            // complete later, which is why Sync resets the event before it starts.
            if (!synced.WaitOne(TimeSpan.FromSeconds(30)))
            {
                Console.WriteLine("No sync: the network is not available");
            }
        }

        private static void Print<T>(OfflineDataCache cache, string tableName)
        {
            List<T> rows = cache.GetTable<T>(tableName).ToList();
            Console.WriteLine(tableName + ": " + rows.Count + " rows");
            foreach (T row in rows)
            {
                // Reflection prints every public property as Name=value, so the output follows the
                // model classes without code for each table.
                Console.WriteLine("  " + string.Join(", ", typeof(T).GetProperties().Select(p => p.Name + "=" + p.GetValue(row, null))));
            }
        }
    }
}
