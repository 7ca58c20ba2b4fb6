/*
 * Upload batch in object form: for each table name, a list of unserialized change objects, plus an
 * anchor string.
 */
namespace Microsoft.Synchronization.Offline
{
    using Synchronization.Offline.OData;
    using System.Collections.Generic;
    
    public class ODataServiceChanges
    {
        public ODataServiceChanges()
        {
            this.Data = new Dictionary<string, List<object>>();
        }

        public Dictionary<string, List<object>> Data { get; set; }

        public string Anchor { get; set; }
    }
}
