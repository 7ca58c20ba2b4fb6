/*
 * Keeps one table of offline entities in memory, keyed by the key delegate, with a dirty flag per
 * key and a separate set of locally deleted entries waiting to be uploaded. Edits and deletes
 * arrive through each entity's ObjectChanged event. Each one marks the key dirty, queues a change
 * record for the parent's disk manager on the thread pool and posts a Reset notification to the UI
 * dispatcher. For upload, AddChanges packs every dirty or tombstoned entry as a ChangeWrapper, and
 * CompleteUpload later clears those flags. ReadServiceChanges applies server ChangeWrappers as
 * clean entries or removals, while AddAllItems and ReadCollectionChanges save and restore the
 * whole table as ItemChange records and HandleReadItem replays one stored record. One lock guards
 * all three dictionaries, and notifications are posted only after it is released.
 */
namespace Microsoft.Synchronization.Offline
{
    using Synchronization.Offline.OData;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization.Json;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Xml.Linq;

    internal class OfflineDataCollection<T> : OfflineDataCollection, INotifyCollectionChanged, IEnumerable<T>
        where T : OfflineDataObject
    {
        /// <summary>
        /// Backing delegate for CollectionChanged. The event accessors update it with a
        /// compare-and-swap loop rather than the lock. Code that raises it first copies it into a
        /// local, so a concurrent remove cannot null it between the check and the call.
        /// </summary>
        private NotifyCollectionChangedEventHandler collectionChanged;

        /// <summary>
        /// Keeps track of all the items in the underlying collection
        /// </summary>
        private Dictionary<object, T> data;

        /// <summary>
        /// A list of the changed items using the same dictionary keys as the data dictionary
        /// true indicates that the items is dirty and needs to be uploaded
        /// false indicates that the item is clean.
        /// </summary>
        private Dictionary<object, bool> dirty;

        /// <summary>
        /// Keep a dictionary of objects which have been marked for deletion
        /// </summary>
        private Dictionary<object, T> tombstone;

        /// <summary>
        /// Keeps a reference to the delegate which extracts the table
        /// key from the entities which need to be inserted into the data dictionary
        /// </summary>
        private Func<T, object> keyDelegate;

        /// <summary>
        /// Owning cache. Every change record goes to disk through its DiskManager, and it is told
        /// of each entity edit or delete.
        /// </summary>
        private OfflineDataCache parent;

        /// <summary>
        /// Deferred query over live and tombstoned entries that are dirty or tombstoned. Because it
        /// is lazy, each enumeration sees the dictionaries as they are at that moment.
        /// </summary>
        private IEnumerable<T> updatedItemsQuery;

        /// <summary>
        /// Guards data, dirty and tombstone; they are read and written only while it is held.
        /// </summary>
        private readonly object syncRoot;

        /// <summary>
        /// keyDelegate must return the same key for an entity every time, because keys are
        /// recomputed from entities on every lookup, removal and upload.
        /// </summary>
        internal OfflineDataCollection(Uri serviceAddress, string tableName, Func<T, object> keyDelegate, bool isReadOnly, OfflineDataCache parent)
            : base(tableName, isReadOnly)
        {
            this.keyDelegate = keyDelegate;
            this.parent = parent;
            this.data = new Dictionary<object, T>();
            this.dirty = new Dictionary<object, bool>();
            this.tombstone = new Dictionary<object, T>();

            // The dirty indexer is read before the tombstone check, so every key in data or
            // tombstone needs a dirty entry whenever this runs, or KeyNotFoundException is thrown.
            // Every path that adds to data or tombstone also writes dirty for that key.
            this.updatedItemsQuery = this.data.Values.Concat(this.tombstone.Values)
                .Where(t => this.dirty[keyDelegate(t)] || this.tombstone.ContainsKey(keyDelegate(t)));
            this.syncRoot = new object();
        }

        /// <summary>
        /// Empties all three dictionaries together so they stay consistent with each other. No
        /// CollectionChanged notification is raised.
        /// </summary>
        public override void Clear()
        {
            lock (syncRoot)
            {
                this.data.Clear();
                this.dirty.Clear();
                this.tombstone.Clear();
            }
        }

        /// <summary>
        /// Packs the pending changes for upload. Each dirty or tombstoned entity becomes a
        /// ChangeWrapper, serialized to one JSON string in changes.Tables. The same wrappers, in
        /// the same order, go into items under the same table name, which is the element type
        /// CompleteUpload casts to. If nothing is pending, neither dictionary is touched for this
        /// table.
        /// </summary>
        public override void AddChanges(JsonServiceChanges changes, Dictionary<String, IEnumerable> items)
        {
            lock (syncRoot)
            {
                // Any() and the foreach below each run the deferred query, and both run under the
                // lock, so they see the same entries.
                if (this.updatedItemsQuery.Any())
                {
                    List<String> itemsInTable = new List<String>();
                    List<ChangeWrapper<T>> itemsList = new List<ChangeWrapper<T>>();

                    // One serializer and one MemoryStream are reused for every entity; the stream
                    // is rewound after each write instead of being recreated.
                    DataContractJsonSerializer serial = new DataContractJsonSerializer(typeof(ChangeWrapper<T>));
                    MemoryStream stream = new MemoryStream();

                    foreach (T t in this.updatedItemsQuery)
                    {
                        object key = this.keyDelegate(t);

                        ChangeWrapper<T> tsChange = new ChangeWrapper<T> { Entity = t, IsTombstone = this.tombstone.ContainsKey(key) };

                        serial.WriteObject(stream, tsChange);

                        // Only the bytes written for this entity are decoded. Example: the first
                        // wrapper writes 120 bytes; after the rewind the second writes 80.
                        // GetBuffer still holds the first wrapper's bytes 80 to 119, but Position
                        // is 80, so only bytes 0 to 79 become the string.
                        long len = stream.Position;

                        byte[] res = stream.GetBuffer();

                        itemsInTable.Add(Encoding.UTF8.GetString(res, 0, (int)len));
                        itemsList.Add(tsChange);
                        // Rewinding makes the next WriteObject overwrite from the start. Without
                        // it, each string would also contain every earlier entity, because
                        // decoding always begins at byte 0.
                        stream.Seek(0, System.IO.SeekOrigin.Begin);
                    }

                    // These assignments replace any list already stored under this table name.
                    changes.Tables[this.TableName] = itemsInTable;
                    items[this.TableName] = itemsList;
                }
            }
        }

        /// <summary>
        /// Same selection and flags as the JSON overload, but the ChangeWrapper objects go into
        /// changes.Data unserialized.
        /// </summary>
        public override void AddChanges(ODataServiceChanges changes)
        {
            lock (syncRoot)
            {
                if (this.updatedItemsQuery.Any())
                {
                    List<object> itemsInTable = new List<object>();
                    foreach (T t in this.updatedItemsQuery)
                    {
                        object key = this.keyDelegate(t);

                        ChangeWrapper<T> tsChange = new ChangeWrapper<T> { Entity = t, IsTombstone = this.tombstone.ContainsKey(key) };

                        itemsInTable.Add(tsChange);
                    }

                    changes.Data[this.TableName] = itemsInTable;
                }
            }
        }

        /// <summary>
        /// Writes the whole table, not just the pending changes, as ItemChange JSON strings. Live
        /// entries come first with IsTombstone false, then tombstoned ones with IsTombstone true,
        /// each with its current dirty flag; ReadCollectionChanges reads this shape back. IsCreate
        /// is left false.
        /// </summary>
        public override void AddAllItems(JsonServiceChanges changes)
        {
            lock (syncRoot)
            {
                if (this.data.Count > 0 || this.tombstone.Count > 0)
                {
                    List<String> itemsToReturn = new List<String>();

                    // The stream is disposed by using here. The same rewind-and-Position scheme as
                    // in AddChanges keeps each string to one entity's bytes.
                    using (MemoryStream stream = new MemoryStream())
                    {
                        DataContractJsonSerializer serial = new DataContractJsonSerializer(typeof(ItemChange<T>));

                        foreach (T t in this.data.Values)
                        {
                            object key = this.keyDelegate(t);
                            ItemChange<T> toAdd = new ItemChange<T>
                            {
                                Item = t,
                                IsDirty = this.dirty[key],
                                IsTombstone = false
                            };


                            serial.WriteObject(stream, toAdd);

                            long len = stream.Position;

                            byte[] res = stream.GetBuffer();

                            itemsToReturn.Add(Encoding.UTF8.GetString(res, 0, (int)len));

                            stream.Seek(0, System.IO.SeekOrigin.Begin);
                        }

                        foreach (T t in this.tombstone.Values)
                        {
                            object key = this.keyDelegate(t);
                            // For a tombstone, the dirty flag tells whether the delete still has
                            // to be uploaded.
                            ItemChange<T> toAdd = new ItemChange<T>
                            {
                                Item = t,
                                IsDirty = this.dirty[key],
                                IsTombstone = true
                            };


                            serial.WriteObject(stream, toAdd);

                            long len = stream.Position;

                            byte[] res = stream.GetBuffer();

                            itemsToReturn.Add(Encoding.UTF8.GetString(res, 0, (int)len));

                            stream.Seek(0, System.IO.SeekOrigin.Begin);
                        }
                    }

                    changes.Tables[this.TableName] = itemsToReturn;
                }
            }
        }

        /// <summary>
        /// Object form of the JSON overload: same entries, order and flags, stored as ItemChange
        /// objects in changes.Data.
        /// </summary>
        public override void AddAllItems(ODataServiceChanges changes)
        {
            lock (syncRoot)
            {
                if (this.data.Count > 0 || this.tombstone.Count > 0)
                {
                    List<Object> itemsToReturn = new List<Object>();

                    foreach (T t in this.data.Values)
                    {
                        object key = this.keyDelegate(t);
                        ItemChange<T> toAdd = new ItemChange<T>
                        {
                            Item = t,
                            IsDirty = this.dirty[key],
                            IsTombstone = false
                        };
                        itemsToReturn.Add(toAdd);
                    }

                    foreach (T t in this.tombstone.Values)
                    {
                        object key = this.keyDelegate(t);
                        ItemChange<T> toAdd = new ItemChange<T>
                        {
                            Item = t,
                            IsDirty = this.dirty[key],
                            IsTombstone = true
                        };
                        itemsToReturn.Add(toAdd);
                    }

                    changes.Data[this.TableName] = itemsToReturn;
                }
            }
        }

        /// <summary>
        /// Applies changes received from the service, each a JSON ChangeWrapper. A tombstone
        /// removes the key from data, dirty and tombstone alike, so any local edit or pending
        /// delete for it is dropped. Any other entity replaces the local one and is marked clean.
        /// </summary>
        public override void ReadServiceChanges(List<String> changes)
        {
            lock (syncRoot)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(ChangeWrapper<T>));

                foreach (string change in changes)
                {
                    MemoryStream stream = 
                        new MemoryStream(Encoding.UTF8.GetBytes(change));

                    ChangeWrapper<T> toAdd = deserializer.ReadObject(stream) 
                        as ChangeWrapper<T>;

                    if (toAdd.IsTombstone)
                    {
                        object key = this.keyDelegate(toAdd.Entity);
                        this.data.Remove(key);
                        this.dirty.Remove(key);
                        this.tombstone.Remove(key);
                    }
                    else
                    {
                        T t = toAdd.Entity;
                        object key = this.keyDelegate(t);
                        // Unsubscribing first means that applying the same instance again does not
                        // subscribe it twice.
                        t.ObjectChanged -= ObjectChanged;
                        t.ObjectChanged += ObjectChanged;
                        this.data[key] = t;
                        // The server copy is now the current one, so nothing is left to upload for
                        // this key.
                        this.dirty[key] = false;
                    }
                }
            }

