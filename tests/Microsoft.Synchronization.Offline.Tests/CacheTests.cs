/*
 * Exercises the offline cache's persistence in isolated storage and its guards. Selections added
 * or deleted must come back after a restart, whether the cache replays changes stored one by one
 * or reads a snapshot, and must still be pending upload afterwards. Restart drives that cycle:
 * settle queued work, optionally shorten CacheWriteInterval until a snapshot file alone remains,
 * then dispose and reopen at the same path for the same user. Other tests check that a path
 * belongs to one cache until disposed, that a second user sees nothing of the first, and that
 * calls made at the wrong time or with bad input throw.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using Elrivan.Ux;
using Elrivan.Ux.Model;
using Xunit;

namespace Microsoft.Synchronization.Offline.Tests
{
    public class CacheTests
    {
        /// <summary>
        /// A local port where no sync service is expected to answer, so the cache works from
        /// storage alone.
        /// </summary>
        private static readonly Uri NoService = new Uri("http://127.0.0.1:9/sync/");

        /// <summary>
        /// Closes the cache and opens it again, after its changes were stored one by one or in a snapshot
        /// </summary>
        private static OfflineDataCache Restart(OfflineDataCache cache, bool isOdata, bool snapshot)
        {
            // Lets the change the test made be stored before a snapshot is waited for or the cache
            // is disposed.
            AppCache.Settle();
            if (snapshot)
            {
                // the next tick writes a snapshot, which deletes the changes stored before it
                cache.CacheWriteInterval = TimeSpan.FromMilliseconds(100);
                // Waits up to ten seconds until the numbered files are exactly one, of kind
                // "Collection"; any earlier change files still present keep the wait going.
                Assert.True(SpinWait.SpinUntil(() => StoredFiles(cache.CachePath).SequenceEqual(new[] { "Collection" }), 10000), "no snapshot alone");
                // A long interval again, so no further snapshot is written while the cache settles
                // and closes.
                cache.CacheWriteInterval = TimeSpan.FromMinutes(3);
                AppCache.Settle();
            }

            // Read before Dispose, then reused so the reopened cache reads the same stored files.
            string path = cache.CachePath;
            cache.Dispose();
            return AppCache.Open(path, NoService, isOdata, "alice");
        }

        /// <summary>
        /// The kinds of the numbered files stored in the cache's folder, in the order they were written
        /// </summary>
        private static string[] StoredFiles(string path)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Keeps names starting with a digit, sorts them by name and takes the part after
                // the first dot, so a name such as "12.Collection" gives "Collection".
                return store.GetFileNames(path + "/*").Where(f => char.IsDigit(f[0])).OrderBy(f => f).Select(f => f.Split('.')[1]).ToArray();
            }
        }

        /// <summary>
        /// OData with and without a snapshot, and the other format only with a snapshot.
        /// </summary>
        [Theory]
        [InlineData(true, false)]
        [InlineData(true, true)]
        [InlineData(false, true)]
        public void AddedSelectionSurvivesRestart(bool isOdata, bool snapshot)
        {
            Guid id = Guid.NewGuid();
            OfflineDataCache cache = AppCache.Open(AppCache.NewPath(), NoService, isOdata, "alice");
            cache.AddItem(AppCache.Selections, new DbScheduleItemSelection { ScheduleItemID = id });

            cache = Restart(cache, isOdata, snapshot);

            Assert.Equal(id, cache.GetTable<DbScheduleItemSelection>(AppCache.Selections).Single().ScheduleItemID);
            // The restored row must still be pending upload, as an insert rather than a tombstone.
            var upload = AppCache.ToUpload(cache).Single();
            Assert.Equal(id, upload.Entity.ScheduleItemID);
            Assert.False(upload.IsTombstone);
            cache.Dispose();
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(true, true)]
        [InlineData(false, true)]
        public void DeletedSelectionSurvivesRestart(bool isOdata, bool snapshot)
        {
            Guid id = Guid.NewGuid();
            OfflineDataCache cache = AppCache.Open(AppCache.NewPath(), NoService, isOdata, "alice");
            cache.AddItem(AppCache.Selections, new DbScheduleItemSelection { ScheduleItemID = id });
            // Lets the add be stored on its own before the delete is recorded, so the restart must
            // replay or snapshot both steps.
            AppCache.Settle();
            // Delete is called on the entity itself, not through the cache.
            cache.GetTable<DbScheduleItemSelection>(AppCache.Selections).Single().Delete();

            cache = Restart(cache, isOdata, snapshot);

            // The row has left the table's view, yet its tombstone with the same id still waits
            // for upload.
            Assert.Empty(cache.GetTable<DbScheduleItemSelection>(AppCache.Selections));
            var upload = AppCache.ToUpload(cache).Single();
            Assert.Equal(id, upload.Entity.ScheduleItemID);
            Assert.True(upload.IsTombstone);
            cache.Dispose();
        }

        [Fact]
        public void PathInUseIsRefusedUntilDisposed()
        {
            string path = AppCache.NewPath();
            // Create without Load is enough to claim the path.
            OfflineDataCache first = AppCache.Create(path, NoService, true);

            Assert.Throws<OfflineCacheException>(() => new OfflineDataCache(path, NoService, true));

            first.Dispose();
            // Once the first cache is disposed the path can be taken again; the new cache is
            // disposed at once to free it.
            new OfflineDataCache(path, NoService, true).Dispose();
        }

        [Fact]
        public void AnotherUserStartsEmpty()
        {
            string path = AppCache.NewPath();
            OfflineDataCache cache = AppCache.Open(path, NoService, true, "alice");
            cache.AddItem(AppCache.Selections, new DbScheduleItemSelection { ScheduleItemID = Guid.NewGuid() });
            AppCache.Settle();
            cache.Dispose();

            // Same path, different user: the first user's pending selection is neither visible nor
            // queued for upload.
            cache = AppCache.Open(path, NoService, true, "bob");
            Assert.Empty(cache.GetTable<DbScheduleItemSelection>(AppCache.Selections));
            Assert.Empty(AppCache.ToUpload(cache));
            // Lets the second user's cache be written before it is disposed, so the next open
            // reads that stored state.
            AppCache.Settle();
            cache.Dispose();

            // bob's cache is read from the store now: nothing of alice's is left there
            cache = AppCache.Open(path, NoService, true, "bob");

            Assert.Empty(cache.GetTable<DbScheduleItemSelection>(AppCache.Selections));
            Assert.Empty(AppCache.ToUpload(cache));
            cache.Dispose();
        }

        [Fact]
        public void CacheRefusesMisuse()
        {
            OfflineDataCache cache = AppCache.Create(AppCache.NewPath(), NoService, true);
            // Tables cannot be read before Load.
            Assert.Throws<InvalidOperationException>(() => cache.GetTable<DbTag>("tag"));

            AppCache.Load(cache, new UserContext("alice"));

            // After Load no table can be added, read-only tables refuse items, and a null item is
            // rejected.
            Assert.Throws<OfflineCacheException>(() => cache.AddTable<DbTag>("other", t => t.TagID));
            Assert.Throws<OfflineCacheException>(() => cache.AddItem("tag", new DbTag { TagID = Guid.NewGuid() }));
            Assert.Throws<ArgumentNullException>(() => cache.AddItem<DbScheduleItemSelection>(AppCache.Selections, null));

            // a selection refused for its key changes nothing when it is deleted
            DbScheduleItemSelection added = new DbScheduleItemSelection { ScheduleItemID = Guid.NewGuid() };
            // Same key as the added selection, so the cache refuses it as a duplicate.
            DbScheduleItemSelection refused = new DbScheduleItemSelection { ScheduleItemID = added.ScheduleItemID };
            cache.AddItem(AppCache.Selections, added);
            Assert.Throws<OfflineCacheException>(() => cache.AddItem(AppCache.Selections, refused));
            refused.Delete();
            // Deleting the refused instance leaves the added one, the very same object, in the
            // table.
            Assert.Same(added, cache.GetTable<DbScheduleItemSelection>(AppCache.Selections).Single());
            AppCache.Settle();
            cache.Dispose();
        }
    }
}
