/*
 * One entity with its create, tombstone and dirty flags, as a single serializable record.
 */
namespace Microsoft.Synchronization.Offline
{
    using System;

    public class ItemChange<T>
    {
        public T Item { get; set; }

        public Boolean IsTombstone { get; set; }

        public Boolean IsCreate { get; set; }

        public Boolean IsDirty { get; set; }
    }
}
