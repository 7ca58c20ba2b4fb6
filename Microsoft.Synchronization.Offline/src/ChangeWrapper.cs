/*
 * Pairs an entity with a flag saying whether it was deleted.
 */
namespace Microsoft.Synchronization.Offline
{
    public class ChangeWrapper<T>
    {
        public T Entity { get; set; }

        public bool IsTombstone { get; set; }
    }
}
