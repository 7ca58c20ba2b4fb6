/*
 * Deserializes one JSON-encoded ItemChange<T> from a stream. The non-generic base lets callers
 * hold readers for different T and get each result back as object.
 */
using System.IO;
using Microsoft.Synchronization.Offline.OData;

namespace Microsoft.Synchronization.Offline
{
    internal abstract class CacheChangeReader
    {
        public abstract object ReadChange(Stream stream);
    }

    internal class CacheChangeReader<T> : CacheChangeReader
    {
        public override object ReadChange(Stream stream)
        {
            System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ItemChange<T>));
            return ser.ReadObject(stream);
        }
    }
}
