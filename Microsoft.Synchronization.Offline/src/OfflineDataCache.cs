using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
namespace Microsoft.Synchronization.Offline
{
    public class OfflineDataCache : IDisposable
    {
        /// <summary>
        /// A download batch of exactly this size is taken to mean more changes remain on the
        /// server.
        /// </summary>
        internal const int BatchSize = 100;
        public EventHandler<SyncStartedEventArgs> SyncStarted;
        public EventHandler<SyncCompleteEventArgs> SyncCompleted;
        public OnlineStatusChanged OnlineStatusChanged;
        private Uri serviceAddress;
        private Dictionary<string, OfflineDataCollection> tables;
        private CacheDiskManager diskManager;
        private bool loaded;
        private BackgroundSyncController backgroundSync;
        private bool isAuthenticated;
        private IUserContext userContext;
        private string cachePath;
        private ClientInfo clientInfo;
        private bool isNetworkAvailable;
        private bool isOnline;
        private DispatcherTimer cacheFlushTimer;
        private readonly object syncRoot;
        private bool isOdata;
        private IWebSyncManager syncManager;
        private ManualResetEvent syncEvent;
        private bool disposed;
        private bool syncOnUpdate;
        private TimeSpan syncUpdateWaitTime;
        private DispatcherTimer syncUpdateTimer;

        /// <summary>
        /// The service address defaults to WebClient's default base address.
        /// </summary>
        public OfflineDataCache(string cachePath)
            : this(cachePath, new Uri((new WebClient()).BaseAddress), false)
        {
        }

        public OfflineDataCache(string cachePath, bool isOdata)
            : this(cachePath, new Uri((new WebClient()).BaseAddress), isOdata)
        {
        }

        /// <summary>
        /// The sync anchor; empty or null means the cache has never synced. It is replaced after
        /// every download and saved with each disk snapshot.
        /// </summary>
        private string knowledge = "";

        public OfflineDataCache(string cachePath, Uri baseUri, bool isOdata)
        {
            if (cachePath == null)
            {
                throw new ArgumentNullException("cachePath");
            }

            if (baseUri == null)
            {
                throw new ArgumentNullException("baseUri");
            }

            this.syncRoot = new object();
            // isOdata fixes both the disk format and the sync manager for the lifetime of this
            // instance.
            this.diskManager = new CacheDiskManager(cachePath, isOdata);
            this.cachePath = cachePath;
            this.serviceAddress = baseUri;
            this.tables = new Dictionary<string, OfflineDataCollection>();
            this.loaded = false;
            this.isOdata = isOdata;
            this.syncEvent = new ManualResetEvent(true);
            this.syncOnUpdate = false;
            this.syncUpdateTimer = new DispatcherTimer();
            this.syncUpdateTimer.Tick += syncUpdateTimer_Tick;

            // The online state starts as network availability and is later also updated by sync
            // responses.
            this.isNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
            this.isOnline = isNetworkAvailable;

            // NetworkChange is static, so this handler keeps the cache referenced until Dispose
            // unsubscribes it.
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);

            if (isOdata)
            {
                this.syncManager = new ODataSyncManager(this);
            }
            else
            {
                this.syncManager = new JsonSyncManager(this);
            }

            // The cache is flushed every three minutes by default, but the timer starts only once
            // Load completes.
            this.cacheFlushTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
            this.cacheFlushTimer.Tick += WriteCacheToDiskTimer;
        }

        public void AddTable<T>(string tableName, Func<T, object> keyDelegate) where T : OfflineDataObject
        {
            // Tables can be registered only before Load. After loaded is set, this throws.
            if (!loaded)
            {
                tables[tableName] = new OfflineDataCollection<T>(serviceAddress, tableName, keyDelegate, false, this);
                diskManager.AddTable<T>(tableName);
                // The same name and key delegate are registered on the collection, disk and sync
                // sides, so all three agree on table identity.
                syncManager.AddTableMapping<T>(tableName, keyDelegate);
            }
            else
            {
                throw new OfflineCacheException("Tables already locked by refresh call");
            }
        }

        public void AddReadOnlyTable<T>(string tableName, Func<T, object> keyDelegate) where T : OfflineDataObject
        {
            if (!loaded)
            {
                // Passing true marks the collection read-only, so UploadChanges never collects
                // changes from it.
                tables[tableName] = new OfflineDataCollection<T>(serviceAddress, tableName, keyDelegate, true, this);
                diskManager.AddTable<T>(tableName);
                syncManager.AddTableMapping<T>(tableName, keyDelegate);
            }
            else
            {
                throw new OfflineCacheException("Tables already locked by refresh call");
            }
        }

