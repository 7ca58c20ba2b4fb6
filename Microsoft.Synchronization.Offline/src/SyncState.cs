namespace Microsoft.Synchronization.Offline
{
    /// <summary>
    /// Represents the state of the current download synchronization
    /// </summary>
    internal enum SyncState
    {
        /// <summary>
        /// None means no sync phase has started, and Done means all phases finished.
        /// </summary>
        None,

        DownloadChanges,

        DownloadDeletes,

        UploadChanges,

        UploadDeletes,

        Done
    }
}
