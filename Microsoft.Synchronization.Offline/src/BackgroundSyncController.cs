/*
 * Runs the cache's SyncChanges once when Start is called, then again on every tick of a dispatcher
 * timer. Each timed sync is handed to the thread pool so the UI thread stays free. The timer is
 * created and stopped through the same dispatcher queue, so a Stop issued after Start runs after
 * the timer exists.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Microsoft.Synchronization.Offline
{
    class BackgroundSyncController
    {
        private DispatcherTimer timer;
        private TimeSpan interval;
        private OfflineDataCache cache;

        public BackgroundSyncController(TimeSpan interval, OfflineDataCache cache)
        {
            this.interval = interval;
            this.cache = cache;
        }

        /// <summary>
        /// The first sync runs synchronously on the caller's thread, before any timer exists.
        /// </summary>
        public void Start()
        {
            // Synchronize once now.
            cache.SyncChanges();

            // Start timer and synchronize every interval.
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                this.timer = new DispatcherTimer { Interval = interval };
                this.timer.Tick += SyncTick;
                this.timer.Start();
            });
        }

        public void Stop()
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                this.timer.Stop();
            });
        }

        private void SyncThread(object state)
        {
            this.cache.SyncChanges();
        }

        private void SyncTick(object sender, EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(SyncThread);
        }
    }
}
