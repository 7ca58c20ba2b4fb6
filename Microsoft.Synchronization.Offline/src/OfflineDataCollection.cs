/*
 * An abstract base for one table's offline data, holding its name and a read-only flag fixed at
 * construction. Derived classes implement clearing, merging service changes given in JSON or OData
 * form, reading change lists, completing uploads and handling single read items.
 */
namespace Microsoft.Synchronization.Offline
{
    using System.Collections;
    using System.Collections.Generic;

    internal abstract class OfflineDataCollection
    {
        public OfflineDataCollection(string tableName, bool isReadOnly)
        {
            this.tableName = tableName;
            this.isReadOnly = isReadOnly;
        }

        public string TableName
        {
            get { return tableName; }
        }

        public bool IsReadOnly
        {
            get { return isReadOnly; }
        }

        public abstract void Clear();
        public abstract void AddChanges(JsonServiceChanges changes, Dictionary<string, IEnumerable> items);
        public abstract void AddAllItems(JsonServiceChanges changes);
        public abstract void AddChanges(ODataServiceChanges changes);
        public abstract void AddAllItems(ODataServiceChanges changes);
        public abstract void ReadServiceChanges(List<string> changes);
        public abstract void ReadServiceChanges(List<object> changes);
        public abstract void ReadCollectionChanges(List<string> changes);
        public abstract void ReadCollectionChanges(List<object> changes);
        public abstract void CompleteUpload(IEnumerable items);
        public abstract void HandleReadItem(object o);

        /// <summary>
        /// Both fields are private and assigned only in the constructor, so derived classes can
        /// read them only through the properties.
        /// </summary>
        private string tableName;
        private bool isReadOnly;
    }
}
