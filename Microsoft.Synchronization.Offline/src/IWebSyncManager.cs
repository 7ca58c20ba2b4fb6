namespace Microsoft.Synchronization.Offline
{
    using System;
    using System.Windows;

    /// <summary>
    /// Used to manage the synchronizations and call backs for DataServiceCacheCollection objects
    /// </summary>
    internal interface IWebSyncManager :  IDisposable
    {
        /// <summary>
        /// Sync synchronizes the local store with the server and with disk
        /// by applying updates to the local store, uploading chagnes to the
        /// server and telling the disk to save all its changes
        /// </summary>
        void Sync();

        /// <summary>
        /// Registers the table for entities of type T and how each entity's key is obtained.
        /// </summary>
        void AddTableMapping<T>(String tableName, Func<T, Object> keyDelegate);
    }
}
