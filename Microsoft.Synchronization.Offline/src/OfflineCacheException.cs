/*
 * Exception type for cache errors, taking a message and optionally an inner exception.
 */
using System;

namespace Microsoft.Synchronization.Offline
{
    public class OfflineCacheException : Exception
    {
        public OfflineCacheException(string message)
            : base(message)
        {
        }

        public OfflineCacheException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