            // The notification is raised after the lock is released, and only for a non-empty
            // batch; an empty list changes nothing and stays silent.
            if (changes.Count > 0)
            {
                NotifyCollectionChangedEventHandler handler = this.collectionChanged;
                if (handler != null)
                {
                    // Reset tells listeners to reread the whole collection, since one batch can
                    // add, replace and remove many entries. BeginInvoke posts it to the UI
                    // dispatcher and returns without waiting.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        handler(this, 
                        new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Reset)));
                }
            }
        }

        /// <summary>
        /// Object form of the string overload. Each element is cast directly, so anything other
        /// than a ChangeWrapper&lt;T&gt; throws InvalidCastException; the entries before it stay
        /// applied, and no notification is raised.
        /// </summary>
        public override void ReadServiceChanges(List<Object> changes)
        {
            lock (syncRoot)
            {
                foreach (object change in changes)
                {
                    ChangeWrapper<T> toAdd = (ChangeWrapper<T>) change;

                    if (toAdd.IsTombstone)
                    {
                        object key = this.keyDelegate(toAdd.Entity);
                        this.data.Remove(key);
                        this.dirty.Remove(key);
                        this.tombstone.Remove(key);
                    }
                    else
                    {
                        T t = toAdd.Entity;
                        object key = this.keyDelegate(t);
                        t.ObjectChanged -= ObjectChanged;
                        t.ObjectChanged += ObjectChanged;
                        this.data[key] = t;
                        this.dirty[key] = false;
                    }
                }
            }

            if (changes.Count > 0)
            {
                NotifyCollectionChangedEventHandler handler = this.collectionChanged;
                if (handler != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        handler(this, 
                        new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Reset)));
                }
            }
        }

        /// <summary>
        /// Restores entries from ItemChange JSON in the shape AddAllItems writes, keeping each
        /// stored dirty flag. Tombstones go into tombstone and other entries into data; neither
        /// branch removes the key from the other dictionary.
        /// </summary>
        public override void ReadCollectionChanges(List<String> items)
        {
            lock (syncRoot)
            {
                DataContractJsonSerializer serial = new DataContractJsonSerializer(typeof(ItemChange<T>));

                foreach (string item in items)
                {
                    MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(item));

                    ItemChange<T> toAdd = serial.ReadObject(stream) as ItemChange<T>;

                    object key = this.keyDelegate(toAdd.Item);

                    if (toAdd.IsTombstone)
                    {
                        this.dirty[key] = toAdd.IsDirty;
                        this.tombstone[key] = toAdd.Item;
                    }
                    else
                    {
                        T t = toAdd.Item;
                        t.ObjectChanged -= ObjectChanged;
                        t.ObjectChanged += ObjectChanged;
                        this.data[key] = t;
                        this.dirty[key] = toAdd.IsDirty;
                    }
                }
            }

            if (items.Count > 0)
            {
                NotifyCollectionChangedEventHandler handler = this.collectionChanged;
                if (handler != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        handler(this,
                        new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Reset)));
                }
            }
        }

        /// <summary>
        /// Object form of the string overload. Elements must be ItemChange&lt;T&gt;, since the as
        /// cast yields null for any other type and toAdd.Item is read right after.
        /// </summary>
        public override void ReadCollectionChanges(List<Object> changes)
        {
            lock (syncRoot)
            {
                foreach (object change in changes)
                {
                    ItemChange<T> toAdd = change as ItemChange<T>;

                    object key = this.keyDelegate(toAdd.Item);

                    if (toAdd.IsTombstone)
                    {
                        this.dirty[key] = toAdd.IsDirty;
                        this.tombstone[key] = toAdd.Item;
                    }
                    else
                    {
                        T t = toAdd.Item;
                        t.ObjectChanged -= ObjectChanged;
                        t.ObjectChanged += ObjectChanged;
                        this.data[key] = t;
                        this.dirty[key] = toAdd.IsDirty;
                    }
                }
            }

            if (changes.Count > 0)
            {
                NotifyCollectionChangedEventHandler handler = this.collectionChanged;
                if (handler != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        handler(this,
                        new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Reset)));
                }
            }
        }

        /// <summary>
        /// Applies a single item read back from the local store
        /// </summary>
        /// <param name="o">The item change which was read</param>
        public override void HandleReadItem(Object o)
        {
            // The cast throws InvalidCastException for anything other than an ItemChange<T>.
            ItemChange<T> extractedItem = (ItemChange<T>)o;
            object key = this.keyDelegate(extractedItem.Item);

            lock (syncRoot)
            {
                // A live record must agree with the current state: a create needs the key to be
                // absent, and an update needs it to be present. Example: IsCreate true with the
                // key already in data gives true == true and throws; IsCreate false with the key
                // missing gives false == false and throws. Tombstone records skip this check.
                if (!extractedItem.IsTombstone
                    && this.data.ContainsKey(key)
                        == extractedItem.IsCreate)
                {
                    throw new OfflineCacheException("Cache is incorrect");
                }

                if (extractedItem.IsTombstone)
                {
                    this.data.Remove(key);
                    // A dirty tombstone is a delete still to be uploaded, so it is kept. A clean
                    // one means the delete has already been sent, so the entry is dropped.
                    if (extractedItem.IsDirty)
                    {
                        this.tombstone[key] = extractedItem.Item;
                    }
                    else
                    {
                        this.tombstone.Remove(key);
                    }
                }
                else
                {
                    // The live entry is subscribed so later edits are tracked. Any tombstone for
                    // the key is cleared because the item is live again.
                    extractedItem.Item.ObjectChanged += this.ObjectChanged;
                    this.data[key] = extractedItem.Item;
                    this.tombstone.Remove(key);
                }

                // Dirty is written in both branches, so even a dropped tombstone leaves a dirty
                // entry (false) for its key.
                this.dirty[key] = extractedItem.IsDirty;
            }
        }

        /// <summary>
        /// Marks the items <paramref name="itemsEnum"/> as being clean and no longer needing an upload
        /// </summary>
        /// <param name="itemsEnum">The items which have been successfully sent to the service</param>
        public override void CompleteUpload(IEnumerable itemsEnum)
        {
            // The foreach casts each element to ChangeWrapper<T>, the type AddChanges puts into
            // its items list.
            lock (syncRoot)
            {
                foreach (ChangeWrapper<T> ci in itemsEnum)
                {
                    T t = ci.Entity;
                    object key = this.keyDelegate(t);

                    bool isTombstone = ci.IsTombstone;

                    // Uploaded deletes leave no trace in tombstone or dirty; uploaded edits stay
                    // in data, marked clean.
                    if (isTombstone)
                    {
                        this.tombstone.Remove(key);
                        this.dirty.Remove(key);
                    }
                    else
                    {
                        this.dirty[key] = false;
                    }
                    
                    // Each uploaded change is recorded to disk as a clean record, with IsCreate
                    // false and the tombstone flag kept. In HandleReadItem terms, such a tombstone
                    // record drops the entry, and such an update record requires the key to be in
                    // data.
                    ThreadPool.QueueUserWorkItem(
                            o => this.WriteChangeFile(o as ItemChange<T>),
                            new ItemChange<T> { Item = t, IsCreate = false, IsDirty = false, IsTombstone = isTombstone });
                }
            }
        }

        /// <summary>
        /// Adds an item to the collection
        /// </summary>
        public void AddItem(T newItem)
        {
            // The read-only check comes before any subscription or change of state.
            if (this.IsReadOnly)
            {
                throw new OfflineCacheException("Cannot add item to read only collection");
            }

            // The item is subscribed before the duplicate check, so the failure path below must
            // unsubscribe it; the -= first avoids a second subscription if the instance is already
            // attached.
            newItem.ObjectChanged -= ObjectChanged;
            newItem.ObjectChanged += ObjectChanged;

            object key = this.keyDelegate(newItem);

            lock (syncRoot)
            {
                // Only live keys count as duplicates. A key that is only in tombstone is accepted
                // and revived below, which cancels its pending delete.
                if (this.data.ContainsKey(key))
                {
                    newItem.ObjectChanged -= ObjectChanged;
                    throw new OfflineCacheException("Cannot add item to table " + this.TableName + " because an item with the same key already exists in the table");
                }

                // A new item starts dirty, so the next AddChanges includes it.
                this.data[key] = newItem;
                this.dirty[key] = true;
                this.tombstone.Remove(key);
            }

            // The disk record is marked IsCreate, which HandleReadItem accepts only while the key
            // is absent from data.
            ThreadPool.QueueUserWorkItem(
                o => this.WriteChangeFile(o as ItemChange<T>),
                new ItemChange<T> { Item = newItem, IsCreate = true, IsTombstone = false, IsDirty = true });

            //fire off the notification that the item has been added
            NotifyCollectionChangedEventHandler handler = this.collectionChanged;
            if (handler != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    handler(this, 
                    new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Reset)));
            }
        }

        #region ObjectChanged Handlers

        /// <summary>
        /// Manages notifications of changes to the underlying objects
        /// </summary>
        private void ObjectChanged(object sender, OfflineDataObjectChangedEventArgs args)
        {
            // The sender is cast to T and its key locates the entry. A Delete moves the entry into
            // tombstone through TombstoneItem; any other action leaves it in data; either way the
            // key becomes dirty. After the Reset notification, the parent is told through its
            // ObjectChanged method.
            T t = (T)sender;
            object key = this.keyDelegate(t);
            bool isTombstone = args.Action == ObjectAction.Delete;

            lock (syncRoot)
            {
                if (isTombstone)
                {
                    this.TombstoneItem(key, t);
                }

                this.dirty[key] = true;
            }

            // The record is written on a thread-pool thread, outside the lock, with the same
            // tombstone and dirty state just set above.
            ThreadPool.QueueUserWorkItem(
                o => this.WriteChangeFile(o as ItemChange<T>),
                new ItemChange<T> { Item = t, IsCreate = false, IsTombstone = isTombstone, IsDirty = true });

            //fire off the notification that the item has been changed
            NotifyCollectionChangedEventHandler handler = this.collectionChanged;
            if (handler != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    handler(this, new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Reset)));
            }

            //notify parent that changes have been made 
            this.parent.ObjectChanged();
        }
        #endregion

        #region Helper Functions

        /// <summary>
        /// Runs on a thread-pool thread without taking syncRoot; it only passes the record and the
        /// table name to the parent's disk manager.
        /// </summary>
        private void WriteChangeFile(ItemChange<T> itemChange)
        {
            this.parent.DiskManager.WriteChangeFile(itemChange, this.TableName);
        }

        /// <summary>
        /// The caller must hold syncRoot. The key must not already be in tombstone, because
        /// Dictionary.Add throws ArgumentException on a duplicate key. Returns whether the key was
        /// in data.
        /// </summary>
        private bool TombstoneItem(object id, T t)
        {
            this.tombstone.Add(id, t);
            return this.data.Remove(id);
        }

        #endregion

        #region Implementation of IEnumerable Methods

        /// <summary>
        /// Lock-free subscription: combine with (or remove from) a snapshot, then swap only if the
        /// field still holds that snapshot, and retry otherwise. Example: two threads both read
        /// null; the first swaps null to A; the second's CompareExchange returns A rather than
        /// null, so it loops and stores A combined with B.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                NotifyCollectionChangedEventHandler previous;
                NotifyCollectionChangedEventHandler current = this.collectionChanged;
                do
                {
                    previous = current;
                    NotifyCollectionChangedEventHandler combined = (NotifyCollectionChangedEventHandler) Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref this.collectionChanged, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                NotifyCollectionChangedEventHandler previous;
                NotifyCollectionChangedEventHandler current = this.collectionChanged;
                do
                {
                    previous = current;
                    NotifyCollectionChangedEventHandler remaining = (NotifyCollectionChangedEventHandler) Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref this.collectionChanged, remaining, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Because this is an iterator, the body runs on the first MoveNext, not when GetEnumerator
        /// is called. It copies data.Values under the lock and yields from the copy, so callers
        /// enumerate without holding the lock and later changes do not break the loop. Tombstoned
        /// entries are not included.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            if (this.data != null)
            {
                List<T> dataList;
                lock (this.syncRoot)
                {
                    dataList = new List<T>(this.data.Values);
                }
                using (List<T>.Enumerator dataEnum = dataList.GetEnumerator())
                {
                    while (dataEnum.MoveNext())
                    {
                        yield return dataEnum.Current;
                    }
                }
            }
        }

        /// <summary>
        /// The non-generic form returns the same snapshot iterator.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion
    }
}
