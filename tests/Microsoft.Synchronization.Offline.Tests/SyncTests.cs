/*
 * Runs an OfflineDataCache against a Service over loopback HTTP, most tests once for the OData
 * address and once for the JSON one. Each test opens a cache at a new path, attaches a SyncWatcher
 * before asking for a sync, then waits for the completion event and checks change counts, table
 * contents and server rows. Others cover a wrong path taking the cache offline, a server that
 * answers 403, a restart of both cache and server, background sync on an interval and sync after
 * an update. Most tests call AppCache.Settle before disposing the cache.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Elrivan.Ux.Model;
using Xunit;

namespace Microsoft.Synchronization.Offline.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// The watcher must already be attached, or the completion of this sync is not queued; the
        /// wait then times out after 20 seconds.
        /// </summary>
        private static SyncCompleteEventArgs Sync(OfflineDataCache cache, SyncWatcher watcher)
        {
            cache.SyncChanges();
            return watcher.Next();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FirstSyncFillsTheTables(bool isOdata)
        {
            using (Service service = new Service(3))
            {
                OfflineDataCache cache = AppCache.Open(AppCache.NewPath(), service.Address(isOdata), isOdata, "alice");
                SyncCompleteEventArgs result = Sync(cache, new SyncWatcher(cache));

                Assert.True(result.SyncSucceeded, Convert.ToString(result.Exception));
                // 3 speakers plus one session, two relationship rows and one tag; the empty
                // selections table adds nothing.
                Assert.Equal(3 + 4, result.ChangesDownloaded);
                Assert.Equal(3, cache.GetTable<DbSpeaker>("speaker").Count());
                Assert.Single(cache.GetTable<DbTag>("tag"));
                Assert.Single(cache.GetTable<DbScheduleItemSpeakerRelationship>("scheduleitemspeakerrelationship"));
                Assert.Single(cache.GetTable<DbScheduleItemTagRelationship>("scheduleitemtagrelationship"));
                DbScheduleItem session = cache.GetTable<DbScheduleItem>("scheduleitem").Single();
                Assert.Equal(Service.SessionId, session.ScheduleItemID);
                // Compared after ToUniversalTime, so only the instant must match, not the
                // DateTimeKind the cache returns.
                Assert.Equal(Service.SessionStart, session.StartTime.ToUniversalTime());
                Assert.Equal("Offline First", session.Title);
                // Location is null in the data file, and the null must come back as null.
                Assert.Null(session.Location);
                AppCache.Settle();
                cache.Dispose();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SelectionIsUploadedAndDeleted(bool isOdata)
        {
            using (Service service = new Service(1))
            {
                OfflineDataCache cache = AppCache.Open(AppCache.NewPath(), service.Address(isOdata), isOdata, "alice");
                SyncWatcher watcher = new SyncWatcher(cache);
                Sync(cache, watcher);
                string clientId = cache.ClientInfo.ClientId;

                Guid other = Guid.NewGuid();
                cache.AddItem(AppCache.Selections, new DbScheduleItemSelection { ScheduleItemID = Service.SessionId });
                cache.AddItem(AppCache.Selections, new DbScheduleItemSelection { ScheduleItemID = other });
                SyncCompleteEventArgs uploaded = Sync(cache, watcher);
                Assert.True(uploaded.SyncSucceeded);
                // The two selections added just before are the only pending changes.
                Assert.Equal(2, uploaded.ChangesUploaded);
                Assert.True(service.HoldsSelection(clientId, Service.SessionId));
                Assert.True(service.HoldsSelection(clientId, other));
                // A successful upload leaves nothing pending.
                Assert.Empty(AppCache.ToUpload(cache));

                // Only the local row is deleted; the next sync must remove it on the server and
                // keep the other selection in both places.
                cache.GetTable<DbScheduleItemSelection>(AppCache.Selections).Single(s => s.ScheduleItemID == Service.SessionId).Delete();
                Assert.True(Sync(cache, watcher).SyncSucceeded);
                Assert.False(service.HoldsSelection(clientId, Service.SessionId));
                Assert.Equal(other, cache.GetTable<DbScheduleItemSelection>(AppCache.Selections).Single().ScheduleItemID);
                Assert.Empty(AppCache.ToUpload(cache));
                AppCache.Settle();
                cache.Dispose();
            }
        }

        [Fact]
        public void ManyRowsArriveOverSeveralAnswers()
        {
            using (Service service = new Service(250))
            {
                OfflineDataCache cache = AppCache.Open(AppCache.NewPath(), service.Address(true), true, "alice");
                SyncCompleteEventArgs result = Sync(cache, new SyncWatcher(cache));

                Assert.True(result.SyncSucceeded);
                // 250 speakers plus the 4 other rows must all arrive within a single completed
                // sync.
                Assert.Equal(250 + 4, result.ChangesDownloaded);
                Assert.Equal(250, cache.GetTable<DbSpeaker>("speaker").Count());
                AppCache.Settle();
                cache.Dispose();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RestartedCacheKeepsRowsAndAnchor(bool isOdata)
        {
            // Kept so the second Open uses the same local store.
            string path = AppCache.NewPath();
            // Not in a using block, because the server is stopped and restarted partway through.
            Service service = new Service(2);
            OfflineDataCache cache = AppCache.Open(path, service.Address(isOdata), isOdata, "alice");
            Sync(cache, new SyncWatcher(cache));
            string anchor = cache.Anchor;
            AppCache.Settle();
            cache.Dispose();
            // The server is down while the cache is reopened, so the checks below read only local
            // data.
            service.Dispose();

            // Address still works after Dispose because it only formats the saved Port.
            cache = AppCache.Open(path, service.Address(isOdata), isOdata, "alice");
            Assert.Equal(anchor, cache.Anchor);
            Assert.Equal(2, cache.GetTable<DbSpeaker>("speaker").Count());
            Assert.Equal(Service.SessionStart, cache.GetTable<DbScheduleItem>("scheduleitem").Single().StartTime.ToUniversalTime());

            // Rebinds the same Port over the same Store, so the reopened cache reaches it at its
            // original address.
            service.Start();
            SyncCompleteEventArgs result = Sync(cache, new SyncWatcher(cache));
            Assert.True(result.SyncSucceeded);
            // With the anchor kept from the first sync, nothing is downloaded again.
            Assert.Equal(0, result.ChangesDownloaded);
            AppCache.Settle();
            cache.Dispose();
            service.Dispose();
        }

        [Fact]
        public void NotFoundMakesTheCacheOffline()
        {
            using (Service service = new Service(1))
            {
                // The real port with a path the server does not serve, so the request is refused
                // by the server, not the network.
                OfflineDataCache cache = AppCache.Open(AppCache.NewPath(), new Uri("http://127.0.0.1:" + service.Port + "/missing/"), true, "alice");
                SyncWatcher watcher = new SyncWatcher(cache);
                // A new cache starts online, so the later false reflects the failed sync.
                Assert.True(cache.IsOnline);

                SyncCompleteEventArgs result = Sync(cache, watcher);

                Assert.False(result.SyncSucceeded);
                Assert.False(cache.IsOnline);
                bool online;
                // The status change must also be raised, and it must carry false.
                Assert.True(watcher.OnlineChanges.TryTake(out online, TimeSpan.FromSeconds(20)), "no online status change");
                Assert.False(online);
                cache.Dispose();
            }
        }

        [Fact]
        public void ForbiddenStopsSyncing()
        {
            // Incremented on the listener thread with Interlocked and read on the test thread.
            int requests = 0;
            HttpListener listener = new HttpListener();
            int port = Service.FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Answers every request with 403; GetContext throws once the listener is closed, which
            // ends the thread.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        Interlocked.Increment(ref requests);
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();

            ForbiddenUser user = new ForbiddenUser();
            // Create and Load are used with a custom user, so that authentication failures can be
            // counted.
            OfflineDataCache cache = AppCache.Create(AppCache.NewPath(), new Uri("http://127.0.0.1:" + port + "/odata/"), true);
            AppCache.Load(cache, user);
            SyncWatcher watcher = new SyncWatcher(cache);

            Assert.False(Sync(cache, watcher).SyncSucceeded);
            // The 403 is reported to the user context exactly once.
            Assert.Equal(1, user.Failures);

            // After the failure, another sync request raises no completion within 500 ms and sends
            // nothing, so the request count stays at 1.
            cache.SyncChanges();
            Assert.False(watcher.Completed.TryTake(out _, 500));
            Assert.Equal(1, requests);
            cache.Dispose();
            // Closing the listener makes the blocked GetContext throw and stops the thread.
            listener.Close();
        }

        /// <summary>
        /// Adds nothing to requests and counts AuthenticationFailed calls.
        /// </summary>
        private class ForbiddenUser : IUserContext
        {
            public int Failures;

            public string UserId
            {
                get { return "alice"; }
            }

            public string GetUriAuthenticationParameters()
            {
                return "user=alice";
            }

            public void AddAuthenticationToRequest(HttpWebRequest request)
            {
            }

            public void AuthenticationFailed()
            {
                Failures++;
            }
        }

        [Fact]
        public void BackgroundSyncRunsAtOnceAndOnItsInterval()
        {
            using (Service service = new Service(1))
            {
                OfflineDataCache cache = AppCache.Open(AppCache.NewPath(), service.Address(true), true, "alice");
                SyncWatcher watcher = new SyncWatcher(cache);
                // Stopping a background sync that was never started throws.
                Assert.Throws<InvalidOperationException>(() => cache.StopBackgroundSync());

                cache.StartBackgroundSync(TimeSpan.FromMilliseconds(300));
                // The first run starts at once and downloads the 1 speaker plus 4 rows; the second
                // Next waits for the run the 300 ms interval brings.
                Assert.Equal(1 + 4, watcher.Next().ChangesDownloaded);
                Assert.True(watcher.Next().SyncSucceeded);
                // Starting a second time while background sync is running throws.
                Assert.Throws<InvalidOperationException>(() => cache.StartBackgroundSync(TimeSpan.FromMilliseconds(300)));

                cache.StopBackgroundSync();
                AppCache.Settle();
                cache.Dispose();
            }
        }

        [Fact]
        public void UpdateBringsSyncAfterTheWait()
        {
            using (Service service = new Service(1))
            {
                OfflineDataCache cache = AppCache.Open(AppCache.NewPath(), service.Address(true), true, "alice");
                SyncWatcher watcher = new SyncWatcher(cache);
                Sync(cache, watcher);
                // From here on, an update brings a sync 200 ms later.
                cache.EnableSyncOnUpdate(TimeSpan.FromMilliseconds(200));

                cache.AddItem(AppCache.Selections, new DbScheduleItemSelection { ScheduleItemID = Service.SessionId });

                // The add alone causes a sync that uploads that one selection.
                Assert.Equal(1, watcher.Next().ChangesUploaded);
                Assert.True(service.HoldsSelection(cache.ClientInfo.ClientId, Service.SessionId));

                // a cache disposed before the wait is over syncs no more
                cache.EnableSyncOnUpdate(TimeSpan.FromSeconds(2));
                // The delete is an update, so a sync is scheduled 2 seconds later.
                cache.GetTable<DbScheduleItemSelection>(AppCache.Selections).Single().Delete();
                AppCache.Settle();
                cache.Dispose();
                // Waits 3 seconds, past the 2 second wait, to show that no sync completes after
                // Dispose.
                Assert.False(watcher.Completed.TryTake(out _, 3000));
            }
        }
    }
}