        /// <summary>
        /// Loads cached data from disk, blocks until isolated storage finishes the read operation
        /// </summary>
        /// <param name="userContext">An interface providing the client id and user id from a specific service</param>
        public void Load(IUserContext userContext)
        {
            this.userContext = userContext;
            // Assumed authenticated on load; a 403 during sync clears this.
            this.isAuthenticated = true;

            InitializeClientInfo();
            // When the user differs from the stored one, a new client id is issued and the disk
            // cache is wiped, so one user's data is never loaded for another. On the first run
            // InitializeClientInfo has just stored this user, so the cache is read.
            if (userContext.UserId != clientInfo.UserId)
            {
                clientInfo.ClientId = Guid.NewGuid().ToString();
                clientInfo.UserId = userContext.UserId;
                diskManager.ClearCache();
                diskManager.WriteClientInfo(clientInfo);
            }
            else
            {
                diskManager.ReadCache(this);
            }

            // Set only after the disk read, which also locks table registration.
            this.loaded = true;

            // This block could have been executed by a background thread so guarantee the timer starts on the
            // dispatcher thread of the owner
            Deployment.Current.Dispatcher.BeginInvoke(() => cacheFlushTimer.Start());
        }

        /// <summary>
        /// Loads cached data from disk asynchronously
        /// </summary>
        /// <param name="userContext">An interface providing the client id and user id from a specific service</param>
        /// <returns>An IAsyncResult containing an exception if something went wrong</returns>
        public IAsyncResult BeginLoad(IUserContext userContext, AsyncCallback callback, object state)
        {
            DispatchAsyncResult asyncResult = new DispatchAsyncResult(state, callback);

            // Load runs on a pool thread. Any failure is captured into the result and rethrown by
            // EndLoad.
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    Load(userContext);
                    asyncResult.Complete();
                }
                catch (Exception e)
                {
                    asyncResult.SetException(e);
                }
            });

            return asyncResult;
        }

        /// <summary>
        /// Completes the async load call by checking for an exception
        /// </summary>
        /// <param name="result">The result given by the callback</param>
        public void EndLoad(IAsyncResult result)
        {
            DispatchAsyncResult asyncResult = (DispatchAsyncResult)result;
            if (asyncResult.Exception != null)
            {
                // Rethrows the failure captured on the worker thread.
                throw asyncResult.Exception;
            }
        }

        /// <summary>
        /// Disposes the offline cache
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // StopBackgroundSync throws when nothing is running, hence the guard.
                    if (this.backgroundSync != null)
                    {
                        StopBackgroundSync();
                    }

                    // The sync manager goes first: it cancels any running pass and waits up to a
                    // second before the disk manager is disposed.
                    this.syncManager.Dispose();
                    this.diskManager.Dispose();
                    this.syncManager = null;
                    this.diskManager = null;

                    this.tables.Clear();
                    this.tables = null;

                    this.userContext = null;
                    this.clientInfo = null;

                    if (cacheFlushTimer != null)
                    {
                        cacheFlushTimer.Stop();
                        cacheFlushTimer = null;
                    }

                    this.syncUpdateTimer.Stop();
                    NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;

                    this.syncEvent.Close();
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Enables sync on data change, only possible after the offline cache loads.
        /// </summary>
        /// <param name="waitTime">The amount of time to wait before a sync call is issued, used to prevent
        /// spamming the service if data is constantly changing</param>
        public void EnableSyncOnUpdate(TimeSpan waitTime)
        {
            this.syncOnUpdate = true;
            this.syncUpdateWaitTime = waitTime;
            // Every ObjectChanged restarts this timer, so a sync fires waitTime after the last
            // change. With 5 seconds and changes at 0 s and 3 s, it syncs at 8 s.
            this.syncUpdateTimer.Interval = waitTime;
        }

        /// <summary>
        /// Disables sync on data change, if enabled
        /// </summary>
        public void DisableSyncOnUpdate()
        {
            this.syncOnUpdate = false;
            this.syncUpdateTimer.Stop();
        }

        public void StartBackgroundSync(TimeSpan interval)
        {
            // Only one background controller is allowed at a time.
            if (this.backgroundSync != null)
            {
                throw new InvalidOperationException("Background sync already started");
            }

            this.backgroundSync = new BackgroundSyncController(interval, this);
            this.backgroundSync.Start();
        }

        public void StopBackgroundSync()
        {
            if (this.backgroundSync == null)
            {
                throw new InvalidOperationException("Background sync not started");
            }

            this.backgroundSync.Stop();
            this.backgroundSync = null;
        }

        /// <summary>
        /// Initiates a synchronization action. By default this action pulls all items from the server
        /// and then proceeds to upload any dirty/deleted items.
        /// </summary>
        public void SyncChanges()
        {
            this.syncManager.Sync();
        }

        public IEnumerable<T> GetTable<T>(string tableName)
        {
            if (!loaded)
            {
                throw new InvalidOperationException("Table cannot be retrieved until cache is loaded");
            }

            // Throws KeyNotFoundException for an unregistered name and InvalidCastException if T
            // does not match the table's type.
            return (IEnumerable<T>)tables[tableName];
        }

        public void AddItem<T>(string tableName, T item) where T : OfflineDataObject
        {
            if (!loaded)
            {
                throw new InvalidOperationException("An item cannot be retrieved until cache is loaded");
            }

            if (item == null)
            {
                throw new System.ArgumentNullException("item");
            }

            ((OfflineDataCollection<T>)tables[tableName]).AddItem(item);
            // Restarts the sync-on-update delay when that mode is enabled.
            ObjectChanged();
        }

        public TimeSpan CacheWriteInterval
        {
            get
            {
                return cacheFlushTimer.Interval;
            }
            set
            {
                bool intervalRunning = false;

                // The timer is stopped and restarted only if it was running, so setting the
                // interval never starts a timer that was off, such as before Load.
                if (cacheFlushTimer.IsEnabled)
                {
                    cacheFlushTimer.Stop();
                    intervalRunning = true;
                }
                cacheFlushTimer.Interval = value;

                if (intervalRunning)
                {
                    cacheFlushTimer.Start();
                }
            }
        }

        public string CachePath
        {
            get
            {
                return cachePath;
            }
        }

        public bool IsOnline
        {
            get
            {
                return isOnline;
            }
        }

        internal bool IsAuthenticated
        {
            get
            {
                return isAuthenticated;
            }
            set
            {
                isAuthenticated = value;
            }
        }

        internal bool IsNetworkAvailable
        {
            get
            {
                return isNetworkAvailable;
            }
        }

        private void WriteCacheToDiskTimer(object sender, EventArgs e)
        {
            // Because this method is called on a different thread than the OfflineDataCollection
            // object operations, we need to convert the objects in the cache into a different
            // format, just so changes don't occur while being written
            object cacheItems;
            // The snapshot format must match the isOdata choice given to CacheDiskManager.
            if (isOdata)
            {
                ODataServiceChanges changes = new ODataServiceChanges();
                foreach (var pair in tables)
                {
                    pair.Value.AddAllItems(changes);
                }
                // The anchor is saved with the rows, so a reload resumes from the same sync point.
                changes.Anchor = this.knowledge;
                cacheItems = changes;
            }
            else
            {
                JsonServiceChanges changes = new JsonServiceChanges();
                foreach (var pair in tables)
                {
                    pair.Value.AddAllItems(changes);
                }
                changes.SerializedEncodedKnowledge = this.knowledge;
                cacheItems = changes;
            }

            // Only the disk write moves to the pool thread; the snapshot itself is built before
            // this call returns.
            ThreadPool.QueueUserWorkItem(o =>
            {
                DiskManager.WriteCollection(cacheItems);
            });
        }

        private void InitializeClientInfo()
        {
            clientInfo = diskManager.ReadClientInfo();
            // On first run the stored user id is the context's, so Load's user comparison then
            // matches.
            if (clientInfo == null)
            {
                clientInfo = new ClientInfo();
                clientInfo.UserId = userContext.UserId;
                clientInfo.ClientId = Guid.NewGuid().ToString();
                clientInfo.IsAuthenticated = true;
                diskManager.WriteClientInfo(clientInfo);
            }
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            isNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
            TryNotifyOnlineStatusChanged(isNetworkAvailable);
        }

        internal void TryNotifyOnlineStatusChanged(bool newState)
        {
            // Raised only on an actual change, and the handler runs on the UI dispatcher. isOnline
            // itself is updated on the calling thread.
            if (newState != isOnline)
            {
                isOnline = newState;
                if (OnlineStatusChanged != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() => OnlineStatusChanged(isOnline));
                }
            }
        }

        internal CacheDiskManager DiskManager
        {
            get
            {
                return diskManager;
            }
        }

        /// <summary>
        /// Process the changes retrieved from the server
        /// </summary>
        /// <param name="changes">The changes coming from the server in a JSON format</param>
        internal void ProcessChanges(JsonServiceChanges changes)
        {
            // Handle all changes, removing items from the change list that we don't know about
            List<string> unknownTables = new List<string>();
            foreach (var pair in changes.Tables)
            {
                if (tables.ContainsKey(pair.Key))
                {
                    tables[pair.Key].ReadServiceChanges(pair.Value);
                }
                else
                {
                    unknownTables.Add(pair.Key);
                }
            }

            // Remove unknown tables
            foreach (var tableName in unknownTables)
            {
                // Removal happens in a second loop because modifying a dictionary during foreach
                // throws. The pruned changes are what gets written to disk.
                changes.Tables.Remove(tableName);
            }

            knowledge = changes.SerializedEncodedKnowledge;
        }

        /// <summary>
        /// Process the changes retrieved from the server
        /// </summary>
        /// <param name="changes">The changes coming from the server in an OData format</param>
        internal void ProcessChanges(ODataServiceChanges changes)
        {
            // Handle all changes, removing items from the change list that we don't know about
            List<string> unknownTables = new List<string>();
            foreach (var pair in changes.Data)
            {
                if (tables.ContainsKey(pair.Key))
                {
                    tables[pair.Key].ReadServiceChanges(pair.Value);
                }
                else
                {
                    unknownTables.Add(pair.Key);
                }
            }

            // Remove unknown tables
            foreach (var tableName in unknownTables)
            {
                changes.Data.Remove(tableName);
            }

            // The anchor is replaced with the server's. A feed without an anchor element leaves it
            // null, which the next sync treats as never synced.
            knowledge = changes.Anchor;
        }

        internal void ClearCollections()
        {
            foreach (OfflineDataCollection collection in tables.Values)
            {
                collection.Clear();
            }
        }

        /// <summary>
        /// Sets the current knowledge and assigns the serviceChanges to the correct OfflineDataCollection.
        /// Since this just applies data to the ObservableCollection we don't need to clear it first.
        /// </summary>
        /// <param name="changes">The information read from cache disk</param>
        internal void ReadCollectionChanges(JsonServiceChanges changes)
        {
            foreach (var tableChanges in changes.Tables)
            {
                // Every table found on disk must be registered before Load; an unknown name throws
                // KeyNotFoundException.
                tables[tableChanges.Key].ReadCollectionChanges(tableChanges.Value);
            }

            knowledge = changes.SerializedEncodedKnowledge;
        }

        /// <summary>
        /// Sets the current knowledge and assigns the serviceChanges to the correct OfflineDataCollection.
        /// Since this just applies data to the ObservableCollection we don't need to clear it first.
        /// </summary>
        /// <param name="changes">The information read from cache disk</param>
        internal void ReadCollectionChanges(ODataServiceChanges changes)
        {
            foreach (var tableChanges in changes.Data)
            {
                tables[tableChanges.Key].ReadCollectionChanges(tableChanges.Value);
            }

            knowledge = changes.Anchor;
        }

        internal void ItemRead(string tableName, object item)
        {
            tables[tableName].HandleReadItem(item);
        }

        internal void NotifySyncStarted(SyncStartedEventArgs args)
        {
            if (SyncStarted != null)
            {
                // Handlers run asynchronously on the UI dispatcher, so the args may still be
                // changed by the sync thread before they run.
                Deployment.Current.Dispatcher.BeginInvoke(() => SyncStarted(this, args));
            }
        }

        internal void NotifySyncCompleted(SyncCompleteEventArgs args)
        {
            if (SyncCompleted != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => SyncCompleted(this, args));
            }
        }

        internal string Anchor
        {
            get
            {
                return knowledge;
            }
            set
            {
                knowledge = value;
            }
        }

        internal Dictionary<string, OfflineDataCollection> Tables
        {
            get { return this.tables; }
        }

        internal IUserContext UserContext
        {
            get { return this.userContext; }
        }

        internal ClientInfo ClientInfo
        {
            get { return this.clientInfo; }
        }

        internal Uri ServiceAddress
        {
            get { return this.serviceAddress; }
        }

        internal void ObjectChanged()
        {
            if (this.syncOnUpdate)
            {
                // Stop followed by Start restarts the full interval.
                this.syncUpdateTimer.Stop();
                this.syncUpdateTimer.Start();
            }
        }

        private void syncUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Stopping on the first tick makes this one-shot per burst of changes. The sync itself
            // runs off the UI thread.
            this.syncUpdateTimer.Stop();

            ThreadPool.QueueUserWorkItem(o =>
            {
                this.SyncChanges();
            });
        }
    }
}
