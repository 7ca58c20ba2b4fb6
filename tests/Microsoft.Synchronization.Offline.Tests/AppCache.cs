/*
 * Builds and loads an offline data cache the way the app does, for the tests to share. Create
 * registers five read-only tables and one writable selections table, Open adds a blocking Load for
 * a given user, Settle waits until queued dispatcher and thread-pool work has run, and ToUpload
 * reads back what the selections table would send. Tests call Create or Open, make changes, call
 * Settle before disposing or inspecting stored files, and take a fresh NewPath per test, since a
 * path in use by one cache is refused to another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Elrivan.Ux;
using Elrivan.Ux.Model;
using Microsoft.Synchronization.Offline;
using Xunit;

namespace Microsoft.Synchronization.Offline.Tests
{
    /// <summary>
    /// The cache as the app's Controller makes and loads it
    /// </summary>
    internal static class AppCache
    {
        /// <summary>
        /// Both the table registration and the lookup in the upload changes use this name, so it
        /// must match the key that AddChanges writes into changes.Data.
        /// </summary>
        public const string Selections = "scheduleitemselection";

        public static string NewPath()
        {
            // "N" gives 32 hex digits with no hyphens, so each call yields a distinct folder name.
            return "test" + Guid.NewGuid().ToString("N");
        }

        public static OfflineDataCache Create(string path, Uri service, bool isOdata)
        {
            OfflineDataCache cache = new OfflineDataCache(path, service, isOdata);
            // Tables must be registered before Load; CacheTests shows AddTable after Load throws,
            // and AddItem on a read-only table is refused.
            cache.AddReadOnlyTable<DbSpeaker>("speaker", s => s.SpeakerID);
            cache.AddReadOnlyTable<DbScheduleItem>("scheduleitem", s => s.ScheduleItemID);
            // A relationship row has no single id, so its key is the two ids' strings joined.
            cache.AddReadOnlyTable<DbScheduleItemSpeakerRelationship>("scheduleitemspeakerrelationship", s => s.ScheduleItemID.ToString() + s.SpeakerID.ToString());
            cache.AddReadOnlyTable<DbTag>("tag", s => s.TagID);
            cache.AddReadOnlyTable<DbScheduleItemTagRelationship>("scheduleitemtagrelationship", s => s.ScheduleItemID.ToString() + s.TagID.ToString());
            // The only writable table; its added and deleted rows are what ToUpload returns.
            cache.AddTable<DbScheduleItemSelection>(Selections, s => s.ScheduleItemID);
            return cache;
        }

        public static OfflineDataCache Open(string path, Uri service, bool isOdata, string user)
        {
            OfflineDataCache cache = Create(path, service, isOdata);
            Load(cache, new UserContext(user));
            return cache;
        }

        public static void Load(OfflineDataCache cache, IUserContext user)
        {
            // the callback runs on the dispatcher after all that Load queued there
            ManualResetEvent loaded = new ManualResetEvent(false);
            // The callback only signals; EndLoad runs afterwards on the test thread, and the
            // ten-second wait makes a stalled load fail the assertion instead of hanging the test.
            IAsyncResult result = cache.BeginLoad(user, r => loaded.Set(), null);
            Assert.True(loaded.WaitOne(10000));
            cache.EndLoad(result);
        }

        /// <summary>
        /// Waits for the work that the cache has queued on the dispatcher and the thread pool
        /// </summary>
        public static void Settle()
        {
            ManualResetEvent done = new ManualResetEvent(false);
            // The dispatcher runs queued items in order, so when this no-op runs, everything
            // queued before it has run too.
            Deployment.Current.Dispatcher.BeginInvoke(() => done.Set());
            Assert.True(done.WaitOne(5000));
            // PendingWorkItemCount counts only queued items; the sleep after it gives items
            // already taken by a pool thread time to finish.
            Assert.True(SpinWait.SpinUntil(() => ThreadPool.PendingWorkItemCount == 0, 5000));
            Thread.Sleep(200);
        }

        /// <summary>
        /// The selections that the next sync would upload
        /// </summary>
        public static List<ChangeWrapper<DbScheduleItemSelection>> ToUpload(OfflineDataCache cache)
        {
            // A fresh change set filled from the selections table alone, so only its pending
            // uploads appear.
            ODataServiceChanges changes = new ODataServiceChanges();
            cache.Tables[Selections].AddChanges(changes);
            List<object> items;
            // With nothing pending the table adds no entry, so an empty list is returned and tests
            // can assert emptiness.
            return changes.Data.TryGetValue(Selections, out items)
                ? items.Cast<ChangeWrapper<DbScheduleItemSelection>>().ToList()
                : new List<ChangeWrapper<DbScheduleItemSelection>>();
        }
    }
}
