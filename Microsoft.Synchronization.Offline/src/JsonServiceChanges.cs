/*
 * Upload batch in JSON form: for each table name, a list of serialized change strings, plus an
 * encoded knowledge string.
 */
namespace Microsoft.Synchronization.Offline
{
    using System.Collections.Generic;

    public class JsonServiceChanges
    {
        public JsonServiceChanges()
        {
            this.Tables = new Dictionary<string, List<string>>();
        }

        public Dictionary<string, List<string>> Tables { get; set; }

        public string SerializedEncodedKnowledge { get; set; }
    }
}
