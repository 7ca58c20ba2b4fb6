namespace Microsoft.Synchronization.Offline
{
    using System;

    /// <summary>
    /// Carries no data and only signals that a sync has begun.
    /// </summary>
    public class SyncStartedEventArgs : EventArgs
    {
    }

    public class SyncCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Starts as a failed sync with zero counts, so a result that is never filled in reports
        /// failure.
        /// </summary>
        public SyncCompleteEventArgs()
        {
            this.SyncSucceeded = false;
            this.ChangesDownloaded = 0;
            this.ChangesUploaded = 0;
        }

        /// <summary>
        /// Gets or sets whether the last sync succeeded
        /// </summary>
        public Boolean SyncSucceeded { get; set; }

        /// <summary>
        /// Gets or sets any exception which occurred during the synchronization process
        /// </summary>
        public Exception Exception { get; set; }

        public int ChangesDownloaded { get; set; }

        public int ChangesUploaded { get; set; }
    }
}
